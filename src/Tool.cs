using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace EWaybillPrintEx
{
    public static class Tool
    {
        /// <summary>
        /// 写入ini文件
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// 读Ini文件
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="def"></param>
        /// <param name="retVal"></param>
        /// <param name="size"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        #region 读取配置文件方法
        /// <summary>
        /// 获取配置文件中的字符串
        /// </summary>
        /// <param name="iniName"></param>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private static string GetProfileString(string iniName, string section, string key, int size)
        {
            // The buffer capacity and the size passed to the API are the same, so a value longer
            // than size-1 characters comes back cut short.
            StringBuilder temp = new StringBuilder(size);

            // A missing file, section or key yields the empty default, and the file is always
            // looked up in the application base directory as "<iniName>.ini".
            GetPrivateProfileString(section, key, "", temp, size, string.Format("{0}\\{1}.ini", GetBaseDirectory(), iniName));

            return temp.ToString();
        }

        /// <summary>
        /// 读ini文件加载进来字符串
        /// </summary>
        /// <param name="iniName"></param>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string ReadIni(string iniName, string section, string key)
        {
            // Values are read with a 2000-character buffer, so longer entries are truncated.
            return GetProfileString(iniName, section, key, 2000);
        }

        /// <summary>
        /// 写入配置文件
        /// </summary>
        /// <param name="iniName"></param>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static long WriteIni(string iniName, string section, string key, string value)
        {
            // The file is resolved the same way as ReadIni, so reads and writes hit the same
            // "<iniName>.ini" beside the executable.
            return WritePrivateProfileString(section, key, value, string.Format("{0}\\{1}.ini", GetBaseDirectory(), iniName));
        }
        #endregion

        public static string GetBaseDirectory()
        {
            // BaseDirectory normally ends with a separator, so the joined paths contain a doubled
            // backslash, which Windows accepts.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 把Key和Value值拼接成可以字符串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ConcatKeyAndValue(params string[] data)
        {
            // Null or no arguments give an empty string rather than an exception.
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            StringBuilder postString = new StringBuilder();
            bool isKeyorValue;
            for (int index = 0; index < data.Length; index++)
            {
                // Even positions are keys and are preceded by "&", odd positions are values and
                // are preceded by "="; an odd count ends with a bare key.
                isKeyorValue = (index % 2 == 0);
                if (index > 0)
                {
                    postString.Append(isKeyorValue ? "&" : "=");
                }
                postString.Append(data[index]);
            }

            return postString.ToString();
        }


    }
}
