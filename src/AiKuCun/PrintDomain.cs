/*
 * Data classes that describe one print request. A PrintDomain holds identifiers, a printer name,
 * template locations and raw data strings. It also holds a list of custom template entries, each
 * with goods data, and a list of sender entries, each with an address and a contact. Property
 * names match the JSON keys exactly, because Json.NET uses them unchanged by default.
 */
using System;
using System.Collections.Generic;

namespace EWaybillPrintEx.AiKuCun
{
    public class PrintDomain
    {
        public String esubrc { get; set; }
        public String logisticsNo { get; set; }
        public String requestId { get; set; }
        public String taskId { get; set; }
        public String printName { get; set; }
        public String mxEctData { get; set; }
        public String templateUrl { get; set; }
        /// <summary>
        /// Both lists stay null until they are assigned, so with default settings they serialize as
        /// null rather than as empty arrays.
        /// </summary>
        public List<Customdata> customData { get; set; }
        public List<Senderinfo> senderInfo { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword params serve as a property name; the name seen by
        /// reflection and serialization is "params".
        /// </summary>
        public String @params { get; set; }

    }

    public class Customdata
    {
        public String customTemplateUrl { get; set; }
        public Goodsdata data { get; set; }
    }

    public class Goodsdata
    {
        public String orderId { get; set; }
        public String productInfo { get; set; }
        public String remark { get; set; }
        public String data1 { get; set; }
        public String data2 { get; set; }
        public String data3 { get; set; }
        public String data4 { get; set; }
        public String data5 { get; set; }
        public String data6 { get; set; }
    }

    public class Senderinfo
    {
        public Address address { get; set; }
        public Contact contact { get; set; }
    }

    public class Address
    {
        public String senderProvince { get; set; }
        public String senderCity { get; set; }
        public String senderDistrict { get; set; }
        public String senderStreet { get; set; }
        public String senderAddress { get; set; }
    }

    public class Contact
    {
        public String senderName { get; set; }
        /// <summary>
        /// The lowercase "m" is kept exactly, because the serialized key is taken from the property
        /// name as written.
        /// </summary>
        public String sendermobile { get; set; }
    }
}
