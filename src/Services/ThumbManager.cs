/*
 * Makes size-limited copies of image files in a hidden cache folder and can empty that folder.
 * GetThumb and GetThumbTem load an image through GetImageByExtension, which reads icons through
 * their associated icon and other files through a memory copy with EXIF orientation applied, then
 * pass it to ThumbImage. ThumbImage copies the original file when it fits within 1920×1080, or
 * otherwise scales it down, keeping its aspect ratio, through GetThumbnail. Every output gets a
 * new GUID file name, so repeated calls never overwrite earlier thumbnails.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Common.Utls;

namespace MovieMaker.Bll.Services
{
    public class ThumbManager : IThumb
    {
        string m_cacheFolder;
        ILog m_logger;
        /// <summary>
        /// Bounding box used by ThumbImage; images larger in either dimension are scaled down.
        /// </summary>
        double m_maxWidth = 1920;
        double m_maxHeight = 1080;
        public ThumbManager(ILog in_logger, string in_strThumbCachePath)
        {
            m_logger = in_logger;
            m_cacheFolder = in_strThumbCachePath;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(m_cacheFolder);

            var di = new DirectoryInfo(m_cacheFolder);
            if (di != null)
            {
                // Assigning Attributes replaces every existing attribute flag with Hidden alone.
                di.Attributes = FileAttributes.Hidden;
            }
        }

        public ThumbManager(string cacheFolder)
        {
            // This constructor takes a folder name relative to CachePath and sets no logger, so
            // failures are not logged through it.
            m_cacheFolder = Path.Combine(PathUtils.CachePath, cacheFolder);
            Directory.CreateDirectory(m_cacheFolder);
        }

        public void DeleteCache()
        {
            // Only files directly in the cache folder are deleted; a file that fails is logged and
            // the loop goes on.
            foreach (var file in Directory.GetFiles(m_cacheFolder))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    m_logger?.Log(LogType.Error, "[" + file + "] delete fail", ex);
                }
            }
        }

        public Image GetThumbnail(Image bmp, int width, int height)
        {
            // A zero dimension is derived from the other one, keeping the aspect ratio with
            // integer division: a 4000×2000 source with height 500 gives width 1000.
            if (width == 0)
            {
                width = height * bmp.Width / bmp.Height;
            }

            if (height == 0)
            {
                height = width * bmp.Height / bmp.Width;
            }

            // The caller owns the returned bitmap and must dispose it.
            var newImg = new Bitmap(width, height);
            using (var g = Graphics.FromImage(newImg))
            {
                // 清空画布并以透明背景色填充
                g.Clear(System.Drawing.Color.Transparent);
                // 在指定位置并且按指定大小绘制原图片的指定部分
                g.DrawImage(bmp, new Rectangle(0, 0, width, height + 1), 0, 0, bmp.Width, bmp.Height,
                    GraphicsUnit.Pixel);
            }

            return newImg;
        }

        /// <summary>
        /// Returns "" for a missing file, the new cache path on success, and the original path
        /// after any logged exception.
        /// </summary>
        public string GetThumb(string file, ImageFormat imageFormat)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return "";
                }

                using (var image = GetImageByExtension(file))
                {
                    return ThumbImage(file, image, imageFormat);
                }
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "[" + file + "] thumb fail", ex);
                return file;
            }
        }

        //图片旋转的方向 
        public void OrientationImage(Image image)
        {
            // 0x0112 is the EXIF Orientation tag.
            int ExifOrientationTag = 0x0112;
            //判断是否包含旋转参数的属性标记，如果不包含，则该图不需要旋转
            if (image.PropertyIdList.Contains(ExifOrientationTag))
            {
                //如果包含属性就对图片进行旋转
                PropertyItem pi = image.GetPropertyItem(ExifOrientationTag);
                if (pi != null && pi.Value.Length > 0)
                {
                    // Only the first byte of the tag value is read; values 2 to 8 apply the flip
                    // or rotation the EXIF standard assigns, and 1 or anything else leaves the
                    // image as it is.
                    var dateuint = pi.Value[0];
                    switch (dateuint)
                    {
                        case 2:
                            image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                            break;
                        case 3:
                            image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            break;
                        case 4:
                            image.RotateFlip(RotateFlipType.Rotate180FlipX);
                            break;
                        case 5:
                            image.RotateFlip(RotateFlipType.Rotate90FlipX);
                            break;
                        case 6:
                            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;
                        case 7:
                            image.RotateFlip(RotateFlipType.Rotate270FlipX);
                            break;
                        case 8:
                            image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;
                        case 1:
                            break;
                        default:
                            break;
                    }
                    image.RemovePropertyItem(ExifOrientationTag); //清除该属性 否则二次绘制出现异常
                }
            }
        }

        public string GetThumbTem(string file, ImageFormat imageFormat)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // A thumbnail is made only when the image is larger than 1920×1080 in either
            // dimension: 1920×1080 returns "", 1921×1080 returns a cache path.
            int icoMaxWidth = 1920;
            int icoMaxheight = 1080;
            try
            {
                using (var image = GetImageByExtension(file))
                {
                    if (image.Width > icoMaxWidth || image.Height > icoMaxheight)
                    {
                        return ThumbImage(file, image, imageFormat);
                    }

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #region 私有方法
        private Image GetImageByExtension(string filePath)
        {
            // A path without an extension is rejected, because the extension decides how the image
            // is loaded.
            if (string.IsNullOrEmpty(filePath) || !Path.HasExtension(filePath))
            {
                throw new ArgumentException(filePath);
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }

            if (string.Compare(Path.GetExtension(filePath), ".ico", true) == 0)
            {
                // For .ico files the associated icon of the file is extracted and copied into a
                // new bitmap, and no orientation is applied.
                return Image.FromHbitmap(System.Drawing.Icon.ExtractAssociatedIcon(filePath).ToBitmap().GetHbitmap());
            }
            
            // GDI+ images loaded from a stream read from it for as long as they live, so the file
            // is read into a memory stream that is left open with the image.
            var fs = new MemoryStream(File.ReadAllBytes(filePath));
            Image image = Image.FromStream(fs);
            // Orientation is applied before any size check, so width and height reflect the
            // rotated image.
            OrientationImage(image);
            return image;
        }

        /// <summary>
        /// 压缩图片大小（注意：会降低清晰度）
        /// </summary>
        /// <param name="filePath">要处理的文件地址</param>
        /// <param name="image">图片对象</param>
        /// <param name="imageFormat">缩略图的图片格式</param>
        /// <returns></returns>
        private string ThumbImage(string filePath, Image image, ImageFormat imageFormat)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(filePath);
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }

            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // Format "n" gives 32 hex digits without hyphens, and the extension is the format's
            // name, for example thumb_<guid>.Png.
            string localThumURL = Path.Combine(m_cacheFolder,$"thumb_{Guid.NewGuid().ToString("n")}.{imageFormat.ToString()}");

            if (image.Width <= m_maxWidth && image.Height <= m_maxHeight)
            {
                // Small images are copied byte for byte, so the copy keeps the source's own format
                // and orientation, whatever imageFormat says.
                File.Copy(filePath, localThumURL);
            }
            else
            {
                // The smaller ratio fits both bounds: 3840×1080 gives 0.5 and 1, so 1920×540.
                var rateW = m_maxWidth / image.Width;
                var rateH = m_maxHeight / image.Height;
                var rate = Math.Min(rateW, rateH);
                var width = (int)(image.Width * rate);
                var height = (int)(image.Height * rate);

                using (var thumbnail = GetThumbnail(image, width, height))
                {
                    thumbnail.Save(localThumURL, imageFormat);
                }
            }

            return localThumURL;
        }
        #endregion 私有方法
    }
}
