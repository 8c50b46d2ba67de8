/*
 * Defines the request tree that PinDuoDuoPrintCloud.Print serializes with null properties left
 * out. PrintDomain holds a command, a request ID, a version and one Task; the Task lists
 * Documents, and each Document lists Content entries with template, data, signature and ver.
 * Properties are written in declared order under their names as spelled.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EWaybillPrintEx.PinDuoDuo
{
    public class PrintDomain
    {
        public string cmd { get; set; }
        public string requestID { get; set; }
        /// <summary>
        /// 1.0.0
        /// </summary>
        public string version { get; set; }
        /// <summary>
        /// The Task class below, from this namespace, not System.Threading.Tasks.Task.
        /// </summary>
        public Task task { get; set; }
    }


    public class Task
    {
        /// <summary>
        /// 本地任务ID 
        /// </summary>
        public string taskID { get; set; }
        /// <summary>
        /// 打印份数(混合打印:打印份数=打印面单数*文档数) 
        /// </summary>
        public int firstDocumentNumber { get; set; }

        public int totalDocumentCount { get; set; }
        /// <summary>
        /// 是否预览
        /// </summary>
        public bool preview { get; set; }
        /// <summary>
        /// 打印机名称
        /// </summary>
        public string printer { get; set; }

        public List<Document> documents { get; set; }
    }

    public class Document
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string documentID { get; set; }

        public List<Content> contents { get; set; }
    }


    public class Content
    {
        /// <summary>
        /// Written as the JObject holds it; a null data is left out of the JSON.
        /// </summary>
        public JObject data { get; set; }
        /// <summary>
        /// 店铺RDS数据
        /// </summary>
        public string userid { get; set; }
        /// <summary>
        /// 面单模板
        /// </summary>
        public string templateUrl { get; set; }
        /// <summary>
        /// 加密后的data ,security.enc为false时不需要带
        /// </summary>
        public string encryptedData { get; set; }
        /// <summary>
        /// 数据签名,security.enc为false时不需要 
        /// </summary>
        public string signature { get; set; }

        public string ver { get; set; }
    }
}
