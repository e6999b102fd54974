/*
 * Describes one archive the monitor found: its name and folder, where it unpacks to, its password
 * and its status. The constructor splits the FileInfo into these parts and derives the id and the
 * format from the name.
 */
using System;
using System.IO;

namespace FileHolder
{
    /// <summary>
    /// An archive the monitor found: where it is, where it goes, its password and how far it got
    /// </summary>
    [Serializable]
    public class CompressedFile
    {
        public enum Status { testing, files_being_unpacked, done, Password_Needed, Invalid_Header, ok_File_reset_Path_not_same }

        public enum Filetype { Rar, Zip, Z7Zip, ISO, HJ, Tar }

        public CompressedFile(FileInfo file, string unpackDirectory, int monitorId)
        {
            Filename = file.Name;
            Root = file.DirectoryName;
            UnpackDirectory = unpackDirectory;
            Password = "";
            // The id is the hash code of the full path, so two objects for the same path get the
            // same id.
            RarFileID = FullFilename.GetHashCode();
            // Lower-casing lets ".RAR" match, so "Show.Part1.RAR" becomes Rar.
            FileType = getFileType(file.Name.ToLower());
        }

        public string Filename { get; private set; }
        public string Root { get; private set; }
        public string FullFilename { get { return Root + "\\" + Filename; } }
        public string UnpackDirectory { get; set; }
        public string Password { get; set; }
        public int RarFileID { get; private set; }
        public Status RarStatus { get; set; }
        public Filetype FileType { get; private set; }

        private static Filetype getFileType(string name)
        {
            if (name.EndsWith(".rar")) return Filetype.Rar;
            if (name.EndsWith(".zip")) return Filetype.Zip;
            if (name.EndsWith(".7z")) return Filetype.Z7Zip;
            if (name.EndsWith(".iso")) return Filetype.ISO;
            // HJSplit first parts end in ".001" or ".__a"; ".gz" counts as Tar, so "x.tar.gz" goes
            // to the Tar reader.
            if (name.EndsWith(".001") || name.EndsWith(".__a")) return Filetype.HJ;
            if (name.EndsWith(".tar") || name.EndsWith(".gz")) return Filetype.Tar;
            // Any other name throws, so the constructor creates no object for it.
            throw new ArgumentOutOfRangeException("name", "not an archive: " + name);
        }
    }
}
