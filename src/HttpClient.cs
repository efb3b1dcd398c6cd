/*
 * Signs a request's parameters with an RSA private key that the server issues per uid, posts them
 * as a form, and turns the server's JSON reply into an SDK result. DoPost strips any <reqtime>
 * part from the uid and gets the key through GetPrivateKey. GetPrivateKey caches keys in a static
 * dictionary that all instances share, guarded by a lock. DoPost then builds and signs the form
 * and sends it through Post. A missing key, a signing error or a WebException gives a result built
 * by Error, with the SDK error code and a sub_code naming the failed step. A server reply with
 * IsResultTrue false gives the server error code, carrying the server's own ErrorCode and
 * ResultMsg.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CymeTor.Models;
using CymeTor.Protocol.CallerCallSdk;
using Newtonsoft.Json.Linq;

namespace CymeTor
{
    /// <summary>
    /// 对请求参数签名并发往服务端
    /// </summary>
    internal class HttpClient
    {
        /// <summary>
        /// 已获取的私钥，键为服务端地址加uid
        /// </summary>
        private static readonly Dictionary<string, string> PrivateKeys = new Dictionary<string, string>();

        /// <summary>
        /// 服务端地址，取自环境变量SDK_SERVER_URL，以/结尾
        /// </summary>
        private static string ServerUrl
        {
            // The variable is read on every access, so changing SDK_SERVER_URL at run time
            // redirects the next Post and changes the cache key in GetPrivateKey. An unset or
            // empty value falls back to the local default. The value is joined directly to the api
            // path, so it needs its trailing slash.
            get
            {
                string url = Environment.GetEnvironmentVariable("SDK_SERVER_URL");
                return string.IsNullOrEmpty(url) ? "http://localhost:5080/" : url;
            }
        }

        /// <summary>
        /// 签名并发送请求
        /// </summary>
        /// <param name="api">服务端接口路径</param>
        /// <param name="sParams">请求参数</param>
        /// <param name="timeout">超时时间 ms</param>
        /// <returns>调用结果，成功时带有服务端返回的data</returns>
        public BaseResProtocol DoPost(string api, SortedDictionary<string, string> sParams, int timeout)
        {
            try
            {
                //uid可能带有<reqtime>请求时间
                string uid = sParams["uid"] ?? "";
                // The key is issued for the bare uid, so everything from <reqtime> on is cut off
                // before the lookup, e.g. "T001<reqtime>X" becomes "T001". The full uid still goes
                // into the signed form unchanged.
                int reqtimeIndex = uid.IndexOf("<reqtime>", StringComparison.Ordinal);
                if (reqtimeIndex >= 0)
                {
                    uid = uid.Substring(0, reqtimeIndex);
                }

                // A null or empty key means the server gave no key for this uid. This is reported
                // as UidCrtError before anything is signed.
                string privateKey = GetPrivateKey(uid, timeout);
                if (string.IsNullOrEmpty(privateKey))
                {
                    return Error("UidCrtError", StatusCode.UidCrtError);
                }

                //签名原文：非空参数按顺序以key=value用&连接
                NameValueCollection form = new NameValueCollection();
                // The form and the signed text are filled in the same loop, so the signature
                // covers exactly the fields that are sent. The SortedDictionary enumerates keys in
                // its comparer's order, which the server must reproduce to verify.
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<string, string> pair in sParams)
                {
                    // Empty values are neither sent nor signed, e.g. {a=1, b="", c=3} sends a and
                    // c and signs "a=1&c=3".
                    if (string.IsNullOrEmpty(pair.Value)) continue;
                    form.Add(pair.Key, pair.Value);
                    pairs.Add(pair.Key + "=" + pair.Value);
                }

                try
                {
                    using (RSA rsa = RSA.Create())
                    {
                        // Text with no PEM block raises ArgumentException, and bad key contents
                        // raise CryptographicException. Both are turned into SdkSignError below.
                        rsa.ImportFromPem(privateKey);
                        // RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 text. The sign field is added
                        // only after the text is built, so sign itself is never part of what is
                        // signed.
                        byte[] sign = rsa.SignData(Encoding.UTF8.GetBytes(string.Join("&", pairs)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        form.Add("sign", Convert.ToBase64String(sign));
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is CryptographicException)
                {
                    return Error("SdkSignError", StatusCode.SdkSignError);
                }

                JObject ret = Post(api, form, timeout);
                // The reply is read twice: typed, for the status fields, and raw, for Data. This
                // lets data keep whatever JSON shape the endpoint returns.
                var serverRes = ret.ToObject<Protocol.SdkCallServer.BaseResProtocol>();
                if (!serverRes.IsResultTrue)
                {
                    return new BaseResProtocol()
                    {
                        code = StatusCode.ServerErrorCode,
                        msg = StatusCode.ServerErrorMsg,
                        sub_code = serverRes.ErrorCode,
                        sub_msg = serverRes.ResultMsg
                    };
                }

                // On success, msg carries the server's ResultMsg, and sub_code and sub_msg are
                // empty strings rather than null.
                return new DataResProtocol()
                {
                    code = StatusCode.SuccessCode,
                    msg = serverRes.ResultMsg,
                    sub_code = string.Empty,
                    sub_msg = string.Empty,
                    data = ret["Data"]
                };
            }
            catch (WebException)
            {
                return Error("SdkWebexception", StatusCode.SdkWebexception);
            }
        }

        /// <summary>
        /// 获取服务端为uid颁发的私钥，获取后保存
        /// </summary>
        private static string GetPrivateKey(string uid, int timeout)
        {
            // Keys are cached per server address and uid, so pointing SDK_SERVER_URL elsewhere
            // fetches a fresh key instead of reusing one from another server.
            string cacheKey = ServerUrl + "|" + uid;
            // The lock is not held during the network call. Two threads that miss the cache
            // together may both fetch a key, and the later write wins.
            lock (PrivateKeys)
            {
                if (PrivateKeys.TryGetValue(cacheKey, out string saved)) return saved;
            }

            var crtRes = Post(Consts.Apis.SdkGetCrt, new NameValueCollection { { "uid", uid } }, timeout)
                .ToObject<Protocol.SdkCallServer.CrtResProtocol>();
            // A failed result or a missing Data gives null, which is not cached, so the next call
            // asks the server again.
            string privateKey = crtRes.IsResultTrue ? crtRes.Data?.PrivateKey : null;
            if (!string.IsNullOrEmpty(privateKey))
            {
                lock (PrivateKeys)
                {
                    PrivateKeys[cacheKey] = privateKey;
                }
            }
            return privateKey;
        }

        /// <summary>
        /// 以表单方式POST到服务端，返回服务端的json
        /// </summary>
        private static JObject Post(string api, NameValueCollection form, int timeout)
        {
            using (LmWebClient client = new LmWebClient(timeout))
            {
                byte[] response = client.UploadValues(ServerUrl + api, "POST", form);
                // The body is decoded as UTF-8 and must parse as JSON, or JObject.Parse throws.
                // That exception is not caught in DoPost.
                return JObject.Parse(Encoding.UTF8.GetString(response));
            }
        }

        /// <summary>
        /// Shared by the locally detected failures: the generic SDK code and msg mark the error as
        /// raised on the SDK side, and sub_code names the step.
        /// </summary>
        private static BaseResProtocol Error(string subCode, string subMsg)
        {
            return new BaseResProtocol()
            {
                code = StatusCode.SdkErrorCode,
                msg = StatusCode.SdkErrorMsg,
                sub_code = subCode,
                sub_msg = subMsg
            };
        }
    }
}
