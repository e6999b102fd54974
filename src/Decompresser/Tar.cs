using System;
using System.Collections.Generic;
using System.IO;
using FileHolder;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Decompresser
{
    /// <summary>
    /// A TAR file, plain or compressed (x.tar.gz), read from start to end
    /// </summary>
    public class Tar : IDecompresser
    {
        private readonly string path;
        private Stream stream;
        private IReader reader;

        public Tar(string path)
        {
            this.path = path;
        }

        /// <param name="compression">"gzip" for x.tar.gz; the reader also finds the compression by itself</param>
        public Tar(string path, string compression) : this(path)
        {
        }

        // a TAR file has no password
        public event Action PasswordRequired { add { } remove { } }
        public string Password { get; set; }
        public string DestinationPath { get; set; }
        public EntryInfo CurrentFile { get; private set; }

        public bool ContinuedFromPrevious
        {
            get
            {
                Open();
                while (reader.MoveToNextEntry())
                {
                }
                return true;
            }
        }

        public void Open()
        {
            Close();
            stream = File.OpenRead(path);
            reader = ReaderFactory.Open(stream);
            CurrentFile = null;
        }

        public void Close()
        {
            if (reader != null) reader.Dispose();
            if (stream != null) stream.Dispose();
            reader = null;
            stream = null;
        }

        public bool ReadNext()
        {
            if (!reader.MoveToNextEntry()) return false;
            CurrentFile = new EntryInfo { UnpackedSize = reader.Entry.Size };
            return true;
        }

        /// <summary>
        /// Reads the entries from here to the end
        /// </summary>
        public bool TestArchive()
        {
            while (ReadNext())
            {
                if (!reader.Entry.IsDirectory) reader.WriteEntryTo(Stream.Null);
                CurrentFile.PercentComplete = 100;
            }
            return true;
        }

        /// <summary>
        /// Writes every entry from here to the end under DestinationPath
        /// </summary>
        public void Extract()
        {
            Directory.CreateDirectory(DestinationPath);
            reader.WriteAllToDirectory(DestinationPath, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () =>
            {
                List<string> names = new List<string>();
                Open();
                while (reader.MoveToNextEntry()) names.Add(reader.Entry.Key);
                Close();
                return names;
            });
        }
    }
}
