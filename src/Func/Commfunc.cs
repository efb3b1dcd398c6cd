/*
 * Finds the SDK's shared folders under the machine-wide common documents folder, creating them
 * when absent, and parses url-style key=value strings into a NameValueCollection. SdkCSharp uses
 * ParseUrl for both Init's params and Invoke's bizContent, so its matching rules decide which keys
 * the handlers see.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace CymeTor.Func
{
    class Commfunc
    {
        /// <summary>
        /// 根文件夹
        /// </summary>
        static string SolnetorRootPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            }
        }
        /// <summary>
        /// 服务器公钥文件夹
        /// </summary>
        internal static string SolnetorCrtDirectory
        {
            get
            {
                //获取Lamic文件夹
                string solnetorDirectory = Path.Combine(SolnetorRootPath, "Solnetor");
                // Each read of either property checks for and creates Solnetor and its subfolder,
                // so the returned path exists when it is handed back.
                if (!Directory.Exists(solnetorDirectory))
                {
                    Directory.CreateDirectory(solnetorDirectory);
                }

                string crtDirectory = Path.Combine(solnetorDirectory, "Crt");
                if (!Directory.Exists(crtDirectory))
                {
                    Directory.CreateDirectory(crtDirectory);
                }

                return crtDirectory;
            }
        }
        /// <summary>
        /// 日志文件夹
        /// </summary>
        internal static string SolnetorLogDirectory
        {
            get
            {
                //获取Lamic文件夹
                string solnetorDirectory = Path.Combine(SolnetorRootPath, "Solnetor");
                if (!Directory.Exists(solnetorDirectory))
                {
                    Directory.CreateDirectory(solnetorDirectory);
                }

                string logDirectory = Path.Combine(solnetorDirectory, "SdkLogs");
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                return logDirectory;
            }
        }

        /// <summary>
        /// 解析url请求转换为nameValue对
        /// </summary>
        /// <param name="params">请求字符串</param>
        /// <returns>解析后的参数字典</returns>
        internal static NameValueCollection ParseUrl(string @params)
        {
            NameValueCollection nvc = new NameValueCollection();
            // The leading & is optional and a value needs at least one non-& character, so
            // "a=&b=2" yields only b=2, "x-y=1" yields key y, and "a=b=c" yields key a with value
            // "b=c". Values are URL-decoded, so "+" becomes a space.
            Regex re = new Regex(@"(^|&)?(\w+)=([^&]+)(&|$)?", RegexOptions.Compiled);
            // A null input throws ArgumentNullException, which SdkCSharp's catch blocks report as
            // SdkException.
            MatchCollection mc = re.Matches(@params);
            foreach (Match m in mc)
            {
                string key = m.Result("$2");
                string value = HttpUtility.UrlDecode(m.Result("$3"));
                // Add keeps duplicate keys and the indexer joins them with commas, so
                // "uid=1&uid=2" reads back as "1,2".
                nvc.Add(key, value);
            }
            return nvc;
        }
    }
}
