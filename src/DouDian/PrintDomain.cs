/*
 * Defines the request tree that DouDianPrintCloud.Print serializes. PrintDomain holds a command, a
 * request ID, a version and one Task; the Task lists Documents, and each Document lists Content
 * entries with template, data, signature and config. Property names go into the JSON exactly as
 * written, sorted by name at serialization.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EWaybillPrintEx.DouDian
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
        /// Resolves to the Task class below, declared in this namespace, rather than
        /// System.Threading.Tasks.Task from the using directive.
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
        /// data and config are written as the JObjects hold them; the name-sorting resolver does
        /// not reorder their inner keys.
        /// </summary>
        public JObject data { get; set; }
        /// <summary>
        /// 店铺RDS数据
        /// </summary>
        public string userid { get; set; }
        /// <summary>
        /// 面单模板
        /// </summary>
        public string templateURL { get; set; }
        /// <summary>
        /// 链接后面的数字串
        /// </summary>
        public string @params { get; set; }
        /// <summary>
        /// 数据签名
        /// </summary>
        public string signature { get; set; }

        /// <summary>
        /// 加密后的data
        /// </summary>
        public string encryptedData { get; set; }

        /// <summary>
        /// 配置项,包含对应的耗材信息，目前的板型信息
        /// </summary>
        public JObject config { get; set; }  
    }
}
