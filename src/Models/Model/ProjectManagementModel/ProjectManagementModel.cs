using System.Collections.Generic;
using MovieMaker.Models.JsonModels;

namespace MovieMaker.Models.Model.ProjectManagementModel
{
    /// <summary>
    /// The open project: its operation logs and where its two project files are saved.
    /// </summary>
    public class ProjectManagementModel
    {
        public List<OperationLog> _OperationLogs { get; set; } = new List<OperationLog>();
        public string Type { get; set; }
        public string CppProjectSavePath { get; set; }
        public string CsharpProjectSavePath { get; set; }
    }

    public class OperationLog
    {
        public TrackVideos _videos { get; set; }
        public List<AudioClipContent> _Audios { get; set; }
    }
}
