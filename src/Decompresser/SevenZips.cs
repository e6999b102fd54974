/*
 * Reads a 7z archive with SharpCompress. Open loads every entry into a list using the current
 * Password, and ReadNext steps an index through that list. TestArchive and Extract both go through
 * copy, which streams the current entry through Entries.CopyChecked into a null stream or a file.
 * The password is fixed when the archive is opened, so archivePassword records it, and copy
 * reopens the archive whenever Password has changed since, keeping the index and CurrentFile.
 * ContinuedFromPrevious reports SharpCompress's IsComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileHolder;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;

namespace Decompresser
{
    public class SevenZips : IDecompresser
    {
        private readonly string path;
        private SevenZipArchive archive;
        /// <summary>
        /// The password the open archive was read with; copy compares it with Password.
        /// </summary>
        private string archivePassword;
        private List<SevenZipArchiveEntry> entries;
        private int index;

        public SevenZips(string path)
        {
            this.path = path;
        }

        public SevenZips(string path, string password)
        {
            this.path = path;
            Password = password;
        }

        public event Action PasswordRequired;
        public string Password { get; set; }
        public string DestinationPath { get; set; }
        public EntryInfo CurrentFile { get; private set; }

        public bool ContinuedFromPrevious
        {
            // If Open throws, the exception reaches the caller rather than giving false.
            get { Open(); return archive.IsComplete; }
        }

        public void Open()
        {
            Close();
            archivePassword = Password;
            archive = SevenZipArchive.Open(path, new ReaderOptions { Password = Password });
            entries = archive.Entries.ToList();
            // -1 so the first ReadNext lands on entry 0.
            index = -1;
            CurrentFile = null;
        }

        public void Close()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }

        public bool ReadNext()
        {
            if (++index >= entries.Count) return false;
            CurrentFile = new EntryInfo { UnpackedSize = entries[index].Size };
            return true;
        }

        public bool TestArchive()
        {
            // Nothing is read without a password; a handler may set Password, and the next call
            // then reopens the archive in copy.
            if (entries[index].IsEncrypted && string.IsNullOrEmpty(Password))
            {
                if (PasswordRequired != null) PasswordRequired();
                return false;
            }
            try
            {
                copy(null);
                return true;
            }
            catch (Exception)
            {
                // Any exception counts as a failed test, including the CRC IOException from
                // CopyChecked.
                return false;
            }
        }

        /// <summary>
        /// Writes the current entry under DestinationPath
        /// </summary>
        public void Extract()
        {
            // Key is the entry's path inside the archive; a folder entry is created itself, and a
            // file gets its parent folder.
            string target = DestinationPath + "\\" + entries[index].Key;
            Directory.CreateDirectory(entries[index].IsDirectory ? target : Path.GetDirectoryName(target));
            copy(target);
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () =>
            {
                Open();
                List<string> names = entries.Select(e => e.Key).ToList();
                Close();
                return names;
            });
        }

        private void copy(string target)
        {
            if (Password != archivePassword)
            {
                // the password is taken when the archive is read: read it again with the new one
                int current = index;
                // Open resets the index to -1 and CurrentFile to null, so both are saved here and
                // restored afterwards; at index 4 the reopened archive is read at 4 again.
                EntryInfo info = CurrentFile;
                Open();
                index = current;
                CurrentFile = info;
            }
            SevenZipArchiveEntry entry = entries[index];
            if (!entry.IsDirectory)
            {
                // A stored CRC of zero skips the check; a mismatch deletes the target and throws.
                Entries.CopyChecked(entry.OpenEntryStream, entry.Crc, target);
                CurrentFile.PercentComplete = 100;
            }
        }
    }
}
