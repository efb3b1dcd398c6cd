/*
 * Caller-facing shapes: SdkCSharp imports this namespace, so the BaseResProtocol it serializes is
 * this one, not the SdkCallServer class with the same name.
 */
namespace CymeTor.Protocol.CallerCallSdk
{
    public class BaseReqProtocol
    {
        public bool UseUI { get; set; }
       
        public string Sign { get; set; }
    }

    public class BaseResProtocol
    {
        public int code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }

    }

    /// <summary>
    /// 服务端调用成功时的返回，data为服务端返回的数据
    /// </summary>
    public class DataResProtocol : BaseResProtocol
    {
        public object data { get; set; }
    }
}
