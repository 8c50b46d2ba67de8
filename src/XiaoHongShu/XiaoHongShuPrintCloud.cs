/*
 * Sends print jobs to a local print component over a WebSocket and reports results through a
 * static callback. Print opens the connection on demand, serializes the PrintDomain with
 * properties sorted by name, splices raw text from dicParam over quoted placeholders, waits out
 * the handshake and sends. onMessage reports the outcome of each print reply, and connection
 * errors and unobserved task errors reach the same callback. The socket and callback are static
 * and shared by every instance; NewVerExpressEBill only matters before the socket is first built.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SuperSocket.ClientEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using WebSocket4Net;

namespace EWaybillPrintEx.XiaoHongShu
{
    public class XiaoHongShuPrintCloud
    {
        /// <summary>
        /// Default endpoint when NewVerExpressEBill is false.
        /// </summary>
        string exUrl = "ws://127.0.0.1:14528";
        /// <summary>
        /// Endpoint used instead when NewVerExpressEBill is true, unless the ini setting overrides
        /// both.
        /// </summary>
        string _NewVerExpressEBillUrl = "ws://127.0.0.1:10818";
        bool _NewVerExpressEBill = false;
        /// <summary>
        /// 是否已经打开连接
        /// </summary>
        public bool isOpen = false;
        static WebSocket _webSocket;

        static PrintSuccessCallback _printSuccessCallback;
        public PrintSuccessCallback printSuccessCallback
        {
            get { return _printSuccessCallback; }
            set { _printSuccessCallback = value; }
        }
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string strMessage = "";
            try
            {
                strMessage = e.Message;
                JObject jobj = JsonConvert.DeserializeObject(strMessage) as JObject;
                // Only a print reply that carries a status reaches the callback; other frames are
                // dropped.
                if (jobj["cmd"] != null && jobj["cmd"].ToString() == "print")
                {
                    if (jobj["status"] != null)
                    {
                        // Only the exact value "success" counts as success; any other status is
                        // reported as a failure.
                        if (jobj["status"].ToString() == "success")
                        {
                            List<string> previewAddress = new List<string>();
                            if (jobj["previewImage"] != null)
                            {
                                // Each element of previewImage is added as text, so one reply can
                                // give several preview addresses.
                                foreach (JToken obj in jobj["previewImage"])
                                {
                                    previewAddress.Add(obj.ToString());
                                }
                            }

                            printSuccessCallback(true, "", previewAddress);
                            return;
                        }
                        else
                        {
                            printSuccessCallback(false, "打印失败", null);
                            return;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                printSuccessCallback(false, strMessage + ";" + ex.ToString(), null);
            }
        }

        /// <summary>
        /// Read in Open only while the shared socket is still null; setting it later changes
        /// nothing.
        /// </summary>
        public bool NewVerExpressEBill
        {
            get { return _NewVerExpressEBill; }
            set { _NewVerExpressEBill = value; }
        }

        /// <summary>
        /// 发送打印请求
        /// </summary>
        /// <returns></returns>
        public string Print(PrintDomain printDomain, Dictionary<string,string> dicParam)
        {
            //如果链接被关闭或者还没有打开链接
            if (!isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }
            JsonSerializerSettings jss = new JsonSerializerSettings();
            //根据属性名称进行排序（升序）
            jss.ContractResolver = new PropertySortResolver();
            string jsonStr = JsonConvert.SerializeObject(printDomain, Formatting.None, jss);
            // Runs after sorting, on the final text: each quoted key is swapped for its bare
            // value, so contents ["K"] with K → {"a":1} becomes [{"a":1}]. Any property name equal
            // to a key is replaced too.
            foreach (KeyValuePair<string, string> item in dicParam)
            {
                jsonStr = jsonStr.Replace("\"" + item.Key + "\"", item.Value);
            }

            // Polls every 10 ms with no timeout, blocking the caller, until the handshake started
            // by Open settles.
            while (_webSocket.State == WebSocketState.Connecting)
            {
                System.Threading.Thread.Sleep(10);
            }

            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                 _webSocket.Send(jsonStr);
            }
            else
            {
                isOpen = false;
                return "发送数据失败!请检查小红书打印组件是否正常";
            }

            return "";

        }

        /// <summary>
        /// 关闭链接
        /// </summary>
        public void Close()
        {
            if (!isOpen)
            {
                return;
            }
            if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.Connecting)
            {
                _webSocket.Close();
            }
            isOpen = false;
        }


        /// <summary>
        /// 打开链接
        /// </summary>
        public void Open()
        {
            if (_webSocket == null)
            {
                // Chooses between the two defaults first, so a non-blank XiaoHongShuUrl in
                // CaiNiaoPrintEx.ini still wins.
                if (_NewVerExpressEBill) exUrl = _NewVerExpressEBillUrl;

                string ex_url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "XiaoHongShuUrl");

                if (!string.IsNullOrWhiteSpace(ex_url)) { exUrl = ex_url; }

                _webSocket = new WebSocket(exUrl);

                //当打开链接失败时
                _webSocket.Error += WebSocket_Error;

                _webSocket.MessageReceived += onMessage;

                // Process-wide event, attached once along with the socket: unobserved task
                // exceptions from any code are reported here as print errors.
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }

            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();
            }

            isOpen = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        private void WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {

            if (e.Exception is System.Net.Sockets.SocketException)
            {
                var exception = e.Exception as System.Net.Sockets.SocketException;
                // 10061 is the Winsock connection-refused code: nothing listens at the configured
                // address.
                if (exception.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了小红书打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        public delegate void PrintSuccessCallback(bool status, string message, List<string> previewAddress);

        /// <summary>
        /// 排序
        /// </summary>
        public class PropertySortResolver: DefaultContractResolver
        {

            /// <summary>
            /// Sorts every serialized type's properties ascending by JSON name, so TaskDomain goes
            /// out as documents, firstDocumentNumber, preview, previewType, printer, taskID,
            /// totalDocumentCount.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> list = base.CreateProperties(type, memberSerialization);
                return list.OrderBy(a => a.PropertyName).ToList();
            }
        }
    }
}
