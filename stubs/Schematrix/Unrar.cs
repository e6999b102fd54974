// Stand-in for the Schematrix wrapper of the native unrar library (unrar.dll, a Windows DLL that
// these machines don't have). It holds the members the monitor calls and hands the work to
// SharpCompress: like the native library it gives one header for each volume an entry touches,
// tests and extracts the entry of the first of them, and checks each entry's CRC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Crypto;
using SharpCompress.Readers;

namespace Schematrix
{
    public delegate void PasswordRequiredEventHandler(object sender, PasswordRequiredEventArgs e);

    public class PasswordRequiredEventArgs : EventArgs
    {
        public string Password { get; set; }
        public bool ContinueOperation { get; set; }
    }

    public class MissingVolumeEventArgs : EventArgs
    {
    }

    public class NewFileEventArgs : EventArgs
    {
    }

    public class ExtractionProgressEventArgs : EventArgs
    {
    }

    public class RARFileInfo
    {
        public string FileName;
        public long UnpackedSize;
        public double PercentComplete;
    }

    public class RARHeaderData
    {
        public string ArcNameW;
    }

    public class Unrar
    {
        public Unrar(string archivePathName)
        {
            ArchivePathName = archivePathName;
        }

        public string ArchivePathName { get; set; }
        public string DestinationPath { get; set; }
        public string Password { get; set; }
        public RARFileInfo CurrentFile { get; private set; }
        public RARHeaderData header;
        public event PasswordRequiredEventHandler PasswordRequired;

        private RarArchive archive;
        private string archivePassword;
        private IEnumerator<RarArchiveEntry> headers;
        private RarArchiveEntry entry;
        private int entryIndex;
        private bool firstHeaderOfEntry;

        public void Open()
        {
            Close();
            archivePassword = Password;
            archive = (RarArchive)call(() => RarArchive.Open(new FileInfo(ArchivePathName), new ReaderOptions { Password = Password }));
            headers = readHeaders().GetEnumerator();
            entryIndex = -1;
            CurrentFile = null;
        }

        public bool ReadHeader()
        {
            if (!(bool)call(() => headers.MoveNext()))
            {
                return false;
            }
            entry = headers.Current;
            CurrentFile = new RARFileInfo { FileName = entry.Key, UnpackedSize = entry.Size };
            return true;
        }

        public void Test()
        {
            process(null);
        }

        public void Extract()
        {
            string path = DestinationPath + "\\" + entry.Key;
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            process(path);
        }

        public void Skip()
        {
        }

        public void Close()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }

        private IEnumerable<RarArchiveEntry> readHeaders()
        {
            foreach (RarArchiveEntry e in archive.Entries)
            {
                entryIndex++;
                for (int volume = e.VolumeIndexFirst; volume <= e.VolumeIndexLast; volume++)
                {
                    // the volume's name in the form the archive's path was given, as the native library names it
                    string name = Path.GetFileName(archive.Volumes.ElementAt(volume).FileName);
                    string folder = ArchivePathName.Remove(ArchivePathName.Length - Path.GetFileName(ArchivePathName).Length);
                    header = new RARHeaderData { ArcNameW = string.IsNullOrEmpty(name) ? ArchivePathName : folder + name };
                    firstHeaderOfEntry = volume == e.VolumeIndexFirst;
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Reads the current entry (into the file at path, when given) and checks its CRC
        /// </summary>
        private void process(string path)
        {
            if (!firstHeaderOfEntry || entry.IsDirectory)
            {
                return;
            }
            if (entry.IsEncrypted && string.IsNullOrEmpty(Password))
            {
                PasswordRequiredEventArgs e = new PasswordRequiredEventArgs { Password = Password };
                if (PasswordRequired != null) PasswordRequired(this, e);
                if (!e.ContinueOperation)
                {
                    throw new IOException("Password required: " + entry.Key);
                }
                Password = e.Password;
            }
            // an entry's password is taken when the archive is read: a new one needs a new reading
            RarArchive other = entry.IsEncrypted && Password != archivePassword
                ? (RarArchive)call(() => RarArchive.Open(new FileInfo(ArchivePathName), new ReaderOptions { Password = Password }))
                : null;
            Crc32Stream crc = new Crc32Stream(path == null ? Stream.Null : File.Create(path));
            bool ok = false;
            try
            {
                call(() =>
                {
                    RarArchiveEntry data = other == null ? entry : other.Entries.ElementAt(entryIndex);
                    using (Stream s = data.OpenEntryStream()) s.CopyTo(crc);
                    return null;
                });
                ok = crc.Crc == (uint)entry.Crc;
            }
            finally
            {
                crc.WrappedStream.Dispose();
                if (other != null) other.Dispose();
                if (!ok && path != null) File.Delete(path);
            }
            if (!ok)
            {
                throw new IOException("CRC error (wrong password or bad data): " + entry.Key);
            }
            CurrentFile.PercentComplete = 100;
        }

        /// <summary>
        /// The native library reports its errors as IOException
        /// </summary>
        private static object call(Func<object> func)
        {
            try
            {
                return func();
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IOException(e.Message, e);
            }
        }
    }
}
