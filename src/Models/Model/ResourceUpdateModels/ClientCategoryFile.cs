/*
 * A category-list resource entry: title, old-resource flag, paths and the download state of its
 * surface file.
 */
namespace MovieMaker.Models.Model.ResourceUpdateModels
{
    public enum DownloadStates
    {
        None,
        NotDownload,
        Downloaded,
        Success
    }

    /// <summary>
    /// A resource entry of the client's category list.
    /// </summary>
    public class ClientCategoryFile
    {
        public string Title { get; set; }
        public bool IsOldResource { get; set; }
        public string RelativePath { get; set; }
        public string CatePath { get; set; }
        public string SurfaceStorePath { get; set; }
        /// <summary>
        /// SurfaceDnldState starts as None, the enum's zero value, until set.
        /// </summary>
        public DownloadStates SurfaceDnldState { get; set; }
    }
}
