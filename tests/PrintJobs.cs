/*
 * Builds, for each of nine print clients, a two-document job as a caller would and starts it
 * through that client's Print, with a Reply whose Set method is installed as printSuccessCallback.
 * Print's string comes back to the caller at once, while the outcome arrives later through Reply,
 * which a test blocks on with Wait. With failing set, each job nulls or empties the part the
 * component needs, so the component reports a failure instead. PrintInThisDomain runs the same
 * call inside another AppDomain, taking the client name in and handing results out through that
 * domain's data slots.
 */
using EWaybillPrintEx.AiKuCun;
using EWaybillPrintEx.CaiNiao;
using EWaybillPrintEx.DeWu;
using EWaybillPrintEx.DouDian;
using EWaybillPrintEx.JingDong;
using EWaybillPrintEx.PinDuoDuo;
using EWaybillPrintEx.VIPJIT;
using EWaybillPrintEx.VIPJITX;
using EWaybillPrintEx.XiaoHongShu;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace EWaybillPrintEx.Tests
{
    /// <summary>
    /// What printSuccessCallback reported.
    /// </summary>
    public class Reply
    {
        /// <summary>
        /// The three fields are written by Set before done is signalled, so a caller reads them
        /// only after Wait returns.
        /// </summary>
        public bool status;
        public string message;
        public List<string> previewAddress;
        /// <summary>
        /// Never reset, so a Reply serves a single print; a second callback would only overwrite
        /// the fields.
        /// </summary>
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();

        /// <summary>
        /// Matches the printSuccessCallback signature, so each job assigns reply.Set as a method
        /// group.
        /// </summary>
        public void Set(bool status, string message, List<string> previewAddress)
        {
            this.status = status;
            this.message = message;
            this.previewAddress = previewAddress;
            done.Set();
        }

        public Reply Wait()
        {
            // Ten seconds bound how long a test waits; with no callback the test fails with a
            // TimeoutException instead of hanging.
            if (!done.Wait(10000))
            {
                throw new TimeoutException("no printSuccessCallback");
            }
            // Returning itself lets a caller read a field straight after waiting, as
            // PrintInThisDomain does with message.
            return this;
        }
    }

    /// <summary>
    /// A job of two documents for each client, as a caller builds it; failing leaves out what the
    /// component needs to print.
    /// </summary>
    public static class PrintJobs
    {
        /// <summary>
        /// The Replace turns the single quotes into double quotes, giving the raw JSON {"a":1} for
        /// key P1. In PrintTests' expected JSON, a P1 content is replaced by that object, while
        /// "plain", which has no entry, stays a string.
        /// </summary>
        private static readonly Dictionary<string, string> placeholder = new Dictionary<string, string> { ["P1"] = "{'a':1}".Replace('\'', '"') };

        /// <summary>
        /// Returns whatever the chosen client's Print returns. An unknown name throws
        /// ArgumentException. Each case sets reply.Set before printing, so the callback is in place
        /// when the component answers.
        /// </summary>
        public static string Print(string client, Reply reply, bool failing = false)
        {
            switch (client)
            {
                case "caiNiao":
                    // CaiNiao takes the placeholder dictionary beside the job; failing sets the
                    // document list to null.
                    return new CaiNiaoPrintCloud { printSuccessCallback = reply.Set }.Print(new CaiNiao.PrintDomain
                    {
                        cmd = "print",
                        requestID = "1",
                        version = "1.0",
                        task = new CaiNiao.TaskDomain
                        {
                            taskID = "T1",
                            preview = true,
                            documents = failing ? null : new List<CaiNiao.DocumentDomain>
                            {
                                new CaiNiao.DocumentDomain { documentID = "D1", contents = new List<string> { "P1" } },
                                new CaiNiao.DocumentDomain { documentID = "D2", contents = new List<string> { "plain" } }
                            }
                        }
                    }, placeholder);
                case "pinDuoDuo":
                    // PinDuoDuo contents are objects, one with plain data and one with
                    // encryptedData and signature, and no dictionary is passed; failing gives an
                    // empty list rather than null.
                    return new PinDuoDuoPrintCloud { printSuccessCallback = reply.Set }.Print(new PinDuoDuo.PrintDomain
                    {
                        cmd = "print",
                        requestID = "2",
                        version = "1.0",
                        task = new PinDuoDuo.Task
                        {
                            taskID = "T2",
                            preview = true,
                            documents = failing ? new List<PinDuoDuo.Document>() : new List<PinDuoDuo.Document>
                            {
                                new PinDuoDuo.Document { documentID = "D1", contents = new List<PinDuoDuo.Content> { new PinDuoDuo.Content { data = new JObject { ["a"] = 1 }, templateUrl = "u" } } },
                                new PinDuoDuo.Document { documentID = "D2", contents = new List<PinDuoDuo.Content> { new PinDuoDuo.Content { encryptedData = "e", signature = "s", templateUrl = "u" } } }
                            }
                        }
                    });
                case "douDian":
                    // totalDocumentCount is 2 to match the two documents; failing sets documents
                    // to null.
                    return new DouDianPrintCloud { printSuccessCallback = reply.Set }.Print(new DouDian.PrintDomain
                    {
                        version = "1.0",
                        requestID = "3",
                        cmd = "print",
                        task = new DouDian.Task
                        {
                            totalDocumentCount = 2,
                            taskID = "T3",
                            documents = failing ? null : new List<DouDian.Document>
                            {
                                new DouDian.Document { documentID = "D1", contents = new List<DouDian.Content> { new DouDian.Content { templateURL = "u", @params = "p" } } },
                                new DouDian.Document { documentID = "D2", contents = new List<DouDian.Content> { new DouDian.Content { templateURL = "u", encryptedData = "e" } } }
                            }
                        }
                    });
                case "jingDong":
                    // JingDong has no document list: printData holds both items, P1 replaced
                    // through placeholder. Failing nulls printData, which comes back as
                    // "parameters.printData is missing or empty".
                    return new JingDongPrintCloud { printSuccessCallback = reply.Set }.Print(new JingDong.PrintDomain
                    {
                        orderType = "PRE_View",
                        key = "K4",
                        parameters = new Parameters { tempUrl = "u", printData = failing ? null : new List<string> { "P1", "plain" } }
                    }, placeholder);
                case "xiaoHongShu":
                    // Unlike CaiNiao, previewType is set here, and the expected JSON in PrintTests
                    // keeps it as png.
                    return new XiaoHongShuPrintCloud { printSuccessCallback = reply.Set }.Print(new XiaoHongShu.PrintDomain
                    {
                        version = "1.0",
                        requestID = "5",
                        cmd = "print",
                        task = new XiaoHongShu.TaskDomain
                        {
                            taskID = "T5",
                            preview = true,
                            previewType = "png",
                            documents = failing ? null : new List<XiaoHongShu.DocumentDomain>
                            {
                                new XiaoHongShu.DocumentDomain { documentID = "D1", contents = new List<string> { "P1" } },
                                new XiaoHongShu.DocumentDomain { documentID = "D2", contents = new List<string> { "plain" } }
                            }
                        }
                    }, placeholder);
                case "vipJit":
                    // The two items sit in printParamDTO.printDatas; failing nulls that array.
                    return new VIPJITPrintCloud { printSuccessCallback = reply.Set }.Print(new VIPJIT.PrintDomain
                    {
                        requestID = "6",
                        cmd = "print",
                        task = new VIPJIT.Task
                        {
                            traceId = "T6",
                            printerName = "p",
                            printParamDTO = new VIPJIT.Printparamdto
                            {
                                templateUrl = "u",
                                printDatas = failing ? null : new[] { new VIPJIT.Printdata { printId = "1", printData = "a" }, new VIPJIT.Printdata { printId = "2", printData = "b" } }
                            }
                        }
                    });
                case "vipJitX":
                    // No requestID or version is set, so both go out as null or absent. Failing
                    // passes an empty array, which gets the same missing-or-empty message that
                    // null gets for VIPJIT.
                    return new VIPJITXPrintCloud { printSuccessCallback = reply.Set }.Print(new VIPJITX.PrintDomain
                    {
                        cmd = "print",
                        task = new VIPJITX.Task
                        {
                            storeId = "s",
                            printParamDTO = new VIPJITX.Printparamdto { printDatas = failing ? new VIPJITX.Printdata[0] : new[] { new VIPJITX.Printdata { printId = "1" }, new VIPJITX.Printdata { printId = "2" } } }
                        }
                    });
                case "aiKuCun":
                    // Failing nulls logisticsNo, and the component reports "logisticsNo is
                    // missing".
                    AiKuCun.PrintDomain printDomain = new AiKuCun.PrintDomain
                    {
                        taskId = "T8",
                        requestId = "8",
                        logisticsNo = failing ? null : "L8",
                        customData = new List<Customdata> { new Customdata { customTemplateUrl = "c1" }, new Customdata { customTemplateUrl = "c2" } }
                    };
                    // AiKuCun's Print takes a JSON string, so the caller serializes with the
                    // client's PropertySortResolver. The expected JSON in PrintTests lists the
                    // keys in alphabetical order.
                    return new AiKuCunPrintCloud { printSuccessCallback = reply.Set }.Print(JsonConvert.SerializeObject(printDomain, new JsonSerializerSettings { ContractResolver = new AiKuCunPrintCloud.PropertySortResolver() }));
                case "deWu":
                    // DeWu documents carry printData instead of contents, with P1 replaced through
                    // placeholder. The second document also has a customContent.
                    return new DeWuBrandDeliveryPrintCloud { printSuccessCallback = reply.Set }.Print(new DeWu.PrintDomain
                    {
                        cmd = "print",
                        requestID = "9",
                        version = "1.0",
                        task = new DeWu.TaskDomain
                        {
                            taskID = "T9",
                            isvName = "isv",
                            preview = true,
                            documents = failing ? null : new List<DeWu.DocumentDomain>
                            {
                                new DeWu.DocumentDomain { printData = "P1" },
                                new DeWu.DocumentDomain { printData = "plain", customContent = "c" }
                            }
                        }
                    }, placeholder);
            }
            // Reached only when no case matches the name.
            throw new ArgumentException(client);
        }

        /// <summary>
        /// Run in a new AppDomain, so that the client's static socket is created anew: prints
        /// the job of the client named by the domain's data and keeps what came back there.
        /// </summary>
        public static void PrintInThisDomain()
        {
            // This is the new domain. Its data slots carry the client name in and the results out,
            // because PrintTests reads them from the calling domain.
            AppDomain domain = AppDomain.CurrentDomain;
            Reply reply = new Reply();
            // Print's immediate string is stored before waiting, so it is kept even if Wait then
            // throws.
            domain.SetData("returned", Print((string)domain.GetData("client"), reply));
            // Blocks up to ten seconds for the callback, then stores only its message, the part
            // the test checks.
            domain.SetData("message", reply.Wait().message);
        }
    }
}
