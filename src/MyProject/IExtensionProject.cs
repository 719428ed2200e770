using System.Threading.Tasks;

namespace PriteDor.Extension.MyProject
{
    public interface IExtensionProject
    {
        Task<EnvDTE.Project?> GetActiveProjectAsync();

        Task<string?> GetActiveProjectPathAsync();
    }
}
