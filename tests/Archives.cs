/*
 * Writes small test archives into the folder a test will scan: a zip with an optional password, an
 * ISO image with Joliet names, a tar with or without gzip, each holding one UTF-8 text entry, and
 * HJSplit-style numbered parts cut from raw bytes. The methods are static and independent of each
 * other, so a test calls whichever one it needs with a path inside its watched folder.
 */
using System.IO;
using System.Text;
using DiscUtils.Iso9660;
using Ionic.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;

/// <summary>
/// Makes the test archives these machines can write
/// </summary>
public static class Archives
{
    public static void Zip(string path, string entry, string text, string password = null)
    {
        using (ZipFile zip = new ZipFile())
        {
            // Set before AddEntry so the entry added next is encrypted with it; a null password
            // leaves the entry unencrypted.
            zip.Password = password;
            zip.AddEntry(entry, Encoding.UTF8.GetBytes(text));
            zip.Save(path);
        }
    }

    public static void Iso(string path, string entry, string text)
    {
        // Joliet keeps entry names that plain ISO 9660 naming would not allow, such as lower case;
        // a backslash in the entry name puts the file in a folder on the image.
        CDBuilder builder = new CDBuilder { UseJoliet = true };
        builder.AddFile(entry, Encoding.UTF8.GetBytes(text));
        builder.Build(path);
    }

    public static void Tar(string path, string entry, string text, bool gzip)
    {
        // The writer is disposed before the file stream, so the tar trailer and any gzip footer
        // are written out before the file is closed.
        using (Stream file = File.Create(path))
        using (IWriter writer = WriterFactory.Open(file, ArchiveType.Tar, new WriterOptions(gzip ? CompressionType.GZip : CompressionType.None)))
        {
            writer.Write(entry, new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>
    /// Splits the bytes as HJSplit does, into path.001, path.002 …
    /// </summary>
    public static void Split(string path, byte[] data, int partSize)
    {
        // Writes one part per partSize block, and the last part may be shorter. For example, 30000
        // bytes at 20000 per part runs for i = 0 and 1: path.001 gets 20000 bytes and path.002
        // gets 10000. Empty data writes no part.
        for (int i = 0; i * partSize < data.Length; i++)
        {
            // The suffix is the one-based part number padded to three digits, so 1 becomes .001
            // and 12 becomes .012.
            using (FileStream part = File.Create(path + "." + (i + 1).ToString("000")))
            {
                part.Write(data, i * partSize, System.Math.Min(partSize, data.Length - i * partSize));
            }
        }
    }
}
