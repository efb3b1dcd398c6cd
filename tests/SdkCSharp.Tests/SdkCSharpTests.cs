/*
 * Runs the SDK end to end against an in-process PayServer stub, started once on a free loopback
 * port, with SDK_SERVER_URL pointed at it. Each test instance first calls Destroy so the SDK's
 * static initialization does not carry over. The assembly attribute keeps tests from running in
 * parallel over that shared state. Helpers wrap Init and Invoke and parse their JSON. CreateTrade
 * makes each trade with a fresh Guid-based order number, so tests never hit the stub's duplicate
 * check. The tests cover init and destroy rules, trade and member methods, calls carrying their
 * own uid and timeout in extend, local parameter checks, and transport and key failures.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CymeTor.Func;
using CymeTor.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

//SDK保存静态状态，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeTor.Tests
{
    public class SdkCSharpTests
    {
        private const string AuthPwd = "111111";
        private const string RefundPwd = "222222";

        /// <summary>
        /// 在空闲的本机端口上启动支付服务端替身，SDK_SERVER_URL指向它
        /// </summary>
        static SdkCSharpTests()
        {
            // The static constructor runs once, so one stub, with its in-memory trades and
            // members, is shared by every test. For that reason tests check only data they
            // created.
            string url = $"http://localhost:{FreePort()}/";
            new PayServer(url, AuthPwd, RefundPwd).Start();
            // Set after Start, and HttpClient reads the variable on every request, so the first
            // SDK call already reaches a listening stub.
            Environment.SetEnvironmentVariable("SDK_SERVER_URL", url);
        }

        public SdkCSharpTests()
        {
            // xUnit creates a new instance for each test, so this resets the SDK before every
            // test. The result is ignored.
            SdkCSharp.Destroy();
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for an unused port. The listener is stopped at once so the number
            // can be used, either for the stub or as an address nothing listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The default params include network_timeout, which Init requires, as the first test
        /// checks.
        /// </summary>
        private static JObject Init(string @params = "uid=T001&network_timeout=5000")
        {
            return JObject.Parse(SdkCSharp.Init(@params, "1.0"));
        }

        private static JObject Call(string method, string bizContent, string extend = null)
        {
            return JObject.Parse(SdkCSharp.Invoke(method, bizContent, extend));
        }

        private static string CreateTrade(string totalAmount, string payType)
        {
            string outTradeNo = "T" + Guid.NewGuid().ToString("N");
            // auth_code is sent but the stub's Pay never reads it. The Assert fails the calling
            // test if the trade is refused.
            Assert.Equal(200, (int)Call("trade.create", $"out_trade_no={outTradeNo}&total_amount={totalAmount}&pay_type={payType}&auth_code=130001")["code"]);
            return outTradeNo;
        }

        [Fact]
        public void Init_SucceedsOnceAndNeedsNetworkTimeout()
        {
            Assert.Equal(200, (int)Init()["code"]);
            // A second Init without Destroy is refused with its own sub_code.
            Assert.Equal("SdkInitNotrepeatinit", (string)Init()["sub_code"]);

            SdkCSharp.Destroy();
            Assert.Equal("SdkInitNetworkTimeoutError", (string)Init("uid=T001")["sub_code"]);
        }

        [Fact]
        public void Destroy_ThenInvokeRequiresInit()
        {
            Init();
            Assert.Equal(200, (int)JObject.Parse(SdkCSharp.Destroy())["code"]);
            Assert.Equal("SdkInitRequire", (string)Call("trade.query", "out_trade_no=A1")["sub_code"]);
        }

        [Fact]
        public void GetSdkVersion_ReturnsAssemblyVersion()
        {
            Init();
            var result = Call("helper.getsdkversion", "");
            Assert.Equal(200, (int)result["code"]);
            // The version comes back in msg, not in data, and must equal the SDK assembly's
            // version.
            Assert.Equal(typeof(SdkCSharp).Assembly.GetName().Version.ToString(), (string)result["msg"]);
        }

        [Fact]
        public void TradeCreate_ThenQueryReturnsTheTrade()
        {
            Init();
            string outTradeNo = CreateTrade("12.50", "7");

            var result = Call("trade.query", $"out_trade_no={outTradeNo}");
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal(12.50m, (decimal)result["data"]["total_amount"]);
            // The trade was created with pay_type 7 but comes back as "17". The stub stores
            // pay_type exactly as received, so the SDK sent 17.
            Assert.Equal("17", (string)result["data"]["pay_type"]);
            Assert.Equal("SUCCESS", (string)result["data"]["status"]);
        }

        [Fact]
        public void TradeClose_NeedsTheRightAuthPwd()
        {
            Init();
            string outTradeNo = CreateTrade("3.00", "1");

            // Without auth_pwd the SDK refuses with its own sub_code. A wrong password gives code
            // 400 and must leave the trade SUCCESS.
            Assert.Equal("SdkTradeNouiRequireAuthPwd", (string)Call("trade.close", $"out_trade_no={outTradeNo}")["sub_code"]);
            var wrong = Call("trade.close", $"out_trade_no={outTradeNo}&auth_pwd=999");
            Assert.Equal(400, (int)wrong["code"]);
            Assert.Equal("SUCCESS", (string)Call("trade.query", $"out_trade_no={outTradeNo}")["data"]["status"]);

            Assert.Equal(200, (int)Call("trade.close", $"out_trade_no={outTradeNo}&auth_pwd={AuthPwd}")["code"]);
            Assert.Equal("CLOSED", (string)Call("trade.query", $"out_trade_no={outTradeNo}")["data"]["status"]);
        }

        [Fact]
        public void TradeRefund_NeedsRefundPwdAndStaysWithinWhatIsLeft()
        {
            Init();
            string outTradeNo = CreateTrade("10.00", "1");

            Assert.Equal("SdkTradeNouiRequireRefundPwd", (string)Call("trade.refund", $"out_trade_no={outTradeNo}&refund_amount=1")["sub_code"]);
            // 10.01 exceeds the 10.00 still refundable and gives 400. 4.00 then succeeds, leaving
            // 6.00 refundable with status REFUND.
            Assert.Equal(400, (int)Call("trade.refund", $"out_trade_no={outTradeNo}&refund_pwd={RefundPwd}&refund_amount=10.01")["code"]);

            Assert.Equal(200, (int)Call("trade.refund", $"out_trade_no={outTradeNo}&refund_pwd={RefundPwd}&refund_amount=4.00")["code"]);
            var trade = Call("trade.query", $"out_trade_no={outTradeNo}")["data"];
            Assert.Equal("REFUND", (string)trade["status"]);
            Assert.Equal(4m, (decimal)trade["refund_amount"]);
        }

        [Fact]
        public void TradeDownloadBill_FiltersByTimeStatusChannelAndPages()
        {
            Init();
            string first = CreateTrade("3.00", "31");
            string second = CreateTrade("3.00", "31");
            // Three trades on channel 31; the third is closed, so filtering on orderType=SUCCESS
            // leaves two.
            string closed = CreateTrade("3.00", "31");
            Call("trade.close", $"out_trade_no={closed}&auth_pwd={AuthPwd}");

            string window = $"startTime={DateTime.Now.AddMinutes(-1):yyyyMMddHHmmss}&endTime={DateTime.Now.AddMinutes(1):yyyyMMddHHmmss}";
            // page=2 with pageSize=1 skips one trade and takes one. The stub keeps creation order,
            // so the list holds only second, while total still counts both.
            var page2 = Call("trade.downloadBill", window + "&orderType=SUCCESS&orderChannel=31&page=2&pageSize=1")["data"];
            Assert.Equal(2, (int)page2["total"]);
            Assert.Equal(second, (string)page2["list"].Single()["out_trade_no"]);

            // An endTime in 2000 sorts before every yyyyMMddHHmmss trade_time, so nothing matches.
            var past = Call("trade.downloadBill", "endTime=20000101000000&orderChannel=31")["data"];
            Assert.Equal(0, (int)past["total"]);
        }

        [Fact]
        public void TradeBillend_CountsNetTotalSinceTheLastOne()
        {
            Init();
            // This first billend moves the stub's settlement mark past trades left by earlier
            // tests, so only the two created here are counted.
            Call("trade.billend", "");
            string refunded = CreateTrade("10.00", "1");
            string closed = CreateTrade("5.00", "1");
            Call("trade.refund", $"out_trade_no={refunded}&refund_pwd={RefundPwd}&refund_amount=2.00");
            Call("trade.close", $"out_trade_no={closed}&auth_pwd={AuthPwd}");

            var bill = Call("trade.billend", "")["data"];
            // The closed 5.00 trade is left out and the refunded one counts net: 10.00 - 2.00 = 8
            // with count 1. A billend right after finds nothing new.
            Assert.Equal(1, (int)bill["count"]);
            Assert.Equal(8m, (decimal)bill["total_amount"]);
            Assert.Equal(0, (int)Call("trade.billend", "")["data"]["count"]);
        }

        [Fact]
        public void Member_AddQueryModifyAndFindByPayCode()
        {
            Init();
            // The stub refuses a tel that is already used, and members live for the whole run, so
            // this number is used by this test only.
            var member = Call("member.add", "tel=13900000001&nickName=小明&credits=10")["data"];
            string vipCardNo = (string)member["vip_card_no"];

            var queried = Call("member.query", $"vip_card_no={vipCardNo}")["data"];
            Assert.Equal("小明", (string)queried["nickName"]);
            Assert.Equal(10m, (decimal)queried["credits"]);

            // 10 + 5 = 15. Then -16 would take credits to -1, so it is refused with 400 and
            // credits stay 15, as the pay_code lookup confirms.
            Assert.Equal(15m, (decimal)Call("member.modify", $"vip_card_no={vipCardNo}&amount=5")["data"]["credits"]);
            Assert.Equal(400, (int)Call("member.modify", $"vip_card_no={vipCardNo}&amount=-16")["code"]);

            var found = Call("member.getVipByPayCode", $"payCode={member["pay_code"]}")["data"];
            Assert.Equal(vipCardNo, (string)found["vip_card_no"]);
            Assert.Equal(15m, (decimal)found["credits"]);
        }

        [Fact]
        public void Invoke_WithExtendUidNeedsNoInit()
        {
            string outTradeNo = "E" + Guid.NewGuid().ToString("N");
            // Extend supplies Uid T002 and Timeout, so the call succeeds without Init, and T002
            // gets its own key from the stub.
            var result = Call("trade.create", $"out_trade_no={outTradeNo}&total_amount=1.00", "{\"Uid\":\"T002\",\"Timeout\":5000}");
            Assert.Equal(200, (int)result["code"]);
            Assert.Equal(outTradeNo, (string)result["data"]["out_trade_no"]);

            //只指定其一时，另一个取Init的配置
            Assert.Equal(200, (int)Call("trade.query", $"out_trade_no={outTradeNo}", "{\"Uid\":\"T002\"}")["code"]);
            // After Init sets uid T001, a call with only Timeout in extend still finds the trade
            // created under T002. The stub keeps one trade list for all uids.
            Init();
            Assert.Equal(200, (int)Call("trade.query", $"out_trade_no={outTradeNo}", "{\"Timeout\":5000}")["code"]);
        }

        [Fact]
        public void HelpEncrypt_DecodeReturnsTheEncodedTextAndHasNoBuiltInKey()
        {
            string encoded = HelpEncrypt.Encode("收银机", "KEY12345");
            Assert.NotEqual("收银机", encoded);
            Assert.Equal("收银机", HelpEncrypt.Decode(encoded, "KEY12345"));
            Assert.Null(HelpEncrypt.Encode("A1"));
        }

        [Theory]
        [InlineData("trade.query", "SdkTradeNoOutTradeNoRequire")]
        [InlineData("trade.close", "SdkTradeNoOutTradeNoRequire")]
        [InlineData("trade.refund", "SdkTradeNoOutTradeNoRequire")]
        [InlineData("member.query", "SdkMemberNouiRequireVipCardNo")]
        [InlineData("member.modify", "SdkMemberRequireVipCardNo")]
        public void Invoke_WithoutRequiredFieldIsRefused(string method, string subCode)
        {
            Init();
            // bizContent carries the passwords and an amount but no out_trade_no or vip_card_no,
            // so each refusal comes from the missing identifier alone.
            Assert.Equal(subCode, (string)Call(method, "auth_pwd=1&refund_pwd=1&amount=1")["sub_code"]);
        }

        [Fact]
        public void Invoke_UnsupportedMethodIsRefused()
        {
            Init();
            Assert.Equal("SdkUnsupportMethodName", (string)Call("trade.unknown", "")["sub_code"]);
        }

        [Fact]
        public void Invoke_WithNoServerIsAWebException()
        {
            Init();
            string url = Environment.GetEnvironmentVariable("SDK_SERVER_URL");
            // Keys are cached per address, so the key request goes to this dead port, and the
            // WebException is caught in DoPost. The finally restores the stub's address for later
            // tests.
            Environment.SetEnvironmentVariable("SDK_SERVER_URL", $"http://localhost:{FreePort()}/");
            try
            {
                Assert.Equal("SdkWebexception", (string)Call("trade.query", "out_trade_no=A1")["sub_code"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SDK_SERVER_URL", url);
            }
        }

        [Fact]
        public void Invoke_WithAUidRefusedAKeyIsUidCrtError()
        {
            // A uid of only <reqtime> is cut to an empty string before the key request. The stub
            // refuses an empty uid, so no key is issued and the result is UidCrtError.
            var result = Call("trade.query", "out_trade_no=A1", "{\"Uid\":\"<reqtime>\",\"Timeout\":5000}");
            Assert.Equal("UidCrtError", (string)result["sub_code"]);
        }
    }
}
