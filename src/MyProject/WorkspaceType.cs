namespace PriteDor.Extension.MyProject
{
    public enum WorkspaceType
    {
        None,
        Solution,
        Folder,
        File,
        DefaultShared
    }
}
