/*
 * Sends print jobs to a local print component over a WebSocket and reports results through a
 * static callback. Print opens the connection when needed, serializes the PrintDomain leaving out
 * null properties, waits for the handshake and sends. The outcome arrives later in onMessage as a
 * PrintResultNotify message. Connection failures and unobserved task exceptions reach the same
 * callback. The socket and callback are static and shared by every instance, while isOpen is per
 * instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using WebSocket4Net;

namespace EWaybillPrintEx.PinDuoDuo
{
    public class PinDuoDuoPrintCloud
    {
        /// <summary>
        /// Fallback endpoint; PinDuoDuoUrl in CaiNiaoPrintEx.ini replaces it when that value is not
        /// blank, and it is read only when the socket is first built.
        /// </summary>
        string exUrl = "ws://127.0.0.1:5000";
        /// <summary>
        /// 是否已经打开连接
        /// </summary>
        public bool isOpen = false;

        static WebSocket _webSocket;

        /// <summary>
        /// Static: the last value set on any instance is used by all, and the handlers call it
        /// without a null check.
        /// </summary>
        static PrintSuccessCallback _printSuccessCallback;
        public PrintSuccessCallback printSuccessCallback
        {
            get { return _printSuccessCallback; }
            set { _printSuccessCallback = value; }
        }
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string jsonStr = "";
            try
            {
                jsonStr = e.Message;
                JObject jobj = JsonConvert.DeserializeObject(jsonStr) as JObject;
                // Only PrintResultNotify with a taskStatus triggers the callback; other frames are
                // ignored.
                if (jobj["cmd"] != null && jobj["cmd"].ToString() == "PrintResultNotify")
                {
                    if (jobj["taskStatus"] != null)
                    {
                        // Any status but the literal "failed" is reported as success.
                        if (jobj["taskStatus"].ToString() != "failed")
                        {
                            List<string> previewAddress = new List<string>();
                            if (jobj["previewURL"] != null)
                            {
                                previewAddress.Add(jobj["previewURL"].ToString());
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
                printSuccessCallback(false, jsonStr + ";" + ex.ToString(), null);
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

            // Null properties are omitted, so an unset encryptedData or signature never appears;
            // zero numbers and false flags are still written.
            string jsonStr = JsonConvert.SerializeObject(printDomain, Formatting.None,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });

            // Blocks the caller, polling every 10 ms with no timeout, until the handshake started
            // by Open leaves Connecting.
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
                // Clearing the flag makes the next Print go through Open again.
                isOpen = false;
                return "发送数据失败!请检查拼多多打印组件是否正常";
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
                string ex_url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "PinDuoDuoUrl");

                if (!string.IsNullOrWhiteSpace(ex_url)) { exUrl = ex_url; }

                _webSocket = new WebSocket(exUrl);

                //当打开链接失败时
                _webSocket.Error += WebSocket_Error;

                _webSocket.MessageReceived += onMessage;

                // Process-wide event: any unobserved task exception in the process is reported
                // through this callback, which is attached once along with the socket.
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }

            // A handshake in progress or an open connection is left as is.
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

        private void WebSocket_Error(object sender, ErrorEventArgs e)
        {

            if (e.Exception is System.Net.Sockets.SocketException)
            {
                var exception = e.Exception as System.Net.Sockets.SocketException;
                // 10061 is the Winsock connection-refused code: nothing listens at the configured
                // address.
                if (exception.ErrorCode == 10061)
                {
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了拼多多打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);

        }

        public delegate void PrintSuccessCallback(bool status, string message, List<string> previewAddress);
    }
}
