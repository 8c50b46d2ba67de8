/*
 * Sends print jobs as JSON text over one WebSocket to a local print component and reports each
 * outcome through a callback. Open creates the socket on first use, taking the URL from an INI
 * setting when one is present and otherwise using the loopback default, and attaches the error,
 * message and unobserved-task handlers. Print opens the socket if needed, waits until the
 * connection attempt finishes, then sends. Replies arrive in onMessage, which treats a "code" of
 * "00000" as success and passes back any logistics number. The socket and callback are static, so
 * all instances share one connection and one callback, while isOpen belongs to each instance.
 */
using System;
using System.Collections.Generic;
using WebSocket4Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EWaybillPrintEx.AiKuCun
{
    public class AiKuCunPrintCloud
    {

        /// <summary>
        /// Open sets this flag, and Close or a failed send clears it. Print reopens the socket
        /// whenever the flag is false.
        /// </summary>
        public bool isOpen = false;
        static WebSocket _webSocket;
        /// <summary>
        /// The default endpoint; Open replaces it with a non-blank INI value, but only when it
        /// first creates the socket.
        /// </summary>
        private String exUrl = "ws://127.0.0.1:2750";

        public delegate void PrintSuccessCallback(bool status, String message, List<String> logisticsNo);//打印成功的回调方法
        /// <summary>
        /// Static, so assigning the callback through any instance replaces it for every instance.
        /// Every handler calls it directly, so it must be set before Open.
        /// </summary>
        static PrintSuccessCallback _printSuccessCallback;

        public PrintSuccessCallback printSuccessCallback
        {
            get { return _printSuccessCallback; }
            set { _printSuccessCallback = value; }
        }

        //消息接收回调
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            String json = "";
            try
            {
                json = e.Message;
                //取得id  设置参数与json
                JObject jObject = JsonConvert.DeserializeObject(json) as JObject;//json解析
                // Messages without a "code" field are ignored. For
                // {"code":"00000","pushBackMessage":{"logisticsNo":"X1"}} the callback gets (true,
                // "", ["X1"]); without pushBackMessage the list is empty.
                if (jObject["code"] != null)
                {
                    List<string> list = new List<string>();
                    if (jObject["pushBackMessage"] != null)
                    {
                        list.Add(jObject["pushBackMessage"]["logisticsNo"].ToString());//爱库存单号
                    }

                    if (jObject["code"].ToString() == "00000")//打印成功
                    {
                        printSuccessCallback(true, "", list);
                    }
                    else
                    {
                        printSuccessCallback(false, jObject["message"].ToString(), list);
                    }
                    return;
                }

            }
            catch (Exception ex)
            {
                // Parse errors and missing fields end here, and the raw message is joined to the
                // exception text with a semicolon.
                printSuccessCallback(false, json + ";" + ex.ToString(), null);
            }
        }


        public String Print(String json)
        {
            if (!this.isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }

            // Polls in 10 ms steps because Send needs the Open state, and Open returns while the
            // socket is still connecting.
            while (_webSocket.State == WebSocketState.Connecting)
            {
                System.Threading.Thread.Sleep(10);//等待连接状态方可发送
            }

            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                _webSocket.Send(json);
            }
            else
            {
                // Clearing the flag makes the next Print call Open again.
                isOpen = false;
                return "发送数据失败!请检查爱库存打印组件是否正常";
            }
            return "";
        }

        public void Close()
        {
            // Only an instance that called Open closes the socket. The socket object is kept, so a
            // later Open reconnects it without attaching the handlers again.
            if (!this.isOpen) return;
            if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.Connecting)
            {
                _webSocket.Close();
            }
            this.isOpen = false;
        }

        public void Open()
        {
            // Handlers are attached only when the socket is created, so reopening never adds
            // duplicate subscriptions.
            if (_webSocket == null)
            {
                String Url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "AiKuCunUrl");
                if (!string.IsNullOrWhiteSpace(Url))
                {
                    exUrl = Url;
                }
                _webSocket = new WebSocket(exUrl);
                _webSocket.Error += WebSocket_Error;//错误事件
                _webSocket.MessageReceived += onMessage;//消息回调事件
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;//线程异常
            }
            // Skips the Open call while a connection is already under way or established.
            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();//打开
            }
            this.isOpen = true;
        }

        //线程异常
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }
        //异常处理
        private void WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            if (e.Exception is System.Net.Sockets.SocketException)
            {
                System.Net.Sockets.SocketException socketException = e.Exception as System.Net.Sockets.SocketException;
                // Only this socket error code gets the message asking the user to start the print
                // component; every other error reports the full exception text.
                if (socketException.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了爱库存打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        //排序属性
        public class PropertySortResolver : DefaultContractResolver
        {
            /// <summary>
            /// Sorts the serialized properties by their JSON names, so "taskId" and "esubrc" are
            /// written as esubrc, then taskId.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> sourceResult = base.CreateProperties(type, memberSerialization);
                return sourceResult.OrderBy(a => a.PropertyName).ToList();
            }
        }
    }
}
