/*
 * WebSocket client for a local print component that answers with a code field. Each Open call
 * creates a new static socket, first closing the old one if it is open or connecting, and the
 * VIPJITXUrl ini value is read only for the first socket. Print opens when needed, serializes the
 * job with properties sorted by name, waits out the connect attempt and sends. The result comes
 * back later in onMessage, and it and the error handlers report through the one static callback.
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

namespace EWaybillPrintEx.VIPJITX
{
    public class VIPJITXPrintCloud
    {
        #region 变量
        /// <summary>
        /// Shared by every instance and replaced each time Open runs.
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
        /// Static, so an address read from the ini file by one instance applies to all instances.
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
                // A reply without code gives no callback. A reply that is JSON but not an object
                // makes this lookup throw, and the catch reports it.
                if (JsonObject["code"] != null)
                {
                    // Compared as text, so a numeric 200 and the string "200" both mean success.
                    if (JsonObject["code"].ToString() == "200")
                    {
                        List<string> previewAddress = new List<string>();
                        printSuccessCallback(true, "", previewAddress);
                    }
                    else
                    {
                        // Appends msg when the reply has one; otherwise only the fixed prefix is
                        // reported.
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
            // A new instance starts with isOpen false, so its first Print calls Open, which swaps
            // out the shared socket even if another instance left it open.
            if (!isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }
            // Properties are sorted by name at every level; for example, Printdata is written as
            // printData then printId, the reverse of their declaration.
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
                string url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "VIPJITXUrl");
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

            // Every call builds a fresh socket; the global UnobservedTaskException handler is
            // registered once, with the first socket.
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
        /// process become print errors.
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
                // 10061 is the Winsock connection-refused code.
                if (exception.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了VIPJITX打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }
        #endregion

        #region

        /// <summary>
        /// Json.NET contract resolver that orders each type's properties by name with the default
        /// string comparer.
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
