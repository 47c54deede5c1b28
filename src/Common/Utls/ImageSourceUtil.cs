using System.Drawing;
using System.Drawing.Imaging;

namespace MovieMaker.Common.Utls
{
    public static class ImageSourceUtil
    {
        public static int GetFramesOfGif(string path)
        {
            using (var image = Image.FromFile(path))
            {
                return image.GetFrameCount(FrameDimension.Time);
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
