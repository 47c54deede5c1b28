/*
 * The serializable file form of a generated template: its name and files, then stages, each
 * holding a list of clip nodes.
 */
using System;
using System.Collections.Generic;

namespace MovieMaker.Models.Model.Templates
{
    /// <summary>
    /// The file form of a generated template.
    /// </summary>
    [Serializable]
    public class TemplateXmlEntity
    {
        public string Name { get; set; }
        public string BinFile { get; set; }
        public string CppFile { get; set; }
        public string CsharpFile { get; set; }
        public string BgMusic { get; set; }
        public string Image { get; set; }
        public string NullFile { get; set; }
        /// <summary>
        /// Stages starts empty, so a new entity can be filled without a null check;
        /// StageModel.Clips has no initializer and is null until set.
        /// </summary>
        public List<StageModel> Stages { get; set; } = new List<StageModel>();
    }

    [Serializable]
    public class StageModel
    {
        public List<ClipNode> Clips { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class ClipNode
    {
        public int Index { get; set; }
        public string ID { get; set; }
        public string Time { get; set; }
        public string EffectIDs { get; set; }
        public string NullFile { get; set; }
        public string Html { get; set; }
        /// <summary>
        /// CanReplace defaults to true, so a clip is replaceable unless set false.
        /// </summary>
        public bool CanReplace { get; set; } = true;
    }
}
