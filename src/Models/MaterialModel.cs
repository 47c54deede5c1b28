/*
 * A plain data holder for one library material: identity, kind and category, source, preview and
 * thumbnail paths, size and timing, file details, download and added flags, its category-list
 * entry and effect settings; it has no behaviour, so each value is whatever callers set.
 */
using System.Collections.Generic;
using System.Drawing;
using MovieMaker.Models.Model.ResourceUpdateModels;

namespace MovieMaker.Models
{
    /// <summary>
    /// One item of the material library: an imported file or a system resource.
    /// </summary>
    public class MaterialModel
    {
        public string ID { get; set; }
        public MaterialType _Type { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string SourceFileAddress { get; set; }
        public string EffectName { get; set; }
        public string PreviewPath { get; set; }
        public string ThumImagePath { get; set; }
        public string BarFile { get; set; }
        /// <summary>
        /// Width and Height are ints; the usage test sets 1920 and 1080 on a picture material and
        /// finds "1920*1080" in the saved XML.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public double Fps { get; set; }
        public double FrameRate { get; set; }
        public int FpsLength { get; set; }
        public string Duration { get; set; }
        public long SrcTotalDuration { get; set; }
        public double FileSize { get; set; }
        public string FileFormat { get; set; }
        public string FileName { get; set; }
        public Image ItemImage { get; set; }
        public bool IsSystem { get; set; }
        public bool IsDownload { get; set; }
        public bool IsAdded { get; set; }
        /// <summary>
        /// DnldState starts as DownloadStates.None, the enum's zero value, until set.
        /// </summary>
        public DownloadStates DnldState { get; set; }
        public ClientCategoryFile ElementModel { get; set; }
        /// <summary>
        /// EffectJson has no initializer, so it is null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, string> EffectJson { get; set; }
        public string TextType { get; set; }
        public string TextVideoPath { get; set; }
        public string PlayUrl { get; set; }
        public string EditUrl { get; set; }
        public string FullScreenUrl { get; set; }
        public int SortIndex { get; set; }
    }
}
