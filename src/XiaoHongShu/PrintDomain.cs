/*
 * Defines the request XiaoHongShuPrintCloud.Print serializes with properties sorted by name.
 * PrintDomain holds a command, a request ID, a version and a TaskDomain, whose documents each
 * carry a list of content strings.
 */
using System.Collections.Generic;

namespace EWaybillPrintEx.XiaoHongShu
{
    public class PrintDomain
    {
        public string cmd { get; set; }
        public string requestID { get; set; }
        /// <summary>
        /// 1.0.0
        /// </summary>
        public string version { get; set; }
        public TaskDomain task { get; set; }
    }

    public class TaskDomain
    {
        /// <summary>
        /// 本地任务ID 
        /// </summary>
        public string taskID { get; set; }

        public int firstDocumentNumber { get; set; }
        /// <summary>
        ///打印份数(混合打印:打印份数=打印面单数*文档数) 
        /// </summary>
        public int totalDocumentCount { get; set; }
        /// <summary>
        /// 是否预览
        /// </summary>
        public bool preview { get; set; }
        /// <summary>
        /// 期望预览的格式 svg,bmp,pdf,png
        /// </summary>
        public string previewType { get; set; }

        /// <summary>
        /// 打印机名称
        /// </summary>
        public string printer { get; set; }

        /// <summary>
        /// 内容数据
        /// </summary>
        public List<DocumentDomain> documents { get; set; }
    }

    public class DocumentDomain
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string documentID { get; set; }

        /// <summary>
        /// Entries can be placeholder keys; Print replaces each quoted key with raw text from
        /// dicParam, so an entry may end up as a JSON object rather than a string.
        /// </summary>
        public List<string> contents { get; set; }
    }
}
