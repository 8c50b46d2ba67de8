/*
 * Drives a print component in two ways. Open_ForJs loads a local HTML page into a hidden
 * WebBrowser once, Print(string, int) calls that page's funTmsPrint script, and WaitPrintResult
 * pumps messages while a background thread waits. The page reports a failure by calling
 * showMessage, and success is assumed after a fixed delay. The other path is a WebSocket client:
 * Open creates one shared static socket, and Print(PrintDomain, ...) serializes the job with
 * properties sorted by name, splices in raw values and sends it. Replies come back through
 * onMessage, and both paths report through the single static printSuccessCallback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace EWaybillPrintEx.DeWu
{
    /// <summary>
    /// COM visibility lets the hosted page reach this object's public methods, such as showMessage,
    /// through ObjectForScripting.
    /// </summary>
    [ComVisible(true)]
    public class DeWuBrandDeliveryPrintCloud
    {
        #region 变量
        private static WebSocket _webSocket;
        /// <summary>
        /// Static, so the page is loaded once per process and stays bound to the instance that
        /// loaded it.
        /// </summary>
        private static WebBrowser webBrowser;
        private static PrintSuccessCallback _printSuccessCallback;

        /// <summary>
        /// 回打接口
        /// </summary>
        public PrintSuccessCallback printSuccessCallback
        {
            get => _printSuccessCallback;
            set => _printSuccessCallback = value;
        }

        /// <summary>
        /// 组件是否已经打开
        /// </summary>
        public bool isOpen = false;

        /// <summary>
        /// Used only if the ini key DeWuUrl is empty.
        /// </summary>
        private string exUrl = "ws://127.0.0.1:23825";

        #endregion

        #region webSocket收到消息
        public string Print(string printData)
        {
            // Print type 1 is passed to the page script unchanged; what it selects is decided by
            // the script.
            Print(printData,1);
            return "";
        }
        public string Print(string printData,int nPrintType)
        {
            // Loads the page on first use only and reports a load failure through the callback.
            Open_ForJs();            
            // Cleared before each job so that a failure flagged for an earlier job does not
            // suppress this job's success report.
            printFailed = false;
            // The job and print type become the script's two arguments. Nothing is returned, so
            // results arrive only through showMessage or the timer in InvokeScript.
            webBrowser.Document.InvokeScript("funTmsPrint", new object[] { printData, nPrintType });
            return "";
        }
        /// <summary>
        /// 等待打印结果
        /// </summary>
        public void WaitPrintResult()
        {
               // InvokeScript runs on its own thread so that its 8 s sleep does not block the
               // message pump below.
               Thread thread = new Thread(InvokeScript);
                thread.Start();
                // Clears a signal left over from an earlier job, such as the one InvokeScript
                // still sets after showMessage has already ended that wait.
                resetEventInvokeScript.Reset();
                // Pumps Windows messages every 100 ms so the WebBrowser keeps running script, and
                // can call showMessage, while this thread waits. The wait ends at the first Set,
                // from showMessage or after the 8 s delay.
                while (!resetEventInvokeScript.WaitOne(100))
                {
                    Application.DoEvents();
                }            
        }

        /// <summary>
        /// 延时后返回打印成功
        /// </summary>
        private void InvokeScript()
        {
            // No signal comes from the page on success, so success is assumed after 8 s unless
            // showMessage reported a failure.
            Thread.Sleep(8000);
            // Signals before the success callback runs, so WaitPrintResult can return while the
            // callback is still running on this background thread.
            resetEventInvokeScript.Set();
            // Skipped when showMessage has already reported a failure for this job. Otherwise the
            // callback runs on this background thread, not on the UI thread.
            if (!printFailed)
            {
                printSuccessCallback(true, "", null);
            }
        }
        //加载供脚本调用的打印网页
        public void Open_ForJs()
        {
            if (webBrowser==null)
            {
                webBrowser = new WebBrowser();
                // The page's script calls back into this instance, which is why the class is
                // marked COM-visible.
                webBrowser.ObjectForScripting = this;
                webBrowser.ScriptErrorsSuppressed = true;
                // The page path is built from the application's base directory.
                webBrowser.Url = new Uri(AppDomain.CurrentDomain.BaseDirectory + "Others/DeWuBrandDeliveryPrint.html");
                if (!CheckComplete(webBrowser))
                {
                    printSuccessCallback(false, "得物品牌直发打印组件加载失败!", null);
                }
            }            
        }
        /// <summary>
        /// AutoResetEvent: a WaitOne that succeeds also clears the signal.
        /// </summary>
        private AutoResetEvent resetEventInvokeScript = new AutoResetEvent(false);
        // Static, as the page calls showMessage on the instance that first loaded it.
        private static bool printFailed;
        /// <summary>
        /// Called by the page script with the failure text. It marks the job failed, ends the wait
        /// in WaitPrintResult early, and reports the message.
        /// </summary>
        public void showMessage(string msg)
        {            
            printFailed = true;
            resetEventInvokeScript.Set();                    
            printSuccessCallback(false, msg, null);            
        }
        /// <summary>
        /// Pumps messages and polls every 20 ms until the page reports Complete. The 201 polls set
        /// a limit of about 4 s plus the time spent pumping.
        /// </summary>
        public static bool CheckComplete(WebBrowser browser)
        {
            Application.DoEvents();
            int retries = 200;
            while (browser.ReadyState != WebBrowserReadyState.Complete && retries > -1)
            {
                Application.DoEvents();
                retries -= 1;
                Thread.Sleep(20);
            }
            // retries stops at -1 after 201 failed checks; the final ReadyState test accepts a page
            // that finished loading on the last step.
            if (retries <= -1 && browser.ReadyState != WebBrowserReadyState.Complete)
                return false;
            else
                return true;
        }
        public void onMessage(object sender, MessageReceivedEventArgs e)
        {
            string result = "";
            try
            {
                result = e.Message;
                JObject JsonObject = JsonConvert.DeserializeObject(result) as JObject;
                // Replies without cmd "print" and a status are ignored. A reply that is JSON but
                // not an object makes this lookup throw, and the catch reports it.
                if (JsonObject["cmd"] != null && JsonObject["cmd"].ToString() == "print")
                {
                    if (JsonObject["status"] != null)
                    {
                        if (JsonObject["status"].ToString() == "success")
                        {
                            List<string> previewAddress = new List<string>();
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
                printSuccessCallback(false, result + ";" + ex.ToString(), null);
            }
        }                
        /// <summary>
        /// 连接组件
        /// </summary>
        public string Print(PrintDomain printDomain,Dictionary<string,string> dicParam)
        {
            // Opens when this instance has not opened yet, or when the shared socket is closed or
            // was never opened.
            if (!isOpen || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.None)
            {
                Open();
            }
            // Sorting by property name replaces declaration order, for nested objects too. For
            // example, PrintDomain is written as cmd, requestID, task, version instead of cmd,
            // requestID, version, task.
            string postData = JsonConvert.SerializeObject(printDomain, Formatting.None, new JsonSerializerSettings()
            {
                ContractResolver = new PropertySortResolver()
            });

            foreach (var kv in dicParam)
            {
                // The quoted key text is replaced by the raw value. For example, key K with value
                // [1,2] turns "K" into [1,2].
                postData = postData.Replace("\"" + kv.Key + "\"", kv.Value);
            }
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
                isOpen = false;
                return "发送数据失败!请检查得物打印组件是否正常";
            }
            return "";
        }

        /// <summary>
        /// 关闭组件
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
        /// 打开组件
        /// </summary>
        public void Open()
        {
            if (_webSocket == null)
            {
                //从ini中读取接口的地址
                string url = Tool.ReadIni("CaiNiaoPrintEx", "CaiNiaoPrintEx", "DeWuUrl");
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
            // An existing socket is reused and reconnected only when it is neither connecting nor
            // open.
            if (_webSocket.State != WebSocketState.Connecting && _webSocket.State != WebSocketState.Open)
            {
                _webSocket.Open();
            }
            // Set before the connection is confirmed; a failed connect comes back through
            // WebSocket_Error.
            isOpen = true;
        }

        /// <summary>
        /// Subscribed to the process-wide event, so unobserved task exceptions from anywhere in the
        /// process reach the print callback.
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
                    printSuccessCallback(false, "无法连接到打印组件，请确定是否启动了得物打印组件", null);
                    return;
                }
            }
            printSuccessCallback(false, "打印发生异常：" + e.Exception.ToString(), null);
        }
        #endregion

        #region

        /// <summary>
        /// Json.NET contract resolver that returns each type's properties ordered by name with the
        /// default string comparer, so output order no longer follows declaration order.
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
