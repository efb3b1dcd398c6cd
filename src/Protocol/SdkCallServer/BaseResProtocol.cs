/*
 * Server reply status fields, separate from the caller-facing BaseResProtocol.
 */
namespace CymeTor.Protocol.SdkCallServer
{
    class BaseResProtocol
    {
        public bool IsResultTrue { get; set; }
        public string ResultMsg { get; set; }
        public string ErrorCode { get; set; }
    }
}
