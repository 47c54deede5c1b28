using System.Drawing.Imaging;

namespace MovieMaker.Infrastructure.Interfaces
{
    public interface IThumb
    {
        string GetThumb(string file, ImageFormat imageFormat);
    }
}
