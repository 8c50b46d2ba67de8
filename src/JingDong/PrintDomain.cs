/*
 * Defines the request JingDongPrintCloud.Print serializes in declared order: an orderType, a key,
 * and Parameters with template URLs, offsets and print data.
 */
using System;
using System.Collections.Generic;

namespace EWaybillPrintEx.JingDong
{
    public class PrintDomain
    {
        public string orderType { get; set; }

        public string key { get; set; }

        public Parameters parameters { get; set; }
    }

    public class Parameters
    {

        /// <summary>
        /// 使用自定义热敏机的是模板名称非必填
        /// </summary>
        public string printName { get; set; }

        public int offsetTop { get; set; }

        public int offsetLeft { get; set; }

        public string tempUrl { get; set; }

        /// <summary>
        /// Entries may be placeholder keys that Print swaps for raw text from dicParam.
        /// </summary>
        public List<String> printData { get; set; }

        /// <summary>
        /// 自定义热敏机模板非必填
        /// </summary>
        public string customTempUrl { get; set; }

        public List<String> customData { get; set; }
    }
}
