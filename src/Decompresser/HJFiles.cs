using System;
using System.Collections.Generic;
using System.IO;
using FileHolder;

namespace Decompresser
{
    /// <summary>
    /// A file split by HJSplit into name.001, name.002 … (or name.__a, name.__b …), joined back in order
    /// </summary>
    public class HJFiles : IDecompresser
    {
        private readonly string path;
        private List<string> parts;
        private bool read;

        public HJFiles(string path)
        {
            this.path = path;
        }

        // HJSplit has no password
        public event Action PasswordRequired { add { } remove { } }
        public string Password { get; set; }
        public string DestinationPath { get; set; }
        public EntryInfo CurrentFile { get; private set; }

        /// <summary>
        /// The joined file's name: the first part's without its extension
        /// </summary>
        private string joinedName
        {
            get { return Path.GetFileNameWithoutExtension(path); }
        }

        public bool ContinuedFromPrevious
        {
            get
            {
                try
                {
                    Open();
                    checkFinished();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Open()
        {
            parts = readFilenames();
            read = false;
            CurrentFile = null;
        }

        public void Close()
        {
        }

        /// <summary>
        /// The one entry is the joined file
        /// </summary>
        public bool ReadNext()
        {
            if (read) return false;
            read = true;
            long size = 0;
            foreach (string part in parts) size += new FileInfo(part).Length;
            CurrentFile = new EntryInfo { UnpackedSize = size };
            return true;
        }

        public bool TestArchive()
        {
            checkFinished();
            return true;
        }

        /// <summary>
        /// Joins the parts into DestinationPath\name; throws "unfinished file" while the set isn't whole
        /// </summary>
        public void Extract()
        {
            checkFinished();
            Directory.CreateDirectory(DestinationPath);
            using (FileStream target = new FileStream(DestinationPath + "\\" + joinedName, FileMode.CreateNew))
            {
                foreach (string part in parts)
                {
                    using (FileStream source = File.OpenRead(part)) source.CopyTo(target);
                }
            }
            if (CurrentFile != null) CurrentFile.PercentComplete = 100;
        }

        /// <summary>
        /// Every part's path, in order
        /// </summary>
        public List<string> readFilenames()
        {
            List<string> result = new List<string>();
            string stem = path.Substring(0, path.Length - 3);
            bool numbered = path.EndsWith(".001");
            for (int i = 1; ; i++)
            {
                string part = stem + (numbered ? i.ToString("000") : "__" + (char)('a' + i - 1));
                if (!File.Exists(part)) return result;
                result.Add(part);
            }
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () => new[] { joinedName });
        }

        /// <summary>
        /// All parts but the last have the first part's size and each can be read
        /// </summary>
        private void checkFinished()
        {
            long size = new FileInfo(parts[0]).Length;
            for (int i = 0; i < parts.Count; i++)
            {
                try
                {
                    using (File.Open(parts[i], FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                    }
                }
                catch (IOException)
                {
                    throw new Exception("unfinished file");
                }
                if (i < parts.Count - 1 && new FileInfo(parts[i]).Length != size)
                {
                    throw new Exception("unfinished file");
                }
            }
        }
    }
}
