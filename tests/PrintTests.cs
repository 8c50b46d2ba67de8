/*
 * Starts the print component once, with one listener per kind of component, and points every
 * client at it through the ini file, so each test prints over a real socket. The main theory
 * checks Print's immediate return, the callback's status, message and preview addresses, and the
 * exact line the component received. The other tests cover a failing job, a DeWu page failure, and
 * an unreachable component. The last case runs in a fresh AppDomain and restores the ini entry
 * afterwards.
 */
using EWaybillPrintEx.DeWu;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EWaybillPrintEx.Tests
{
    /// <summary>
    /// Each client prints through the stand-in print component, started here on free loopback
    /// ports that CaiNiaoPrintEx.ini names before any client opens.
    /// </summary>
    public class PrintTests
    {
        // client: ini section, ini key, kind of component
        private static readonly Dictionary<string, string[]> clients = new Dictionary<string, string[]>
        {
            ["caiNiao"] = new[] { "CaiNiaoPrintEx", "CaiNiaoUrl", "caiNiao" },
            ["pinDuoDuo"] = new[] { "CaiNiaoPrintEx", "PinDuoDuoUrl", "pinDuoDuo" },
            ["douDian"] = new[] { "CaiNiaoPrintEx", "DouDianUrl", "douDian" },
            ["jingDong"] = new[] { "JingDongPrintEx", "JingDongUrl", "jingDong" },
            ["xiaoHongShu"] = new[] { "CaiNiaoPrintEx", "XiaoHongShuUrl", "xiaoHongShu" },
            ["vipJit"] = new[] { "CaiNiaoPrintEx", "VIPJITUrl", "vipJit" },
            ["vipJitX"] = new[] { "CaiNiaoPrintEx", "VIPJITXUrl", "vipJit" },
            ["aiKuCun"] = new[] { "CaiNiaoPrintEx", "AiKuCunUrl", "aiKuCun" },
            ["deWu"] = new[] { "CaiNiaoPrintEx", "DeWuUrl", "deWu" }
        };

        /// <summary>
        /// Holds the latest line the component passed to the callback given to Start: the kind, a
        /// space, then the JSON. Each test compares it right after its own print.
        /// </summary>
        private static string received;

        static PrintTests()
        {
            // Distinct kinds give eight ports for nine clients: vipJit and vipJitX share the kind
            // vipJit, so both ini keys point at one port.
            Dictionary<string, int> ports = clients.Values.Select(c => c[2]).Distinct().ToDictionary(kind => kind, kind => FreePort());
            // Each argument reads kind=port, for example caiNiao=54321. The lambda keeps only the
            // most recent line.
            PrintComponent.Program.Start(ports.Select(p => p.Key + "=" + p.Value), line => received = line);
            foreach (string[] client in clients.Values)
            {
                // Written after the component is started. For jingDong this is section
                // JingDongPrintEx, key JingDongUrl; every other client uses section
                // CaiNiaoPrintEx.
                Tool.WriteIni("CaiNiaoPrintEx", client[0], client[1], "ws://127.0.0.1:" + ports[client[2]]);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped at once, so the
            // port is free for whoever binds it next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The JSON that each client should send, with ' for ", and the preview addresses.
        [Theory]
        [InlineData("caiNiao", "{'cmd':'print','requestID':'1','version':'1.0','task':{'taskID':'T1','preview':true,'previewType':null,'printer':null,'notifyMode':null,'documents':[{'documentID':'D1','contents':[{'a':1}]},{'documentID':'D2','contents':['plain']}]}}", "preview/T1_D1.png", "preview/T1_D2.png")]
        [InlineData("pinDuoDuo", "{'cmd':'print','requestID':'2','version':'1.0','task':{'taskID':'T2','firstDocumentNumber':0,'totalDocumentCount':0,'preview':true,'documents':[{'documentID':'D1','contents':[{'data':{'a':1},'templateUrl':'u'}]},{'documentID':'D2','contents':[{'templateUrl':'u','encryptedData':'e','signature':'s'}]}]}}", "preview/T2.pdf")]
        [InlineData("douDian", "{'cmd':'print','requestID':'3','task':{'documents':[{'contents':[{'config':null,'data':null,'encryptedData':null,'params':'p','signature':null,'templateURL':'u','userid':null}],'documentID':'D1'},{'contents':[{'config':null,'data':null,'encryptedData':'e','params':null,'signature':null,'templateURL':'u','userid':null}],'documentID':'D2'}],'firstDocumentNumber':0,'preview':false,'printer':null,'taskID':'T3','totalDocumentCount':2},'version':'1.0'}")]
        [InlineData("jingDong", "{'orderType':'PRE_View','key':'K4','parameters':{'printName':null,'offsetTop':0,'offsetLeft':0,'tempUrl':'u','printData':[{'a':1},'plain'],'customTempUrl':null,'customData':null}}", "preview/K4.pdf")]
        [InlineData("xiaoHongShu", "{'cmd':'print','requestID':'5','task':{'documents':[{'contents':[{'a':1}],'documentID':'D1'},{'contents':['plain'],'documentID':'D2'}],'firstDocumentNumber':0,'preview':true,'previewType':'png','printer':null,'taskID':'T5','totalDocumentCount':0},'version':'1.0'}", "preview/T5_D1.png", "preview/T5_D2.png")]
        [InlineData("vipJit", "{'cmd':'print','requestID':'6','task':{'actionType':null,'channel':null,'platformTemplateURL':null,'printerName':'p','printParamDTO':{'printDatas':[{'printData':'a','printId':'1'},{'printData':'b','printId':'2'}],'templateUrl':'u'},'storeId':null,'traceId':'T6'}}")]
        [InlineData("vipJitX", "{'cmd':'print','requestID':null,'task':{'actionType':null,'channel':null,'platformTemplateURL':null,'printerName':null,'printParamDTO':{'printDatas':[{'printData':null,'printId':'1'},{'printData':null,'printId':'2'}],'templateUrl':null},'storeId':'s','traceId':null}}")]
        [InlineData("aiKuCun", "{'customData':[{'customTemplateUrl':'c1','data':null},{'customTemplateUrl':'c2','data':null}],'esubrc':null,'logisticsNo':'L8','mxEctData':null,'params':null,'printName':null,'requestId':'8','senderInfo':null,'taskId':'T8','templateUrl':null}", "L8")]
        [InlineData("deWu", "{'cmd':'print','requestID':'9','task':{'documents':[{'customContent':null,'printData':{'a':1}},{'customContent':'c','printData':'plain'}],'firstDocumentNumber':0,'isvName':'isv','preview':true,'previewType':null,'printer':null,'taskID':'T9','totalDocumentCount':0},'version':'1.0'}", "preview/T9_0.png", "preview/T9_1.png")]
        public void PrintReportsTheComponentsReply(string client, string sent, params string[] previewAddress)
        {
            Reply reply = new Reply();

            // A job the component accepts makes Print return ""; the outcome comes only through
            // the callback.
            Assert.Equal("", PrintJobs.Print(client, reply));

            reply.Wait();
            Assert.True(reply.status);
            Assert.Equal("", reply.message);
            // Compared in order. When no addresses are given, params is an empty array, so
            // douDian, vipJit and vipJitX must report an empty list.
            Assert.Equal(previewAddress, reply.previewAddress);
            // The prefix is the component kind, not the client name, so vipJitX's line begins
            // "vipJit ".
            Assert.Equal(clients[client][2] + " " + sent.Replace('\'', '"'), received);
        }

        [Theory]
        [InlineData("caiNiao", "打印失败")]
        [InlineData("pinDuoDuo", "打印失败")]
        [InlineData("douDian", "打印失败")]
        [InlineData("jingDong", "parameters.printData is missing or empty")]
        [InlineData("xiaoHongShu", "打印失败")]
        [InlineData("vipJit", "打印失败task.printParamDTO.printDatas is missing or empty")]
        [InlineData("vipJitX", "打印失败task.printParamDTO.printDatas is missing or empty")]
        [InlineData("aiKuCun", "logisticsNo is missing")]
        [InlineData("deWu", "打印失败")]
        public void FailedReplyGivesFalseAndTheClientsMessage(string client, string message)
        {
            Reply reply = new Reply();

            // A failing job still returns "" here; the failure shows only in the callback.
            Assert.Equal("", PrintJobs.Print(client, reply, failing: true));

            reply.Wait();
            Assert.False(reply.status);
            // Some clients report the bare "打印失败", vipJit and vipJitX add the component's reason
            // after it, and jingDong and aiKuCun give the reason alone.
            Assert.Equal(message, reply.message);
        }

        [Fact]
        public void DeWuPageFailureIsNotFollowedBySuccess()
        {
            // The page reports a failure through showMessage while WaitPrintResult waits.
            List<bool> statuses = new List<bool>();
            // Records every reported status, so a success arriving after the failure would show up
            // as a second entry.
            DeWuBrandDeliveryPrintCloud deWu = new DeWuBrandDeliveryPrintCloud { printSuccessCallback = (status, message, previewAddress) => statuses.Add(status) };
            // Calls showMessage from another thread 500 ms later, so the failure comes in during
            // WaitPrintResult.
            new Thread(() => { Thread.Sleep(500); deWu.showMessage("打印失败"); }).Start();

            deWu.WaitPrintResult();
            // Nine seconds give any later callback time to arrive before the list is checked.
            Thread.Sleep(9000);

            // Exactly one report, and it is a failure.
            Assert.Equal(new[] { false }, statuses);
        }

        [Theory]
        [InlineData("caiNiao")]
        [InlineData("pinDuoDuo")]
        [InlineData("douDian")]
        [InlineData("jingDong")]
        [InlineData("xiaoHongShu")]
        [InlineData("vipJit")]
        [InlineData("vipJitX")]
        [InlineData("aiKuCun")]
        [InlineData("deWu")]
        public void ComponentNotRunningIsReported(string client)
        {
            // The address names a port that nothing listens on while a new AppDomain prints.
            string[] setting = clients[client];
            // Saved for the finally block, because every test in the run reads this same ini
            // entry.
            string url = Tool.ReadIni("CaiNiaoPrintEx", setting[0], setting[1]);
            // A port just freed by FreePort has no listener, so the client's connection fails.
            Tool.WriteIni("CaiNiaoPrintEx", setting[0], setting[1], "ws://127.0.0.1:" + FreePort());
            // Copies this domain's setup information, so the new domain loads assemblies the same
            // way.
            AppDomain domain = AppDomain.CreateDomain(client, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("client", client);
                // Runs PrintInThisDomain inside the new domain and returns when it ends, including
                // its Wait of up to ten seconds.
                domain.DoCallBack(PrintJobs.PrintInThisDomain);

                // Print's immediate return reports that sending failed, and the callback's message
                // says the component could not be reached.
                Assert.StartsWith("发送数据失败!", (string)domain.GetData("returned"));
                Assert.StartsWith("无法连接到打印组件，请确定是否启动了", (string)domain.GetData("message"));
            }
            finally
            {
                // Restored before unloading, so later tests reach the running component again.
                Tool.WriteIni("CaiNiaoPrintEx", setting[0], setting[1], url);
                AppDomain.Unload(domain);
            }
        }
    }
}
