/*
 * Request model that VIPJITPrintCloud.Print serializes with properties sorted by name. Each item
 * in printDatas pairs a printId with its printData, both sent as JSON strings.
 */
using System.Threading.Tasks;

namespace EWaybillPrintEx.VIPJIT
{
    /// <summary>
    /// 唯品会MarketPlace打印域
    /// </summary>
    public class PrintDomain
    {
        public string cmd { get; set; }
        public string requestID { get; set; }
        /// <summary>
        /// Inside this namespace, Task refers to the class below and not to
        /// System.Threading.Tasks.Task, because types of the enclosing namespace take precedence
        /// over using directives.
        /// </summary>
        public Task task { get; set; }
    }

    public class Task
    {
        public string traceId { get; set; }
        public string actionType { get; set; }
        public string storeId { get; set; }
        public string channel { get; set; }
        public string printerName { get; set; }
        public string platformTemplateURL { get; set; }
        public Printparamdto printParamDTO { get; set; }
    }

    public class Printparamdto
    {
        public string templateUrl { get; set; }
        public Printdata[] printDatas { get; set; }
    }

    public class Printdata
    {
        public string printId { get; set; }
        public string printData { get; set; }
    }
}
