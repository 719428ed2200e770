namespace PriteDor.Extension.Menu
{
    public enum SelectedItemType
    {
        Unknown,
        File,
        Folder,
        Project,
        SolutionFolder
    }
}
