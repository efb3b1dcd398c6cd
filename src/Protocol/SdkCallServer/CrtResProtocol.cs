/*
 * Server reply whose Data holds a PrivateKey string besides the status fields.
 */
namespace CymeTor.Protocol.SdkCallServer
{
    class CrtResProtocol : BaseResProtocol
    {
        public Data Data { get; set; }
    }

    class Data
    {
        public string PrivateKey { get; set; }
    }
}
