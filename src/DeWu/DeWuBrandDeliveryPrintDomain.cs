/*
 * Request model for DeWuBrandDeliveryPrintCloud.Print, which serializes it with properties sorted
 * by name. printData, data and goodsDetail are typed object, so any structure Json.NET can
 * serialize passes through as it is, while customContent travels as a plain string.
 */
using System.Collections.Generic;

namespace EWaybillPrintEx.DeWu
{
    /// <summary>
    /// 打印工具域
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
        public string isvName { get; set; }
        /// <summary>
        /// These are ints, so they serialize as JSON numbers, 0 when unset.
        /// </summary>
        public int firstDocumentNumber { get; set; }
        public int totalDocumentCount { get; set; }
        public bool preview { get; set; }
        public string previewType { get; set; }
        public string printer { get; set; }
        public List<DocumentDomain> documents { get; set; }
    }

    public class DocumentDomain
    {
        public object printData { get; set; }
        public string customContent { get; set; }
    }

    public class CustomContent
    {
        public object data { get; set; }
    }

    public class ContentData
    {
        public List<ContentDetail> detail { get; set; }
    }
    

    public class ContentDetail
    {
        public object goodsDetail { get; set; }
    }
}
