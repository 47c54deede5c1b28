using MovieMaker.Models.Model;

namespace MovieMaker.Infrastructure.Interfaces
{
    public interface IFileOpration
    {
        PropertiesInfo GetAudioProperties(string filePath);

        PropertiesInfo GetProperties(string filePath, string outFile = null);
    }
}
