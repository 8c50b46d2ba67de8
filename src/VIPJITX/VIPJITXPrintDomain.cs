/*
 * Request model that VIPJITXPrintCloud.Print serializes with properties sorted by name. Each
 * Printdata item pairs a printId with its printData, both as JSON strings.
 */
using System.Threading.Tasks;

namespace EWaybillPrintEx.VIPJITX
{
    public class PrintDomain
    {
        public string cmd { get; set; }
        public string requestID { get; set; }
        /// <summary>
        /// Task here refers to the class below, because types of the enclosing namespace take
        /// precedence over the System.Threading.Tasks using directive.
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
