namespace PriteDor.Extension.ExtHost
{
    // SKELETON: issue 4 fills this in.
    public class ExtHostDocuments
    {
    }
}
