/*
 * WebClient that gives every HTTP request it creates a fixed timeout in milliseconds and a
 * form-urlencoded UTF-8 content type.
 */
using System;
using System.Net;

namespace CymeTor
{
    internal class LmWebClient : WebClient
    {
        //单位ms
        private readonly int _timeout;

        public LmWebClient(int timeout)
        {
            _timeout = timeout;
        }

        /// <summary>
        /// 设置请求超时时间
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address) as HttpWebRequest;

            // Non-HTTP requests, such as for file URIs, fail the cast and are returned as null.
            if (request == null) return null;

            request.Timeout = _timeout;

            request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";

            return request;
        }
    }
}
