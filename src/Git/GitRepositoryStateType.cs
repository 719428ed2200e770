/*
 * Two repository states: clean, or in a rebase.
 */
namespace PriteDor.Extension.Git
{
    public enum GitRepositoryStateType
    {
        Clean,
        Rebasing
    }
}
