// The library's example: prints one CaiNiao waybill of two documents through the print component
// at the address given, and writes what printSuccessCallback reports.
// Run: mono EWaybillPrintEx.Example.exe ws://127.0.0.1:13528
using EWaybillPrintEx.CaiNiao;
using System;
using System.Collections.Generic;
using System.Threading;

namespace EWaybillPrintEx.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Tool.WriteIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "CaiNiaoUrl", args[0]);

            ManualResetEvent done = new ManualResetEvent(false);
            CaiNiaoPrintCloud printCloud = new CaiNiaoPrintCloud();
            printCloud.printSuccessCallback = (status, message, previewAddress) =>
            {
                Console.WriteLine("status: " + status);
                Console.WriteLine("message: " + message);
                Console.WriteLine("preview: " + string.Join(", ", previewAddress ?? new List<string>()));
                done.Set();
            };

            PrintDomain printDomain = new PrintDomain
            {
                cmd = "print",
                requestID = "1",
                version = "1.0",
                task = new TaskDomain
                {
                    taskID = "T1",
                    preview = true,
                    previewType = "image",
                    documents = new List<DocumentDomain>
                    {
                        new DocumentDomain { documentID = "D1", contents = new List<string> { "WAYBILL" } },
                        new DocumentDomain { documentID = "D2", contents = new List<string> { "备注" } }
                    }
                }
            };
            // The placeholder "WAYBILL" becomes this raw JSON in the job.
            Dictionary<string, string> dicParam = new Dictionary<string, string>
            {
                ["WAYBILL"] = "{\"templateURL\":\"standard\",\"data\":{\"waybillCode\":\"YT0001\"}}"
            };

            string result = printCloud.Print(printDomain, dicParam);
            if (result != "")
            {
                Console.WriteLine(result);
            }
            done.WaitOne();
            printCloud.Close();
            // Lets the close handshake end, then ends at once: a plain return can trip Mono's
            // shutdown over the socket's close timer.
            Thread.Sleep(100);
            Environment.Exit(0);
        }
    }
}
