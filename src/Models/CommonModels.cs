/*
 * Shared constants and data shapes for the SDK: server paths and method names used by
 * SdkCSharp.Invoke, the per-call extend options, status codes and messages for the JSON replies,
 * and request and item shapes.
 */
using System;
using System.Web;


namespace CymeTor.Models
{
    public class Consts
    {
        /// <summary>
        /// Relative server paths that SdkCSharp passes as the first argument of DoPost.
        /// </summary>
        public class Apis
        {
            public const string SdkGetCrt = "port/pay/sdkGetCrt";
            public const string SdkQueryVipCredits = "port/pay/sdkQueryVipCredits";
            public const string SdkChangeVipCredits = "port/pay/sdkChangeVipCredits";
            public const string SdkAddVip = "port/pay/addVip";
            public const string SdkPay = "port/pay/sdkPay";
            public const string SdkQueryPay = "port/pay/sdkQueryPay";
            public const string SdkClosePay = "port/pay/sdkCloseOrder";
            public const string SdkRefundPay = "port/pay/sdkRefund";
            public const string DownloadBill = "port/pay/downloadBill";
            public const string Billend = "port/pay/billend";
        }

        /// <summary>
        /// Values of Invoke's method argument, matched exactly by its switch; SignType is sent as
        /// signType with each request. helper.generateqrcode and helper.qrcode have no case in that
        /// switch, so passing them returns SdkUnsupportMethodName.
        /// </summary>
        public class StringDefs
        {
            public const string SignType = "RSA";

            public const string MethodTradeCreate = "trade.create";

            public const string MethodTradeQuery = "trade.query";
            public const string MethodTradeClose = "trade.close";
            public const string MethodTradeRefund = "trade.refund";
            public const string MethodTradeDownloadBill = "trade.downloadBill";
            public const string MethodTradeBillend = "trade.billend";


            public const string MethodMemberQuery = "member.query";
            public const string MethodMemberModify = "member.modify";
            public const string MethodMemberAdd = "member.add";

            public const string MethodHelperGenerateqrcode = "helper.generateqrcode";
            public const string MethodHelperQrcode = "helper.qrcode";
            public const string MethodHelperGetsdkversion = "helper.getsdkversion";

       
        }
    }

    /// <summary>
    /// Deserialized from Invoke's extend JSON. A non-empty Uid lets that call run without Init; a
    /// Timeout of 0, which is also the value when the key is absent, means the Init timeout is
    /// used.
    /// </summary>
    class ExtendParam
    {
        /// <summary>
        /// 非收银机使用该值
        /// 用于获取rsa签名的私钥
        /// 该值必须为，服务端颁发给收银机长连接里的uid
        /// </summary>
        public string Uid { get; set; }


        /// <summary>
        /// 超时时间 ms
        /// 这个值将设置通过ajax请求连接服务端的超时时间
        /// </summary>
        public int Timeout { get; set; }
    }



    //共同的Invoke参数格式
    class InitParams
    {
        /// <summary>
        /// 一个Url格式的请求city=2&cuid=1这类，以&进行键值对分割，以=进行连接
        /// 主要参数：cuid
        /// </summary>
        public string @params { get; set; }

        /// <summary>
        ///  此处暂时无用
        /// </summary>
        public string extend { get; set; }
    }

    //共同的Invoke参数格式
    class InvokeParams
    {
        /// <summary>
        /// 请求传入参数method的值
        /// </summary>
        public string method { get; set; }

        /// <summary>
        /// 请求参数，接收系统json格式的{accessToken:'',messageId:'',city:''...}
        /// 同样类型于param，是一个Url格式的请求city=2&cuid=1这类，以&进行键值对分割，以=进行连接
        /// 包含的需要传递的参数列表在param要求的参数基础上多了bizParam1....bizParamN
        /// </summary>
        public string biz_content { get; set; }
        /// <summary>
        /// 业务拓展参数，暂时无用，可置空
        /// </summary>
        public string extend { get; set; }
    }



    public class PemDecodeException : Exception
    {
        public PemDecodeException(string message)
            : base(message)
        {
        }
    }
    /// <summary>
    /// Values and texts for the caller-facing reply. SdkCSharp sets sub_code to the constant's own
    /// name as a string and sub_msg to its text, e.g. sub_code "SdkInitRequire" with sub_msg
    /// StatusCode.SdkInitRequire.
    /// </summary>
    public class StatusCode
    {
        /// <summary>
        /// SdkCSharp sets 200 on success and 300 with msg SdkErrorMsg on every error it detects
        /// itself.
        /// </summary>
        public const int SuccessCode = 200;
        public const int SdkErrorCode = 300;
        public const int ServerErrorCode = 400;

        public const string SdkErrorMsg = "Sdk端错误";
        public const string ServerErrorMsg = "服务端错误";

        public const string SdkUnsupportMethodName = "对Invoke函数的调用失败,原因是method的取值不正确.";
        public const string SdkSignError = "签名错误";
        public const string UidCrtError = "获取用户证书失败";
        public const string SdkInitRequire = "对Init函数的调用是必须的,请调用Init函数来初始化";
        public const string SdkInitNotrepeatinit = "SDK已经初始化,无需再次初始化";
     
        public const string SdkInitNetworkTimeoutError = "网络请求超时时间无效";
        public const string SdkInitSuccess = "SDK初始化成功";
        public const string SdkDestroySuccess = "SDK销毁成功";
        public const string SdkMemberNouiRequireVipCardNo = "不使用UI界面则必须传入vip_card_no";
        public const string SdkMemberRequireVipCardNo = "vip_card_no是必须的参数";
        public const string SdkTradeNouiRequireAuthPwd = "不使用UI界面则必须传入撤销密码";
        public const string SdkTradeNouiRequireRefundPwd = "不使用UI界面则必须传入退款密码";

        public const string SdkTradeNoOutTradeNoRequire = "out_trade_no是必须的参数";

        public const string SdkWebexception = "操作失败,网络请求失败.";
        public const string SdkException = "出现未知的错误";

    }

    /// <summary>
    /// Line-item shape whose lowercase names match JSON keys; Invoke_trade_create forwards
    /// goods_detail as the raw string from bizContent, not as this type.
    /// </summary>
    public class goods_detail
    {
        public String goods_id { get; set; }
        public String goods_name { get; set; }
        public int quantity { get; set; }
        public decimal price { get; set; }
        public String body { get; set; }
        public String show_url { get; set; }
        public String tax_code { get; set; }
    }
}
