/*
 * Sends print jobs as JSON over a WebSocket to a local print component and reports results through
 * one callback delegate. Open builds a single static socket on first use, reading its address from
 * an ini key, and attaches the error, message and unobserved-task handlers. Print opens the socket
 * if needed, serializes the job, splices raw values into the JSON, blocks until the connect
 * attempt settles and then sends. Print's return string only says whether the send happened. The
 * print outcome arrives later through onMessage or an error handler, and each of them calls
 * printSuccessCallback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace EWaybillPrintEx.CaiNiao
{
    public class CaiNiaoPrintCloud
    {
        #region 变量
        /// <summary>
        /// Static, so every instance shares one socket and one set of handlers, while isOpen is
        /// kept per instance.
        /// </summary>
        private static WebSocket _webSocket;
        /// <summary>
        /// Also static: setting the property on any instance replaces the callback that every
        /// instance's handlers call.
        /// </summary>
        private static PrintSuccessCallback _printSuccessCallback;

        /// <summary>
        /// 回打接口
        /// </summary>
        public PrintSuccessCallback printSuccessCallback
        {
            get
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
        /// Default address, used when the CaiNiaoUrl ini value is blank; it is replaced only on the
        /// call that creates the socket.
        /// </summary>
        private string exUrl = "ws://127.0.0.1:13528";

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
                // Replies whose cmd is missing or not "print", or that have no status, are dropped
                // without a callback. If the reply is JSON but not an object, the cast gives null,
                // this lookup throws, and the catch reports it.
                if (JsonObject["cmd"] != null && JsonObject["cmd"].ToString() == "print")
                {
                    if (JsonObject["status"] != null)
                    {
                        if (JsonObject["status"].ToString() == "success")
                        {
                            List<string> previewAddress = new List<string>();
                            // A success reply without previewImage still passes an empty list; a
                            // failure passes null.
                            if (JsonObject["previewImage"] != null)
                            {
                                foreach (var previewPath in JsonObject["previewImage"])
                                {
                                    previewAddress.Add(previewPath.ToString());
                                }
                            }
                            printSuccessCallback(true, "", previewAddress);
                        }
                        else
                        {
                            printSuccessCallback(false, "打印失败", null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw reply is put before the exception text so that a reply that is not JSON
                // can be seen by the caller.
                printSuccessCallback(false, result + ";" + ex.ToString(), null);
            }
        }

        /// <summary>
        /// 连接组件
        /// </summary>
        public string Print(PrintDomain printDomain, Dictionary<string, string> dicParam)
        {
            // Open is skipped only when this instance has already opened and the shared socket is
            // neither closed nor never opened.
            if (!isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }
            string postData = JsonConvert.SerializeObject(printDomain);

            foreach (var kv in dicParam)
            {
                // Each key is matched together with its quotes and replaced by the raw value, so a
                // JSON string can become unquoted JSON. Example: with key P1 and value {"a":1},
                // the serialized "contents":["P1"] becomes "contents":[{"a":1}]. A key equal to a
                // property name is replaced there as well.
                postData = postData.Replace("\"" + kv.Key + "\"", kv.Value);
            }
            // Blocks the calling thread in 10 ms steps for as long as the connect attempt is
            // pending.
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
                // Clearing isOpen makes the next Print call Open again.
                isOpen = false;
                return "发送数据失败!请检查打印菜鸟打印组件是否正常";
            }
            // An empty string means the frame went to the socket, not that printing succeeded.
            return "";
        }

        /// <summary>
        /// 关闭组件
        /// </summary>
        public void Close()
        {
            // Does nothing unless this instance opened the socket, even if another instance left
            // the shared socket open.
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
            if (_webSocket == null)
            {
                //从ini中读取接口的地址
                string url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "CaiNiaoUrl");
                if (!string.IsNullOrWhiteSpace(url))
                {
                    exUrl = url;
                }

                //你要连接的websocket服务器地址,比如我这儿起的本地地址
                _webSocket = new WebSocket(exUrl);
                //连接错误时
                _webSocket.Error += WebSocket_Error;
                //回调
                _webSocket.MessageReceived += onMessage;

                //当有任何未观察到的异常存在时
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }
            // On an existing socket this reconnects only when it is neither connecting nor open.
            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();
            }
            // Set as soon as the connect starts, before it is known to succeed; a failed connect
            // is reported through WebSocket_Error.
            isOpen = true;
        }

        /// <summary>
        /// Subscribed to the process-wide TaskScheduler event, so unobserved task exceptions from
        /// any code in the process are reported as print errors.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        private void WebSocket_Error(object sender, ErrorEventArgs e)
        {
            if (e.Exception is System.Net.Sockets.SocketException)
            {
                System.Net.Sockets.SocketException exception = e.Exception as System.Net.Sockets.SocketException;
                // 10061 is the Winsock connection-refused code: nothing is listening at the
                // configured address.
                if (exception.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了菜鸟打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }
        #endregion

        /// <summary>
        /// On success status is true and the message is empty. On failure the message carries the
        /// reason and previewAddress is null.
        /// </summary>
        public delegate void PrintSuccessCallback(bool status, string message, List<string> previewAddress);
    }
}
