/*
 * WebSocket client for a local print component whose replies carry a code field. On every call,
 * Open builds a new static socket, closing the previous one if it is open or connecting. The
 * VIPJITUrl ini value is read only when the first socket is made. Print opens if needed,
 * serializes the job with properties sorted by name, waits for the connect attempt and sends. The
 * print outcome arrives later in onMessage, which reports through the shared static callback, as
 * the error handlers do.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace EWaybillPrintEx.VIPJIT
{
    public class VIPJITPrintCloud
    {
        #region 变量
        /// <summary>
        /// Shared by all instances and replaced on each Open.
        /// </summary>
        private static WebSocket _webSocket;
        private static PrintSuccessCallback _printSuccessCallback;

        /// <summary>
        /// 回打接口
        /// </summary>
        public PrintSuccessCallback printSuccessCallback { get
            {
                return _printSuccessCallback;
            }
            set { _printSuccessCallback = value; }
        }


        /// <summary>
        /// 组件是否已经打开
        /// </summary>
        public bool isOpen = false;

        /// <summary>
        /// Static, so an address read by one instance stays in effect for all of them. VIPJITX has
        /// the same default port but reads its own ini key.
        /// </summary>
        private static string exUrl = "ws://127.0.0.1:12233";

        #endregion

        #region webSocket收到消息
        /// <summary>
        /// 收到回复
        /// </summary>
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string result = "";
            try
            {
                result = e.Message;
                JObject JsonObject = JsonConvert.DeserializeObject(result) as JObject;
                // A reply without code is dropped with no callback. A reply that is JSON but not
                // an object makes this lookup throw, and the catch reports it.
                if (JsonObject["code"] != null)
                {
                    // code is compared as text, so both 200 and "200" count as success; success
                    // passes an empty list.
                    if (JsonObject["code"].ToString() == "200")
                    {
                        List<string> previewAddress = new List<string>();
                        printSuccessCallback(true, "", previewAddress);
                    }
                    else
                    {
                        // msg is optional; without it only the fixed prefix is reported.
                        printSuccessCallback(false, "打印失败" + JsonObject["msg"]?.ToString(), null);
                    }
                }
            }
            catch (Exception ex)
            {
                printSuccessCallback(false, result + ";" + ex.ToString(), null);
            }
        }

        /// <summary>
        /// 连接组件
        /// </summary>
        public string Print(PrintDomain printDomain)
        {
            // A new instance starts with isOpen false, so its first Print calls Open, which
            // replaces the shared socket even if another instance left it open.
            if (!isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }
            // Properties are sorted by name, in nested objects too; for example, Printdata is
            // written with printData before printId.
            string postData = JsonConvert.SerializeObject(printDomain, Formatting.None, new JsonSerializerSettings()
            {
                ContractResolver = new PropertySortResolver()
            });
            // Blocks the calling thread in 10 ms steps while the connect attempt is pending.
            while (_webSocket.State == WebSocketState.Connecting)
            {
                System.Threading.Thread.Sleep(10);
            }
            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                _webSocket.Send(postData);
            }
            else
            {
                // The next Print then calls Open, which builds a new socket.
                isOpen = false;
                return "发送数据失败!请检查唯品会MarketPlace打印组件是否正常";
            }
            return "";
        }

        /// <summary>
        /// 关闭组件
        /// </summary>
        public void Close()
        {
            // Does nothing unless this instance opened the socket.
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
        /// 打开组件
        /// </summary>
        public void Open()
        {
            // The ini lookup and the task-exception subscription happen only when the first socket
            // is made.
            if (_webSocket == null)
            {
                //从ini中读取接口的地址
                string url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "VIPJITUrl");
                if (!string.IsNullOrWhiteSpace(url))
                {
                    exUrl = url;
                }
                //当有任何未观察到的异常存在时
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }
            else if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.Connecting)
            {
                // The socket that the new one replaces is closed first.
                _webSocket.Close();
            }

            //你要连接的websocket服务器地址,比如我这儿起的本地地址
            _webSocket = new WebSocket(exUrl);
            //连接错误时
            _webSocket.Error += WebSocket_Error;
            //回调
            _webSocket.MessageReceived += onMessage;

            // Each call builds a new socket with its own handlers; the global
            // UnobservedTaskException handler is added once, with the first socket.
            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();
            }
            // Set before the connection is confirmed; a failed connect is reported through
            // WebSocket_Error.
            isOpen = true;
        }

        /// <summary>
        /// Subscribed to the process-wide event, so unobserved task exceptions from any code in the
        /// process are reported as print errors.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        private void WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            if (e.Exception is System.Net.Sockets.SocketException)
            {
                System.Net.Sockets.SocketException exception = e.Exception as System.Net.Sockets.SocketException;
                // 10061 is the Winsock connection-refused code: nothing is listening at the
                // configured address.
                if (exception.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了VIPJIT打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }
        #endregion

        #region

        /// <summary>
        /// Json.NET contract resolver that returns each type's properties ordered by name with the
        /// default string comparer.
        /// </summary>
        public class PropertySortResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var propertys = base.CreateProperties(type, memberSerialization);
                return propertys.OrderBy(a => a.PropertyName).ToList();
            }
        }

        #endregion

        /// <summary>
        /// On success status is true and the message is empty; on failure the message carries the
        /// reason and previewAddress is null.
        /// </summary>
        public delegate void PrintSuccessCallback(bool status, string message, List<string> previewAddress);
    }
}
