namespace PriteDor.Extension.RPCProtocol
{
    public enum RPCProtocolType
    {
        Request,
        Response
    }
}
