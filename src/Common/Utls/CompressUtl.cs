using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// Packs a folder tree into one gzip file and back. Inside the gzip: the number of entries,
    /// then per entry its relative path, whether it is a file, and a file's length and bytes.
    /// </summary>
    public static class CompressUtl
    {
        public static void CompressDirectory(string dir, string gzFile)
        {
            var root = new DirectoryInfo(dir);
            var entries = root.GetFileSystemInfos("*", SearchOption.AllDirectories);
            using (var output = File.Create(gzFile))
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            using (var writer = new BinaryWriter(gzip))
            {
                writer.Write(entries.Length);
                foreach (var entry in entries.OrderBy(e => e.FullName))
                {
                    writer.Write(entry.FullName.Substring(root.FullName.Length).Replace('\\', '/').TrimStart('/'));
                    var file = entry as FileInfo;
                    writer.Write(file != null);
                    if (file != null)
                    {
                        writer.Write(file.Length);
                        using (var input = file.OpenRead())
                        {
                            input.CopyTo(gzip);
                        }
                    }
                }
            }
        }

        public static void DeCompressDirectory(string gzFile, string destDir)
        {
            using (var input = File.OpenRead(gzFile))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new BinaryReader(gzip))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string path = Path.Combine(destDir, reader.ReadString());
                    if (!reader.ReadBoolean())
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }

                    long length = reader.ReadInt64();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var output = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        while (length > 0)
                        {
                            int read = reader.Read(buffer, 0, (int)System.Math.Min(buffer.Length, length));
                            if (read == 0)
                            {
                                throw new EndOfStreamException(gzFile);
                            }
                            output.Write(buffer, 0, read);
                            length -= read;
                        }
                    }
                }
            }
        }
    }
}
