/*
 * Static SDK entry point whose public methods return JSON strings. Init parses a url-style string
 * and stores uid and network timeout in static fields shared by all callers in the process;
 * Destroy resets them. Invoke parses bizContent the same way, takes uid and timeout from the
 * extend JSON or from Init, and dispatches on the method name. Each Invoke_ handler checks any
 * required keys, fills a sorted dictionary that also holds uid and signType, posts it with DoPost
 * and serializes the reply. Errors found by the SDK come back as BaseResProtocol with code 300.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using CymeTor.Func;
using CymeTor.Models;
using CymeTor.Protocol.CallerCallSdk;
using Newtonsoft.Json;
using static CymeTor.Models.Consts;

namespace CymeTor
{
    public class SdkCSharp
    {
        /// <summary>
        /// Uid used for requests when extend gives none; null or empty means not initialized, and
        /// while it is set Init rejects another call.
        /// </summary>
        private static string _uid;

        /// <summary>
        /// Network timeout in milliseconds; 20000 is the default restored by Destroy and by every
        /// Init failure except the repeat-init rejection.
        /// </summary>
        private static int _timeout = 20000;

        /// <summary>
        /// 初始化Lmsdk.
        /// </summary>
        /// <param name="params">UrlParam格式的参数，uid必传，uid是服务端颁发给收银机上长连接的编号</param>
        /// <param name="extend">业务拓展参数，暂时无用，可置空</param>
        /// <returns>一个描述结果的json字符串</returns>
        /// <example>
        /// Init("uid={唯一值}&network_timeout={单位ms}","1.0");
        /// </example>
        public static string Init(string @params, string extend)
        {
            try
            {
                // A repeat Init is rejected without touching the stored uid or timeout; Destroy
                // must run first to change them.
                if (!string.IsNullOrEmpty(_uid))
                {
                    return JsonConvert.SerializeObject(new BaseResProtocol()
                    {
                        code = StatusCode.SdkErrorCode,
                        msg = StatusCode.SdkErrorMsg,
                        sub_code = "SdkInitNotrepeatinit",
                        sub_msg = StatusCode.SdkInitNotrepeatinit
                    });
                }


                //解析参数
                NameValueCollection nvc = Commfunc.ParseUrl(@params);
                //返回url的随机32位随机数uid
                string uid = nvc["uid"];
                // Convert.ToInt32 turns a missing key (null) into 0, which the next check rejects;
                // a non-numeric value, or duplicate keys joined as "5000,6000", throws
                // FormatException and ends in the general catch.
                var newTimeout = Convert.ToInt32(nvc["network_timeout"]);

                //检查
                if (newTimeout  == 0)
                {
                    // Returns to the uninitialized defaults so a corrected Init can be retried.
                    _uid = null;
                    _timeout = 20000;//重置为默认的配置

                    return JsonConvert.SerializeObject(new BaseResProtocol()
                    {
                        code = StatusCode.SdkErrorCode,
                        msg = StatusCode.SdkErrorMsg,
                        sub_code = "SdkInitNetworkTimeoutError",
                        sub_msg = StatusCode.SdkInitNetworkTimeoutError
                    });
                }


                //保存contact参数
                _uid = uid;
                // Example: "uid=abc&network_timeout=5000" stores "abc" and 5000. Without a uid key
                // _uid stays null yet success is reported, and Invoke then needs a Uid in extend
                // or answers SdkInitRequire.
                _timeout = newTimeout;


                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SuccessCode,
                    msg = StatusCode.SdkInitSuccess
                });
            }

            catch (System.Net.WebException)
            {
                // Each catch resets both fields so a failed Init leaves the SDK uninitialized.
                _uid = null;
                _timeout = 20000;//重置为默认的配置

                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkWebexception",
                    sub_msg = StatusCode.SdkWebexception
                });
            }
            catch (Exception ex)
            {
                _uid = null;
                _timeout = 20000;//重置为默认的配置


                // sub_msg carries the raw exception text, e.g. from a non-numeric network_timeout
                // or from parsing a null params string.
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkException",
                    sub_msg = ex.Message
                });
            }
        }

        /// <summary>
        /// 释放Lmsdk.
        /// </summary>
        /// <returns>一个描述结果的json字符串</returns>
        public static string Destroy()
        {
            // Resets unconditionally and reports success even when Init was never called.
            _uid = null;
            _timeout = 20000;//重置为默认的配置

            return JsonConvert.SerializeObject(new BaseResProtocol()
            {
                code = StatusCode.SuccessCode,
                msg = StatusCode.SdkDestroySuccess
            });
        }

        /// <summary>
        /// 对Lmsdk发起一次调用.
        /// </summary>
        /// <param name="method">方法名</param>
        ///     参数取值范围：
        ///     1. trade.create
        ///     2. trade.query
        ///     3. trade.close
        ///     4. trade.refund
        ///     5. member.query
        ///     6. member.modify
        ///     7. member.add
        ///     8. member.getVipByPayCode
        ///     9. trade.downloadBill
        ///     10. trade.billend
        ///     11. helper.getsdkversion
        /// <param name="bizContent">请求参数</param>
        /// <param name="extend">业务拓展参数，json格式，可指定Uid和Timeout，可置空</param>
        /// <returns>一个描述结果的json字符串</returns>
        public static string Invoke(string method, string bizContent, string extend)
        {
            // bizContent is parsed before any uid check, so a null bizContent ends in the
            // SdkException catch even without Init; an empty string just yields an empty
            // collection.
            try
            {
                //解析参数
                NameValueCollection nvc = Commfunc.ParseUrl(bizContent);


                //参数指定了执行方法需要的调用参数
                //假如不指定，则需要执行Init方法
                //但是二判断是同个不指定就无法成功执行，因此在这里
                //将两种不同方式的调用方式统一起来
                //指定了uid则使用uid调用发往服务端
                //未指定uid则使用init中配置的uid
                string uidForInvokeInner = null;
                // 0 stands for no per-call timeout and is replaced by _timeout further down.
                int timeoutForInvokeInner = 0;
                bool extendParsed = false;

                if (!string.IsNullOrEmpty(extend) )
                {
                    //序列化
                    try
                    {
                        // Example: extend {"Uid":"u1","Timeout":3000} makes this call use u1 and
                        // 3000 ms without Init. Invalid JSON is caught below and treated like an
                        // absent extend.
                        ExtendParam extendParam = JsonConvert.DeserializeObject<ExtendParam>(extend);
                        uidForInvokeInner = extendParam.Uid;
                        timeoutForInvokeInner = extendParam.Timeout;
                        // Only a non-empty Uid counts as parsed, but Timeout is kept either way,
                        // so {"Timeout":3000} uses the Init uid with a 3000 ms timeout.
                        extendParsed = !string.IsNullOrEmpty(uidForInvokeInner);
                    }
                    catch (Exception)
                    {
                        extendParsed = false;
                    }
                }

                // Falls back to the Init uid; an empty _uid here means Init never succeeded or
                // Destroy has run since.
                if (!extendParsed)
                {
                    //检查sdk是否init成功
                    //init成功则_uid应该会有值
                    //若未init成功则halt住，并返回错误
                    if (string.IsNullOrEmpty(_uid))
                    {
                        return JsonConvert.SerializeObject(new BaseResProtocol()
                        {
                            code = StatusCode.SdkErrorCode,
                            msg = StatusCode.SdkErrorMsg,
                            sub_code = "SdkInitRequire",
                            sub_msg = StatusCode.SdkInitRequire
                        });
                    }

                    uidForInvokeInner = _uid;
                }
                // Example: extend without Timeout after Init with network_timeout=5000 gives 5000.
                timeoutForInvokeInner = timeoutForInvokeInner == 0 ? _timeout : timeoutForInvokeInner;
                // Matching is exact and case-sensitive. The uid check above runs first, so even
                // helper.getsdkversion needs Init or an extend Uid before it reaches GetVersion.
                switch (method)
                {
                    case StringDefs.MethodTradeCreate:
                        return Invoke_trade_create(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodTradeQuery:
                        return Invoke_trade_query(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodTradeClose:
                        return Invoke_trade_close(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodTradeRefund:
                        return Invoke_trade_refund(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodTradeDownloadBill:
                        return Invoke_trade_downloadBill(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodTradeBillend:
                        return Invoke_trade_billend(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodMemberQuery:
                        return Invoke_member_query(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodMemberModify:
                        return Invoke_member_modify(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodMemberAdd:
                        return Invoke_member_add(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    // This name has no StringDefs constant, so it is matched by this literal
                    // string.
                    case "member.getVipByPayCode":
                        return Invoke_member_getVipByPayCode(nvc, uidForInvokeInner, timeoutForInvokeInner);
                    case StringDefs.MethodHelperGetsdkversion:
                        return GetVersion();
                    default:
                        return JsonConvert.SerializeObject(new BaseResProtocol()
                        {
                            code = StatusCode.SdkErrorCode,
                            msg = StatusCode.SdkErrorMsg,
                            sub_code = "SdkUnsupportMethodName",
                            sub_msg = StatusCode.SdkUnsupportMethodName
                        });
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler, including from DoPost or from serializing its
                // reply, is reported here as SdkException with its message.
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkException",
                    sub_msg = ex.Message
                });
            }
        }

        public static string GetVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            return JsonConvert.SerializeObject(new BaseResProtocol()
            {
                code = StatusCode.SuccessCode,
                msg = version.ToString(),
                sub_code = string.Empty,
                sub_msg = string.Empty
            });
        }

        #region 具体方法响应
        /// <summary>
        /// No key is required: absent keys go into the dictionary as null values. The uid is sent
        /// bare, with null turned into "", unlike most handlers, which add a &lt;reqtime&gt; stamp.
        /// The SortedDictionary orders keys by the default string comparer, so DoPost receives them
        /// in key order however they are listed.
        /// </summary>
        private static string Invoke_trade_create(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            // pay_type 7 is rewritten to 17 in the parsed collection before the dictionary reads
            // it.
            if (nvc["pay_type"] == "7") //微信刷卡
            {
                nvc["pay_type"] = "17";
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"goods_detail",nvc["goods_detail"]},
                {"pay_type",nvc["pay_type"]},
                {"total_amount",nvc["total_amount"]},
                {"discountable_amount",nvc["discountable_amount"]},
                {"auth_code",nvc["auth_code"]},
                {"coupon_code",nvc["coupon_code"]},
                {"out_trade_no",nvc["out_trade_no"]},
                {"vip_card_no",nvc["vip_card_no"]},
                {"notify_url",nvc["notify_url"]},
                {"pre_auth",nvc["pre_auth"]},
                {"make_invoice",nvc["make_invoice"]},
                {"usecoupon_type",nvc["usecoupon_type"]},

                {"uid",uidForInvokeInner ?? ""},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
           };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkPay, sParams, timeoutForInvokeInner);

            // The DoPost result is serialized as returned, so the reply's shape comes from
            // DoPost's return type rather than BaseResProtocol.
            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// Requires out_trade_no. uid is sent as the caller uid, then "&lt;reqtime&gt;", then 14
        /// digits of local time in yyyyMMddHHmmss form; a null uid leaves only the suffix.
        /// </summary>
        private static string Invoke_trade_query(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //声明此次调用需要的调用参数
            string out_trade_no = nvc["out_trade_no"];
            //检查必填参数
            if (string.IsNullOrEmpty(out_trade_no))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkTradeNoOutTradeNoRequire",
                    sub_msg = StatusCode.SdkTradeNoOutTradeNoRequire
                });
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"out_trade_no", out_trade_no},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkQueryPay, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// out_trade_no is checked before auth_pwd, so with both missing the out_trade_no error is
        /// reported; user_credit is optional and may be sent as null.
        /// </summary>
        private static string Invoke_trade_close(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //声明此次调用需要的调用参数
            string out_trade_no = nvc["out_trade_no"];

            //检查必填参数
            if (string.IsNullOrEmpty(out_trade_no))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkTradeNoOutTradeNoRequire",
                    sub_msg = StatusCode.SdkTradeNoOutTradeNoRequire
                });
            }

            string auth_pwd = nvc["auth_pwd"];
            //检查必填参数
            if (string.IsNullOrEmpty(auth_pwd))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkTradeNouiRequireAuthPwd",
                    sub_msg = StatusCode.SdkTradeNouiRequireAuthPwd
                });
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"out_trade_no", out_trade_no},
                {"user_credit", nvc["user_credit"]},
                {"auth_pwd", auth_pwd},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkClosePay, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// Requires out_trade_no, then refund_pwd; like trade.create it sends the uid without a
        /// &lt;reqtime&gt; stamp, and refund_amount goes through unchecked.
        /// </summary>
        private static string Invoke_trade_refund(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            string out_trade_no = nvc["out_trade_no"];

            //检查必填参数
            if (string.IsNullOrEmpty(out_trade_no))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkTradeNoOutTradeNoRequire",
                    sub_msg = StatusCode.SdkTradeNoOutTradeNoRequire
                });
            }

            string refund_pwd = nvc["refund_pwd"];
            //检查必填参数
            if (string.IsNullOrEmpty(refund_pwd))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkTradeNouiRequireRefundPwd",
                    sub_msg = StatusCode.SdkTradeNouiRequireRefundPwd
                });
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"out_trade_no", nvc["out_trade_no"]},
                {"refund_amount",nvc["refund_amount"]},
                {"refund_pwd", refund_pwd},

                //调用参数
                {"uid",uidForInvokeInner ?? ""},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkRefundPay, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// Forwards the time-range and paging keys unchecked; absent ones are sent as null.
        /// </summary>
        private static string Invoke_trade_downloadBill(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"startTime",nvc["startTime"]},
                {"endTime",nvc["endTime"]},
                {"orderType",nvc["orderType"]},
                {"orderChannel",nvc["orderChannel"]},
                {"page",nvc["page"]},
                {"pageSize",nvc["pageSize"]},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.DownloadBill, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// Sends only the stamped uid and signType; every key parsed from bizContent is ignored.
        /// </summary>
        private static string Invoke_trade_billend(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.Billend, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }

        /// <summary>
        /// Requires vip_card_no; amount is passed through unchecked, null when absent.
        /// </summary>
        private static string Invoke_member_modify(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //检查必填参数
            if (string.IsNullOrEmpty(nvc["vip_card_no"]))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkMemberRequireVipCardNo",
                    sub_msg = StatusCode.SdkMemberRequireVipCardNo
                });
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"amount",nvc["amount"]},
                {"vip_card_no", nvc["vip_card_no"]},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkChangeVipCredits, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// No key is required; every member field is forwarded as parsed, null when absent.
        /// </summary>
        private static string Invoke_member_add(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"tel",nvc["tel"]},
                {"credits",nvc["credits"]},
                {"nickName",nvc["nickName"]},
                {"sex",nvc["sex"]},
                {"name",nvc["name"]},
                {"birth",nvc["birth"]},
                
                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkAddVip, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// Posts payCode to a path written inline rather than taken from Consts.Apis.
        /// </summary>
        private static string Invoke_member_getVipByPayCode(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"payCode",nvc["payCode"]},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost("port/pay/getVipByPayCode", sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        /// <summary>
        /// A missing vip_card_no is reported as SdkMemberNouiRequireVipCardNo, a different sub_code
        /// from the one member.modify uses for the same check.
        /// </summary>
        private static string Invoke_member_query(NameValueCollection nvc, string uidForInvokeInner, int timeoutForInvokeInner)
        {
            //声明此次调用需要的调用参数
            string vip_card_no = nvc["vip_card_no"];

            //检查非收银机必填参数
            if (string.IsNullOrEmpty(vip_card_no))
            {
                return JsonConvert.SerializeObject(new BaseResProtocol()
                {
                    code = StatusCode.SdkErrorCode,
                    msg = StatusCode.SdkErrorMsg,
                    sub_code = "SdkMemberNouiRequireVipCardNo",
                    sub_msg = StatusCode.SdkMemberNouiRequireVipCardNo
                });
            }

            //构建请求参数
            SortedDictionary<string, string> sParams = new SortedDictionary<string, string>
            {
                {"vip_card_no", vip_card_no},

                //调用参数
                {"uid",$"{uidForInvokeInner}<reqtime>{DateTime.Now:yyyyMMddHHmmss}"},

                //以下的参数用户不关心，参考签名规范自动生成
                {"signType",StringDefs.SignType},
            };

            //发送请求
            var postRet = new HttpClient().DoPost(Consts.Apis.SdkQueryVipCredits, sParams, timeoutForInvokeInner);

            return JsonConvert.SerializeObject(postRet);
        }
        #endregion
    }
}
