/*
 * Sends print jobs to a local print component over a WebSocket and reports each job's outcome
 * through a callback. Print opens the connection on demand through Open, serializes the
 * PrintDomain with its properties sorted by name, waits out the handshake and sends the JSON. It
 * returns an empty string when the frame is sent, or an error text. Results arrive later:
 * onMessage, WebSocket_Error and the unobserved-task handler all report through
 * printSuccessCallback. The socket and the callback are static, so every instance shares one
 * connection and one callback, while isOpen is kept per instance.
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

namespace EWaybillPrintEx.DouDian
{
    public class DouDianPrintCloud
    {
        /// <summary>
        /// Fallback endpoint; DouDianUrl in CaiNiaoPrintEx.ini replaces it when that value is not
        /// blank, and it is read only when the shared socket is first built.
        /// </summary>
        string exUrl = "ws://127.0.0.1:13888";
        /// <summary>
        /// 是否已经打开连接
        /// </summary>
        public bool isOpen = false;

        static WebSocket _webSocket;

        /// <summary>
        /// Static, so setting it on any instance replaces it for all; the handlers call it
        /// directly, so it has to be set before Open.
        /// </summary>
        static PrintSuccessCallback _printSuccessCallback;
        public PrintSuccessCallback printSuccessCallback
        {
            get { return _printSuccessCallback; }
            set { _printSuccessCallback = value; }
        }
        /// <summary>
        /// Only a notifyPrintResult message that carries taskStatus reaches the callback; any other
        /// frame is dropped silently.
        /// </summary>
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string strMessage = "";
            try
            {
                strMessage = e.Message;
                // Non-JSON text throws here, and a JSON array or scalar gives null, which throws
                // at the next indexer; both end in the catch with the raw text.
                JObject jobj = JsonConvert.DeserializeObject(strMessage) as JObject;
                if (jobj["cmd"] != null && jobj["cmd"].ToString() == "notifyPrintResult")
                {
                    if (jobj["taskStatus"] != null)
                    {
                        // Anything but the literal "failed" counts as success, an unknown status
                        // included.
                        if (jobj["taskStatus"].ToString() != "failed")
                        {
                            List<string> previewAddress = new List<string>();
                            if (jobj["previewURL"] != null)
                            {
                                previewAddress.Add(jobj["previewURL"].ToString());
                            }
                            printSuccessCallback(true, "",previewAddress);
                            return;
                        }
                        else
                        {
                            printSuccessCallback(false, "打印失败",null);
                            return;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                printSuccessCallback(false, strMessage+";"+ex.ToString(), null);
            }
        }


        /// <summary>
        /// 发送打印请求
        /// </summary>
        /// <returns></returns>
        public string Print(PrintDomain printDomain)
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

            // Open only starts the handshake; this loop blocks the calling thread, polling every
            // 10 ms with no timeout, until the state leaves Connecting.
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
                return "发送数据失败!请检查抖店打印组件是否正常";
            }

            // An empty string means only that the frame was handed to the socket; the print result
            // comes later through onMessage.
            return "";
        }

        /// <summary>
        /// 关闭链接
        /// </summary>
        public void Close()
        {
            // isOpen is per instance, so Close on an instance that never called Open leaves the
            // shared socket alone.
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
                string ex_url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "DouDianUrl");

                if (!string.IsNullOrWhiteSpace(ex_url)) { exUrl = ex_url; }

                _webSocket = new WebSocket(exUrl);

                //当打开链接失败时
                _webSocket.Error += WebSocket_Error;

                _webSocket.MessageReceived += onMessage;

                // This event is process-wide, so unobserved task failures from any code are
                // reported as print errors; it is attached once, together with the socket
                // handlers.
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
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了抖店打印组件",null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(),null);
        }

        public delegate void PrintSuccessCallback(bool status,string message,List<string> previewAddress);

        /// <summary>
        /// 排序
        /// </summary>
        public class PropertySortResolver : DefaultContractResolver
        {

            /// <summary>
            /// Sorts each type's properties ascending by JSON name with the default string
            /// comparer, so PrintDomain is written as cmd, requestID, task, version.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> list = base.CreateProperties(type, memberSerialization);
                return list.OrderBy(a => a.PropertyName).ToList();
            }
        }
    }
}
