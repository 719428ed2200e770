namespace PriteDor.Extension.Listener
{
    // SKELETON: issue 4 fills this in.
    public class FusionFileSystemListener
    {
    }
}
