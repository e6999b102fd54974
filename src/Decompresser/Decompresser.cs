using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileHolder;
using SharpCompress.Crypto;

namespace Decompresser
{
    /// <summary>
    /// What the monitor calls on an archive of any format
    /// </summary>
    public interface IDecompresser
    {
        string Password { get; set; }
        /// <summary>
        /// True when the archive opens and reads as a whole (a missing volume makes it false)
        /// </summary>
        bool ContinuedFromPrevious { get; }
        EntryInfo CurrentFile { get; }
        /// <summary>
        /// Raised when an encrypted entry is met and no password is set
        /// </summary>
        event Action PasswordRequired;
        void Open();
        void Close();
        /// <summary>
        /// Moves to the next entry; false at the end
        /// </summary>
        bool ReadNext();
        /// <summary>
        /// Reads the current entry with the current password; false when it can't
        /// </summary>
        bool TestArchive();
        /// <summary>
        /// The archives inside this one, each as the pair: where it was unpacked, where the monitor finds it
        /// </summary>
        List<string> ReadFiles(CompressedFile file);
    }

    public class EntryInfo
    {
        public long UnpackedSize;
        public double PercentComplete;
    }

    internal static class Entries
    {
        /// <summary>
        /// The extensions of the archives the monitor unpacks
        /// </summary>
        public static readonly string[] ArchiveExtensions = { ".rar", ".zip", ".7z", ".iso", ".001", ".gz", ".tar" };

        /// <summary>
        /// The entries whose names the monitor unpacks, as pairs for Monitor.checkUnpackedFiles; null when the archive can't be read
        /// </summary>
        public static List<string> MovePairs(CompressedFile file, Func<IEnumerable<string>> readNames)
        {
            try
            {
                List<string> pairs = new List<string>();
                foreach (string name in readNames())
                {
                    if (ArchiveExtensions.Contains(Path.GetExtension(name).ToLower()))
                    {
                        pairs.Add(file.UnpackDirectory + "\\" + name.TrimStart('\\', '/'));
                        pairs.Add(file.Root + "\\" + Path.GetFileName(name));
                    }
                }
                return pairs;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies an entry to the file at path (none: reads it only) and checks its CRC; a file that fails is deleted
        /// </summary>
        public static void CopyChecked(Func<Stream> openEntry, long expectedCrc, string path)
        {
            Crc32Stream crc = new Crc32Stream(path == null ? Stream.Null : File.Create(path));
            bool ok = false;
            try
            {
                using (Stream s = openEntry()) s.CopyTo(crc);
                ok = expectedCrc == 0 || crc.Crc == (uint)expectedCrc;
            }
            finally
            {
                crc.WrappedStream.Dispose();
                if (!ok && path != null) File.Delete(path);
            }
            if (!ok)
            {
                throw new IOException("CRC error (wrong password or bad data)");
            }
        }
    }
}
