using MovieMaker.Communication;

namespace MovieMaker.Infrastructure.Interfaces
{
    /// <summary>
    /// The open project; the caller hands it in.
    /// </summary>
    public interface IProjectManager
    {
        Models.Model.ProjectManagementModel.ProjectManagementModel CurrentProject { get; }

        void SaveProject(string path, EPort port);
    }
}
