/*
 * Reads an ISO 9660 image through DiscUtils' CDReader. Open opens the file, builds the reader and
 * lists every file path in the image once, and ReadNext walks that list by index, giving each
 * file's length. TestArchive reads the current file into a null stream, while Extract rebuilds the
 * whole folder tree and copies every listed file under DestinationPath. ReadFiles opens and closes
 * the image only to pass the listed paths to Entries.MovePairs. Open must run before ReadNext,
 * TestArchive or Extract, because they use the reader and the list it sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils.Iso9660;
using FileHolder;

namespace Decompresser
{
    public class ISO : IDecompresser
    {
        private readonly string path;
        private Stream stream;
        private CDReader reader;
        private List<string> files;
        private int index;

        public ISO(string path)
        {
            this.path = path;
        }

        // an ISO image has no password
        public event Action PasswordRequired { add { } remove { } }
        public string Password { get; set; }
        public string DestinationPath { get; set; }
        public EntryInfo CurrentFile { get; private set; }

        public bool ContinuedFromPrevious
        {
            // An image has no volumes, so opening it is the whole check; if Open throws, the
            // exception reaches the caller and false is never returned.
            get { Open(); return true; }
        }

        /// <summary>
        /// Opens the image and reads its folder tree
        /// </summary>
        public void Open()
        {
            // Disposes any earlier stream and reader, so a second Open, as after
            // ContinuedFromPrevious, doesn't leave the first ones open.
            Close();
            stream = File.OpenRead(path);
            reader = new CDReader(stream, true, true);
            files = reader.GetFiles("\\", "*.*", SearchOption.AllDirectories).ToList();
            // -1 means no entry yet: the first ReadNext moves to 0, and TestArchive skips reading
            // while the index is still -1.
            index = -1;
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
            // With 3 files the calls move the index to 0, 1 and 2 and return true; the fourth
            // moves it to 3 and returns false.
            if (++index >= files.Count) return false;
            CurrentFile = new EntryInfo { UnpackedSize = reader.GetFileLength(files[index]) };
            return true;
        }

        /// <summary>
        /// Reads the current file; before the first ReadNext the folder tree read by Open is the test
        /// </summary>
        public bool TestArchive()
        {
            if (index >= 0)
            {
                using (Stream s = reader.OpenFile(files[index], FileMode.Open)) s.CopyTo(Stream.Null);
                CurrentFile.PercentComplete = 100;
            }
            return true;
        }

        /// <summary>
        /// Writes every folder and file of the image under DestinationPath
        /// </summary>
        public void Extract()
        {
            Directory.CreateDirectory(DestinationPath);
            foreach (string dir in reader.GetDirectories("\\", "*", SearchOption.AllDirectories))
            {
                // The reader's paths start with a backslash; trimming it gives DestinationPath\dir
                // instead of a doubled separator.
                Directory.CreateDirectory(DestinationPath + "\\" + dir.TrimStart('\\'));
            }
            foreach (string file in files)
            {
                using (Stream source = reader.OpenFile(file, FileMode.Open))
                using (Stream target = File.Create(DestinationPath + "\\" + file.TrimStart('\\')))
                {
                    source.CopyTo(target);
                }
            }
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () =>
            {
                Open();
                Close();
                // The list filled by Open is still valid after Close, which disposes only the
                // reader and the stream.
                return files;
            });
        }
    }
}
