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
}
