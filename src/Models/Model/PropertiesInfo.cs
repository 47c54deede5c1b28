/*
 * Protocol-buffer contracts for a media file's properties: a container whose optional video, audio
 * and picture parts each carry their own fields.
 */
using ProtoBuf;

namespace MovieMaker.Models.Model
{
    /// <summary>
    /// Media properties as the engine reports them; cached beside resources as .property files.
    /// </summary>
    [ProtoContract]
    public class PropertiesInfo
    {
        /// <summary>
        /// ProtoMember numbers are the wire tags, so changing or reusing one stops already cached
        /// .property files from reading back the same values.
        /// </summary>
        [ProtoMember(1)]
        public VideoProperty Video { get; set; }

        /// <summary>
        /// protobuf-net does not write a part left null, and that part reads back as null.
        /// </summary>
        [ProtoMember(2)]
        public AudioProperty Audio { get; set; }

        [ProtoMember(3)]
        public PictureProperty Picture { get; set; }
    }

    [ProtoContract]
    public class VideoProperty
    {
        [ProtoMember(1)]
        public int Width { get; set; }

        [ProtoMember(2)]
        public int Height { get; set; }

        [ProtoMember(3)]
        public double FrameRate { get; set; }

        /// <summary>
        /// Length in frames.
        /// </summary>
        [ProtoMember(4)]
        public int Length { get; set; }

        /// <summary>
        /// "HH:MM:SS.FF"
        /// </summary>
        [ProtoMember(5)]
        public string Time { get; set; }

        /// <summary>
        /// Whole milliseconds.
        /// </summary>
        [ProtoMember(6)]
        public string Duration { get; set; }

        [ProtoMember(7)]
        public string CodecName { get; set; }
    }

    [ProtoContract]
    public class AudioProperty
    {
        /// <summary>
        /// AudioProperty has no size or frame rate, and its tags restart at 1 because each contract
        /// numbers its own fields.
        /// </summary>
        [ProtoMember(1)]
        public int Length { get; set; }

        [ProtoMember(2)]
        public string Time { get; set; }

        [ProtoMember(3)]
        public string Duration { get; set; }

        [ProtoMember(4)]
        public string BarFile { get; set; }
    }

    [ProtoContract]
    public class PictureProperty
    {
        /// <summary>
        /// Pictures carry only a size, with no frame or time fields.
        /// </summary>
        [ProtoMember(1)]
        public int Width { get; set; }

        [ProtoMember(2)]
        public int Height { get; set; }
    }
}
