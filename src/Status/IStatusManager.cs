namespace PriteDor.Extension.Status
{
    internal interface IStatusManager
    {
        void StartServer(bool success);
    }
}
