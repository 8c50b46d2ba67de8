// Stand-in for the platforms' local print components, which drive printers on Windows and can't be
// had here. It renders and prints nothing: it listens on 127.0.0.1, writes each job it receives as
// one line with its kind, and answers it in the form that the matching client's onMessage reads,
// computed from the job.
// Run: mono PrintComponent.exe caiNiao=13528 xiaoHongShu=14528 ... (kind=port pairs)
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PrintComponent
{
    /// <summary>
    /// Start opens a loopback WebSocketServer at "/" for each kind=port pair and gives each
    /// Component session that kind and the write callback; every message a session receives goes to
    /// write and is then answered with Reply, which parses the job as JSON and chooses success or
    /// failure by whether its documents, print data, print datas or logistics number are present,
    /// and which throws on an unknown kind.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args, Console.WriteLine);
            Console.WriteLine("print component stand-in listening: " + string.Join(" ", args));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts one server per kind=port pair; write gets "kind job" for each job received.
        /// </summary>
        public static void Start(IEnumerable<string> kindPorts, Action<string> write)
        {
            foreach (string kindPort in kindPorts)
            {
                string[] pair = kindPort.Split('=');
                WebSocketServer server = new WebSocketServer(IPAddress.Loopback, int.Parse(pair[1]));
                server.AddWebSocketService<Component>("/", component => { component.kind = pair[0]; component.write = write; });
                server.Start();
            }
        }

        /// <summary>
        /// The reply that the component of this kind gives to a job.
        /// </summary>
        private static string Reply(string kind, string job)
        {
            JObject request = JObject.Parse(job);
            string taskID = (string)request.SelectToken("task.taskID");
            JArray documents = request.SelectToken("task.documents") as JArray;
            bool printed = documents != null && documents.Count > 0;
            bool preview = (bool?)request.SelectToken("task.preview") == true;
            JObject reply;
            switch (kind)
            {
                case "caiNiao":
                case "xiaoHongShu":
                case "deWu":
                    reply = new JObject { ["cmd"] = "print", ["requestID"] = request["requestID"], ["taskID"] = taskID, ["status"] = printed ? "success" : "failed" };
                    if (!printed)
                    {
                        reply["msg"] = "task.documents is missing or empty";
                    }
                    else if (preview)
                    {
                        // DeWu's documents carry no documentID: their place names them.
                        reply["previewImage"] = new JArray(documents.Select((document, index) => "preview/" + taskID + "_" + ((string)document["documentID"] ?? index.ToString()) + ".png"));
                    }
                    break;
                case "douDian":
                case "pinDuoDuo":
                    reply = new JObject { ["cmd"] = kind == "douDian" ? "notifyPrintResult" : "PrintResultNotify", ["taskID"] = taskID, ["taskStatus"] = printed ? "printed" : "failed" };
                    if (printed && preview)
                    {
                        reply["previewURL"] = "preview/" + taskID + ".pdf";
                    }
                    break;
                case "jingDong":
                    JArray printData = request.SelectToken("parameters.printData") as JArray;
                    bool hasData = printData != null && printData.Count > 0;
                    bool preView = (string)request["orderType"] == "PRE_View";
                    reply = new JObject { ["key"] = request["key"], ["status"] = "500", ["success"] = hasData, ["code"] = hasData && preView ? "8" : "2" };
                    reply["content"] = hasData && preView ? "preview/" + request["key"] + ".pdf" : "";
                    reply["message"] = hasData ? (preView ? "previewed " : "printed ") + printData.Count + " waybills" : "parameters.printData is missing or empty";
                    break;
                case "vipJit":
                    JArray printDatas = request.SelectToken("task.printParamDTO.printDatas") as JArray;
                    reply = printDatas != null && printDatas.Count > 0 ? new JObject { ["code"] = "200" } : new JObject { ["code"] = "500", ["msg"] = "task.printParamDTO.printDatas is missing or empty" };
                    break;
                case "aiKuCun":
                    string logisticsNo = (string)request["logisticsNo"];
                    reply = !string.IsNullOrEmpty(logisticsNo)
                        ? new JObject { ["code"] = "00000", ["message"] = "", ["pushBackMessage"] = new JObject { ["logisticsNo"] = logisticsNo } }
                        : new JObject { ["code"] = "10001", ["message"] = "logisticsNo is missing" };
                    break;
                default:
                    throw new ArgumentException("unknown kind " + kind);
            }
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }

        private class Component : WebSocketBehavior
        {
            public string kind;
            public Action<string> write;

            protected override void OnMessage(MessageEventArgs e)
            {
                write(kind + " " + e.Data);
                Send(Reply(kind, e.Data));
            }
        }
    }
}
