using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace MovieMaker.Common.Utls
{
    public static class ImageSourceUtil
    {
        /// <summary>
        /// The number of frames; a still GIF may have no time dimension and counts as one.
        /// </summary>
        public static int GetFramesOfGif(string path)
        {
            using (var image = Image.FromFile(path))
            {
                return image.FrameDimensionsList.Contains(FrameDimension.Time.Guid) ? image.GetFrameCount(FrameDimension.Time) : 1;
            }
        }

        /// <summary>
        /// Saves the first frame as a JPEG.
        /// </summary>
        public static void ConvertGifToJpg(string gifPath, string jpgPath)
        {
            using (var image = Image.FromFile(gifPath))
            {
                image.Save(jpgPath, ImageFormat.Jpeg);
            }
        }
    }
}
