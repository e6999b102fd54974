/*
 * Reads a zip with DotNetZip. Open reads the file and keeps its entries in a list, ReadNext steps
 * an index through them, and TestArchive extracts the current entry into a null stream with
 * Password. Extract ignores the index and extracts the whole archive in one ExtractAll call, so it
 * also needs Open first. ReadFiles passes the entry names from GetFileList to Entries.MovePairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileHolder;
using Ionic.Zip;

namespace Decompresser
{
    public class Zip : IDecompresser
    {
        private readonly string path;
        private ZipFile zip;
        private List<ZipEntry> entries;
        private int index;

        public Zip(string path)
        {
            this.path = path;
        }

        public event Action PasswordRequired;
        public string Password { get; set; }
        public string DestinationPath { get; set; }
        public EntryInfo CurrentFile { get; private set; }

        public bool ContinuedFromPrevious
        {
            // the central directory at the end of the file lists every entry
            get { Open(); return true; }
        }

        public void Open()
        {
            Close();
            zip = ZipFile.Read(path);
            entries = zip.Entries.ToList();
            // -1 so the first ReadNext lands on entry 0.
            index = -1;
            CurrentFile = null;
        }

        public void Close()
        {
            if (zip != null)
            {
                zip.Dispose();
                zip = null;
            }
        }

        public bool ReadNext()
        {
            if (++index >= entries.Count) return false;
            CurrentFile = new EntryInfo { UnpackedSize = entries[index].UncompressedSize };
            return true;
        }

        public bool TestArchive()
        {
            ZipEntry entry = entries[index];
            // An encrypted entry with no password raises PasswordRequired and is reported as
            // failed without being read.
            if (entry.UsesEncryption && string.IsNullOrEmpty(Password))
            {
                if (PasswordRequired != null) PasswordRequired();
                return false;
            }
            try
            {
                // Folder entries have no data, so only files are read; a wrong password gives
                // false, while other exceptions reach the caller.
                if (!entry.IsDirectory) entry.ExtractWithPassword(Stream.Null, Password);
                CurrentFile.PercentComplete = 100;
                return true;
            }
            catch (BadPasswordException)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts every entry; files already there throw ZipException, a wrong password BadPasswordException
        /// </summary>
        public void Extract()
        {
            // The password set on the ZipFile is used for every entry that ExtractAll writes.
            zip.Password = Password;
            zip.ExtractAll(DestinationPath, ExtractExistingFileAction.Throw);
        }

        public List<string> GetFileList()
        {
            // Uses the entries from the last Open, so it needs Open first.
            return entries.Select(e => e.FileName).ToList();
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () =>
            {
                Open();
                List<string> names = GetFileList();
                Close();
                return names;
            });
        }
    }
}
