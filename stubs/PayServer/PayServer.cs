// 支付服务端的替身（stand-in），不是真正的支付服务端：只为让SDK在本机运行和测试。
// 一个商户，状态全在内存中，应答与规则见 ../shared/PROTOCOL.md。
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace CymeTor.Stubs
{
    /// <summary>
    /// 支付服务端替身
    /// </summary>
    public class PayServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _authPwd;
        private readonly string _refundPwd;

        /// <summary>
        /// 为每个uid颁发的私钥
        /// </summary>
        private readonly Dictionary<string, RSA> _keys = new Dictionary<string, RSA>();
        private readonly List<Trade> _trades = new List<Trade>();
        private readonly List<Member> _members = new List<Member>();

        /// <summary>
        /// 此下标之前的交易已结算
        /// </summary>
        private int _billendIndex;

        /// <param name="address">监听地址，如 http://localhost:5080/</param>
        /// <param name="authPwd">商户的撤销密码</param>
        /// <param name="refundPwd">商户的退款密码</param>
        public PayServer(string address, string authPwd, string refundPwd)
        {
            _listener.Prefixes.Add(address);
            _authPwd = authPwd;
            _refundPwd = refundPwd;
        }

        /// <summary>
        /// 参数：监听地址 撤销密码 退款密码
        /// </summary>
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://localhost:5080/";
            new PayServer(address, args.Length > 1 ? args[1] : "888888", args.Length > 2 ? args[2] : "666666").Start();
            Console.WriteLine("支付服务端替身已启动: " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>
        /// 逐个处理请求，总是以HTTP 200返回json
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; //已停止
                }

                Reply reply;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = Handle(context.Request.Url.AbsolutePath.TrimStart('/'), HttpUtility.ParseQueryString(body));
                }
                catch (Exception ex)
                {
                    reply = Fail("ServerError", ex.Message);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private Reply Handle(string api, NameValueCollection form)
        {
            string uid = form["uid"] ?? "";
            if (api == "port/pay/sdkGetCrt")
            {
                if (uid == "") return Fail("UidError", "uid是必须的参数");
                if (!_keys.ContainsKey(uid)) _keys[uid] = RSA.Create(2048);
                return Ok(new { PrivateKey = _keys[uid].ExportRSAPrivateKeyPem() });
            }

            //其他接口的uid可能带有<reqtime>请求时间
            int reqtimeIndex = uid.IndexOf("<reqtime>", StringComparison.Ordinal);
            if (reqtimeIndex >= 0)
            {
                uid = uid.Substring(0, reqtimeIndex);
            }

            if (!_keys.TryGetValue(uid, out RSA rsa) || !Verify(rsa, form))
            {
                return Fail("SignError", "签名验证失败");
            }

            switch (api)
            {
                case "port/pay/sdkPay":
                    return Pay(form);
                case "port/pay/sdkQueryPay":
                    return WithTrade(form, Ok);
                case "port/pay/sdkCloseOrder":
                    return WithTrade(form, trade => Close(trade, form));
                case "port/pay/sdkRefund":
                    return WithTrade(form, trade => Refund(trade, form));
                case "port/pay/downloadBill":
                    return DownloadBill(form);
                case "port/pay/billend":
                    return Billend();
                case "port/pay/addVip":
                    return AddVip(form);
                case "port/pay/sdkQueryVipCredits":
                    return WithMember(_members.Find(m => m.vip_card_no == form["vip_card_no"]), Ok);
                case "port/pay/sdkChangeVipCredits":
                    return WithMember(_members.Find(m => m.vip_card_no == form["vip_card_no"]), member => ChangeCredits(member, form));
                case "port/pay/getVipByPayCode":
                    return WithMember(_members.Find(m => m.pay_code == form["payCode"]), Ok);
                default:
                    return Fail("ApiNotFound", "接口不存在: " + api);
            }
        }

        /// <summary>
        /// 按SDK的规则重建签名原文：除sign外的非空参数，按SortedDictionary的顺序以key=value用&连接
        /// </summary>
        private static bool Verify(RSA rsa, NameValueCollection form)
        {
            var fields = new SortedDictionary<string, string>();
            foreach (string key in form.AllKeys)
            {
                if (key != null && key != "sign" && !string.IsNullOrEmpty(form[key])) fields[key] = form[key];
            }
            byte[] text = Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => f.Key + "=" + f.Value)));
            try
            {
                return rsa.VerifyData(text, Convert.FromBase64String(form["sign"] ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private Reply Pay(NameValueCollection form)
        {
            string outTradeNo = form["out_trade_no"];
            if (string.IsNullOrEmpty(outTradeNo)) return Fail("ParamError", "out_trade_no是必须的参数");
            if (_trades.Any(t => t.out_trade_no == outTradeNo)) return Fail("TradeExists", "商户订单号已存在");
            if (!TryAmount(form["total_amount"], out decimal totalAmount) || totalAmount <= 0) return Fail("ParamError", "total_amount必须大于0");

            var trade = new Trade
            {
                out_trade_no = outTradeNo,
                total_amount = totalAmount,
                pay_type = form["pay_type"],
                vip_card_no = form["vip_card_no"],
                status = "SUCCESS",
                refund_amount = 0,
                trade_time = DateTime.Now.ToString("yyyyMMddHHmmss")
            };
            _trades.Add(trade);
            return Ok(trade);
        }

        private Reply WithTrade(NameValueCollection form, Func<Trade, Reply> action)
        {
            Trade trade = _trades.Find(t => t.out_trade_no == form["out_trade_no"]);
            return trade == null ? Fail("TradeNotExist", "交易不存在") : action(trade);
        }

        private Reply Close(Trade trade, NameValueCollection form)
        {
            if (form["auth_pwd"] != _authPwd) return Fail("AuthPwdError", "撤销密码错误");
            if (trade.status != "SUCCESS" || trade.refund_amount > 0) return Fail("TradeStatusError", "只有未退款的成功交易可以撤销");
            trade.status = "CLOSED";
            return Ok(trade);
        }

        private Reply Refund(Trade trade, NameValueCollection form)
        {
            if (form["refund_pwd"] != _refundPwd) return Fail("RefundPwdError", "退款密码错误");
            if (trade.status == "CLOSED") return Fail("TradeStatusError", "交易已撤销，不能退款");
            if (!TryAmount(form["refund_amount"], out decimal refundAmount) || refundAmount <= 0
                || refundAmount > trade.total_amount - trade.refund_amount)
            {
                return Fail("RefundAmountError", "退款金额必须大于0且不超过可退金额");
            }
            trade.refund_amount += refundAmount;
            trade.status = "REFUND";
            return Ok(trade);
        }

        private Reply DownloadBill(NameValueCollection form)
        {
            string startTime = form["startTime"], endTime = form["endTime"];
            string orderType = form["orderType"], orderChannel = form["orderChannel"];
            List<Trade> list = _trades.Where(t =>
                (string.IsNullOrEmpty(startTime) || string.CompareOrdinal(t.trade_time, startTime) >= 0)
                && (string.IsNullOrEmpty(endTime) || string.CompareOrdinal(t.trade_time, endTime) <= 0)
                && (string.IsNullOrEmpty(orderType) || t.status == orderType)
                && (string.IsNullOrEmpty(orderChannel) || t.pay_type == orderChannel)).ToList();

            int page = int.TryParse(form["page"], out int p) && p > 0 ? p : 1;
            int pageSize = int.TryParse(form["pageSize"], out int s) && s > 0 ? s : 20;
            return Ok(new { total = list.Count, list = list.Skip((page - 1) * pageSize).Take(pageSize) });
        }

        private Reply Billend()
        {
            List<Trade> since = _trades.Skip(_billendIndex).Where(t => t.status != "CLOSED").ToList();
            _billendIndex = _trades.Count;
            return Ok(new { count = since.Count, total_amount = since.Sum(t => t.total_amount - t.refund_amount) });
        }

        private Reply AddVip(NameValueCollection form)
        {
            string tel = form["tel"];
            if (string.IsNullOrEmpty(tel)) return Fail("ParamError", "tel是必须的参数");
            if (_members.Any(m => m.tel == tel)) return Fail("TelExists", "手机号已被其他会员使用");
            decimal credits = 0;
            if (!string.IsNullOrEmpty(form["credits"]) && !TryAmount(form["credits"], out credits)) return Fail("ParamError", "credits无效");

            var member = new Member
            {
                vip_card_no = (800001 + _members.Count).ToString(),
                pay_code = "28" + RandomNumberGenerator.GetInt32(int.MaxValue).ToString("D10"),
                tel = tel,
                credits = credits,
                nickName = form["nickName"],
                sex = form["sex"],
                name = form["name"],
                birth = form["birth"]
            };
            _members.Add(member);
            return Ok(member);
        }

        private Reply WithMember(Member member, Func<Member, Reply> action)
        {
            return member == null ? Fail("VipNotExist", "会员不存在") : action(member);
        }

        private Reply ChangeCredits(Member member, NameValueCollection form)
        {
            if (!TryAmount(form["amount"], out decimal amount)) return Fail("ParamError", "amount无效");
            if (member.credits + amount < 0) return Fail("CreditsNotEnough", "积分不足");
            member.credits += amount;
            return Ok(member);
        }

        private static bool TryAmount(string value, out decimal amount)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        private static Reply Ok(object data)
        {
            return new Reply { IsResultTrue = true, ResultMsg = "成功", ErrorCode = "", Data = data };
        }

        private static Reply Fail(string errorCode, string resultMsg)
        {
            return new Reply { IsResultTrue = false, ResultMsg = resultMsg, ErrorCode = errorCode };
        }

        private class Reply
        {
            public bool IsResultTrue { get; set; }
            public string ResultMsg { get; set; }
            public string ErrorCode { get; set; }
            public object Data { get; set; }
        }

        private class Trade
        {
            public string out_trade_no { get; set; }
            public decimal total_amount { get; set; }
            public string pay_type { get; set; }
            public string vip_card_no { get; set; }
            public string status { get; set; }
            public decimal refund_amount { get; set; }
            public string trade_time { get; set; }
        }

        private class Member
        {
            public string vip_card_no { get; set; }
            public string pay_code { get; set; }
            public string tel { get; set; }
            public decimal credits { get; set; }
            public string nickName { get; set; }
            public string sex { get; set; }
            public string name { get; set; }
            public string birth { get; set; }
        }
    }
}
