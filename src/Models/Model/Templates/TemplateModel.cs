/*
 * A template entry: names, preview image and video, project and resource file paths, background
 * music, flags and its category-list entry, with a logger passed in at construction.
 */
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.ResourceUpdateModels;

namespace MovieMaker.Models.Model.Templates
{
    /// <summary>
    /// A template entry of TP.tpl; its attributes are set by name.
    /// </summary>
    public class TemplateModel
    {
        private readonly ILog m_logger;

        public TemplateModel(ILog in_logger)
        {
            m_logger = in_logger;
        }

        public string Name { get; set; }
        public string DisplayImg { get; set; }
        public string TpCatelog { get; set; }
        public string PreviewVideo { get; set; }
        public string CppProjectFile { get; set; }
        public string ProjectFile { get; set; }
        public string NullFile { get; set; }
        public string BinFile { get; set; }
        public string BgMusic { get; set; }
        public bool IsNewTp { get; set; }
        public bool IsDownload { get; set; }
        /// <summary>
        /// IsNewTp, IsDownload and Enable start false, so Enable is false on a new entry until it
        /// is set.
        /// </summary>
        public bool Enable { get; set; }
        public ClientCategoryFile ElementModel { get; set; }
    }
}
