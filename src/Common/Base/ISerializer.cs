namespace MovieMaker.Common.Base
{
    public interface ISerializer
    {
        bool Serialize(object obj, string path);

        T DeSerialize<T>(string path);
    }
}
