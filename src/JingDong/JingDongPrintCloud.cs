/*
 * Sends print jobs to a local print component over a WebSocket and reports results through a
 * static callback, with its own request and reply formats. Print serializes the PrintDomain in
 * declared property order, then splices raw text from dicParam over quoted placeholder strings
 * before sending. Replies are matched on a status of 500 and their success flag. The socket and
 * callback are static and shared by every instance, while isOpen is per instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using WebSocket4Net;

namespace EWaybillPrintEx.JingDong
{
    /// <summary>
    /// 京东
    /// </summary>

    public class JingDongPrintCloud
    {
        /// <summary>
        /// Fallback endpoint; JingDongUrl under the JingDongPrintEx section of CaiNiaoPrintEx.ini
        /// replaces it when that value is not blank.
        /// </summary>
        string exUrl = "ws://127.0.0.1:9113";
        /// <summary>
        /// 是否已经打开连接
        /// </summary>
        public bool isOpen = false;

        static PrintSuccessCallback _printSuccessCallback;

        public PrintSuccessCallback printSuccessCallback
        {
            get { return _printSuccessCallback; }
            set { _printSuccessCallback = value; }
        }
        /// <summary>
        /// One socket for the process, built on the first Open and reused by every instance
        /// afterwards.
        /// </summary>
        static WebSocket _webSocket;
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

            // No settings here: properties keep declaration order and null members are written as
            // null.
            string jsonStr = JsonConvert.SerializeObject(printDomain);
            foreach (KeyValuePair<string, string> item in dicParam)
            {
                // The key is matched with its quotes and replaced by the bare value, so printData
                // ["K"] with K → {"a":1} becomes [{"a":1}]. Every quoted match is replaced, a
                // property name included, and later pairs act on the text already changed.
                jsonStr = jsonStr.Replace("\"" + item.Key + "\"", item.Value);
            }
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
                return "发送数据失败!请检查打印京东打印组件是否正常";
            }

            return "";
        }


        /// <summary>
        /// 打开链接
        /// </summary>
        public void Open()
        {
            if (_webSocket == null)
            {
                string ex_url = Tool.ReadIni("CaiNiaoPrintEx", "JingDongPrintEx", "JingDongUrl");

                if (!string.IsNullOrWhiteSpace(ex_url)) { exUrl = ex_url; }

                _webSocket = new WebSocket(exUrl);

                //当打开链接失败时
                _webSocket.Error += WebSocket_Error;

                _webSocket.MessageReceived += onMessage;

                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }

            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();
            }

            isOpen = true;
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


        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string strMessage = "";
            try
            {
                strMessage = e.Message;
                JObject jobj = JsonConvert.DeserializeObject(strMessage) as JObject;
                // ToString gives "500" whether status is a number or a string; a reply with any
                // other status gets no callback.
                if (jobj["status"] != null && jobj["status"].ToString() == "500")
                {
                    if (jobj["success"] != null)
                    {
                        // Lowered first, as a JSON boolean true gives "True" through ToString.
                        if (jobj["success"].ToString().ToLower() == "true")
                        {
                            List<string> previewAddress = new List<string>();
                            // Only code 8 carries a preview address, taken from content; code is
                            // read unchecked, so a success reply without it ends in the catch.
                            if (jobj["code"].ToString() == "8" && jobj["content"] != null)
                            {
                                previewAddress.Add(jobj["content"].ToString());
                            }

                            printSuccessCallback(true, "", previewAddress);
                            return;
                        }
                        else
                        {
                            // The component's own message is passed on as the failure text.
                            printSuccessCallback(false, jobj["message"].ToString(), null);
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
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了京东打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }

        public delegate void PrintSuccessCallback(bool status, string message, List<string> previewAddress);

    }
}
