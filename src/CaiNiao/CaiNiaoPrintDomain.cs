/*
 * Request model that CaiNiaoPrintCloud.Print serializes with default settings, so properties
 * appear in declaration order. Any string value, such as an entry in contents, can hold a
 * placeholder that Print then swaps for raw JSON.
 */
using System.Collections.Generic;

namespace EWaybillPrintEx.CaiNiao
{
    /// <summary>
    /// 菜鸟打印工具域
    /// </summary>
    public class PrintDomain
    {
        public string cmd { get; set; }
        public string requestID { get; set; }
        public string version { get; set; }
        public TaskDomain task { get; set; }
    }

    public class TaskDomain
    {
        public string taskID { get; set; }
        public bool preview { get; set; }
        public string previewType { get; set; }
        public string printer { get; set; }
        public string notifyMode { get; set; }
        public List<DocumentDomain> documents { get; set; }
    }

    public class DocumentDomain
    {
        public string documentID { get; set; }
        public List<string> contents { get; set; }
    }

}
