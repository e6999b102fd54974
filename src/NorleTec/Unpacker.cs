using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Configuration;
using Schematrix;

namespace NorleTec
{
    public class Unpacker
    {
        /// <summary>
        /// Returns false when the archive file no longer exists. A file type without a case here
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public bool Unpack()
        {
            if (File.Exists(_rarfile.FullFilename))
            {
                switch (_rarfile.FileType)
                {
                    case FileHolder.CompressedFile.Filetype.Rar:
                        return unPackRarFiles(_rarfile.FullFilename);
                    case FileHolder.CompressedFile.Filetype.Zip:
                        return unPackZipFiles(_rarfile.FullFilename);
                    case FileHolder.CompressedFile.Filetype.Z7Zip:
                        return unPack7zipFiles(_rarfile.FullFilename);
                    case FileHolder.CompressedFile.Filetype.ISO:
                        return UnPackIsoFiles(_rarfile.FullFilename);
                    case FileHolder.CompressedFile.Filetype.HJ:
                        return UnPackHjFiles(_rarfile.FullFilename);
                    case FileHolder.CompressedFile.Filetype.Tar:
                        return UnPackTarFiles(_rarfile.FullFilename);
                    default:
                        throw new ArgumentOutOfRangeException();
                }

            }
            return false;

        }

        /// <summary>
        /// Extracts into UnpackDirectory or Root directly, without getUnpackDirectory. It stops
        /// between entries once KeepAlive is cleared and raises finishedWithID even after an error.
        /// </summary>
        public void UnpackAsync()
        {
            Unrar unrar = null;
            try
            {
                unrar = new Unrar(_rarfile.FullFilename);
                if (!String.IsNullOrEmpty(_rarfile.Password))
                {
                    unrar.Password = _rarfile.Password;
                }
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    unrar.DestinationPath = _rarfile.UnpackDirectory;
                }
                else
                {
                    unrar.DestinationPath = _rarfile.Root;
                }
                unrar.Open();
                while (unrar.ReadHeader())
                {
                    if (!KeepAlive)
                    {
                        break;
                    }
                    unrar.Extract();
                }
                unrar.Close();

            }
            catch (Exception e)
            {
                ErrorLogger.noteError("Unpacker.unpackAsync: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
            }
            finally
            {
                if (unrar != null)
                {
                    unrar.Close();
                }
            }
            if (finishedWithID != null)
                finishedWithID(_rarfile.RarFileID);
        }


        private bool unPackRarFiles(string fullFilename)
        {
            Unrar unrar = new Unrar(fullFilename);
            // The handler answers password requests that arise while extracting.
            unrar.PasswordRequired += unrar_PasswordRequired;
            try
            {
                if (!String.IsNullOrEmpty(_rarfile.Password))
                {
                    unrar.Password = _rarfile.Password;
                }
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    unrar.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    unrar.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                // The outer loop reopens the archive after every password change. It ends when the
                // header loop finishes with the last attempted entry extracted.
                bool trying = true;
                while (trying)
                {
                    unrar.Open();
                    while (unrar.ReadHeader())
                    {
                        if (!KeepAlive)
                        {
                            // Returning here skips the Close below, but the finally block still
                            // closes the archive.
                            return false;
                        }
                        try
                        {
                            unrar.Extract();
                            trying = false;
                        }
                        catch (Exception)
                        {
                            // A failing entry moves on to the next password; the break below then
                            // reopens the archive with it.
                            unrar.Password = returnNextPassword(unrar.Password);
                            trying = true;
                            // The sentinel sets MissingPassword, so callers can tell a missing
                            // password from other failures.
                            if (unrar.Password == "unpackMonitorPasswordMissing")
                            {
                                MissingPassword = true;
                                return false;
                            }
                            //open the archive again, so the entries before this one get the new password too
                            break;
                        }
                    }
                }
                unrar.Close();
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (unrar != null)
                {
                    unrar.Close();
                }
            }
            return true;
        }

        private bool unPackZipFiles(string fullFilename)
        {
            Decompresser.Zip zip = new Decompresser.Zip(fullFilename);
            try
            {
                if (!String.IsNullOrEmpty(_rarfile.Password))
                {
                    zip.Password = _rarfile.Password;
                }
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    zip.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    zip.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                zip.Open();

                bool trying = true;
                // retried is shared by all entries, so the cleanup of files in the way happens at
                // most once per archive.
                bool retried = false;
                while (zip.ReadNext())
                {
                    while (trying)
                    {
                        if (!KeepAlive)
                        {
                            return false;
                        }
                        try
                        {
                            zip.Extract();
                            trying = false;
                        }
                        catch (Ionic.Zip.BadPasswordException)
                        {
                            // A wrong password retries the same entry with the next password from
                            // the lists.
                            zip.Password = returnNextPassword(zip.Password);
                            if (zip.Password == "unpackMonitorPasswordMissing")
                            {
                                MissingPassword = true;
                                return false;
                            }
                        }
                        catch (Ionic.Zip.ZipException)
                        {
                            //the files in the way are removed and the extract tried once more
                            if (retried)
                            {
                                return false;
                            }
                            // A second ZipException in the same archive ends with false instead of
                            // another cleanup.
                            retried = true;
                            List<string> fileList = zip.GetFileList();
                            foreach (var f in fileList)
                            {
                                string filename = string.Format("{0}\\{1}", zip.DestinationPath, f);
                                // Each listed entry is checked just before its file is touched.
                                // One entry outside the destination abandons the archive, but
                                // files already deleted for earlier entries stay deleted.
                                if (!isInsideFolder(zip.DestinationPath, filename))
                                {
                                    return false;
                                }
                                if (File.Exists(filename))
                                {
                                    // Without UseOverwrite an existing file is never deleted, and
                                    // the archive counts as failed.
                                    if (UseOverwrite)
                                    {
                                        try
                                        {
                                            File.Delete(filename);
                                        }
                                        catch (Exception)
                                        {
                                            return false;
                                        }

                                    }
                                    else
                                    {
                                        return false;
                                    }

                                }


                            }


                        }
                    }
                }
                zip.Close();
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack zip: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (zip != null)
                {
                    zip.Close();
                }
            }
            return true;
        }

        private bool unPack7zipFiles(string fullFilename)
        {
            Decompresser.SevenZips sevenZips = null;
            if (!String.IsNullOrEmpty(_rarfile.Password))
            {
                sevenZips = new Decompresser.SevenZips(fullFilename, _rarfile.Password);
            }
            else
            {
                sevenZips = new Decompresser.SevenZips(fullFilename);
            }

            try
            {
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    sevenZips.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    sevenZips.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                sevenZips.Open();

                {
                    bool trying = true;
                    while (sevenZips.ReadNext())
                    {
                        if (!KeepAlive)
                        {
                            return false;
                        }
                        // trying is never reset, so the password test runs only before the first
                        // entry. Later entries use the password found then.
                        while (trying)
                        {
                            try
                            {
                                // A failed test is treated as a wrong password. An exception
                                // during the test ends with false and is not logged.
                                if (sevenZips.TestArchive())
                                {
                                    trying = false;
                                }
                                else
                                {
                                    sevenZips.Password = returnNextPassword(sevenZips.Password);
                                    if (sevenZips.Password == "unpackMonitorPasswordMissing")
                                    {
                                        MissingPassword = true;
                                        return false;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }
                        sevenZips.Extract();
                    }
                }
                sevenZips.Close();

                return true;
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (sevenZips != null)
                {
                    sevenZips.Close();
                }
            }
        }

        private bool UnPackIsoFiles(string fullFilename)
        {
            Decompresser.ISO iso = new Decompresser.ISO(fullFilename);
            try
            {
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    iso.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    iso.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                iso.Open();

                // The inner catch logs extraction failures, while the outer one logs failures
                // during setup or opening.
                try
                {
                    iso.Extract();
                }
                catch (Exception ex)
                {
                    if (UseLogging)
                    {
                        ErrorLogger.noteError("Unpacking Iso: " + ex.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                    }
                    return false;
                }
                iso.Close();
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack iso: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (iso != null)
                {
                    iso.Close();
                }
            }
            return true;
        }

        private bool UnPackHjFiles(string fullFilename)
        {
            Decompresser.HJFiles hj = new Decompresser.HJFiles(fullFilename);
            try
            {
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    hj.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    hj.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                hj.Open();

                // Splitting on ".001" and backslashes leaves the joined file's name:
                // "C:\in\movie.mkv.001" gives "movie.mkv".
                string[] splitName = fullFilename.Split(new[] { ".001", "\\" }, StringSplitOptions.RemoveEmptyEntries);
                string filename = splitName[splitName.Length - 1];

                try
                {
                    // Only that one output file is removed beforehand, and only when UseOverwrite
                    // is set.
                    if (UseOverwrite && File.Exists(string.Format("{0}\\{1}", hj.DestinationPath, filename)))
                    {
                        File.Delete(string.Format("{0}\\{1}", hj.DestinationPath, filename));
                    }
                    hj.Extract();
                }
                catch (Exception ex)
                {
                    // This message, in any letter case, ends with false and is not logged.
                    if (ex.Message.ToLower() == "unfinished file")
                    {
                        return false;
                    }
                    if (UseLogging)
                    {
                        ErrorLogger.noteError("Unpacking HjFiles: " + ex.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                    }
                    return false;
                }
                hj.Close();
                return true;
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack iso: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (hj != null)
                {
                    hj.Close();
                }
            }
        }

        private bool UnPackTarFiles(string fullFilename)
        {
            Decompresser.Tar tf = null;
            // Only names containing ".tar.gz", in any letter case, are read as gzip; other tar
            // names use the default constructor.
            if (fullFilename.ToLower().Contains(".tar.gz"))
            {
                tf = new Decompresser.Tar(fullFilename, "gzip");
            }
            else
            {
                tf = new Decompresser.Tar(fullFilename);
            }

            try
            {
                if (!String.IsNullOrEmpty(_rarfile.UnpackDirectory))
                {
                    tf.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.UnpackDirectory);
                }
                else
                {
                    tf.DestinationPath = getUnpackDirectory(fullFilename, MonitoredFolder, _rarfile.Root);
                }
                tf.Open();

                try
                {
                    tf.Extract();
                }
                catch (Exception ex)
                {
                    if (UseLogging)
                    {
                        ErrorLogger.noteError("Unpacking Tar: " + ex.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                    }
                    return false;
                }
                tf.Close();
                return true;
            }
            catch (Exception e)
            {
                if (UseLogging)
                {
                    ErrorLogger.noteError("Unpacker.unpack Tar: " + e.Message, ErrorLogger.LogType.UnpackMonitor, SaveInformationInDb);
                }
                return false;
            }
            finally
            {
                if (tf != null)
                {
                    tf.Close();
                }
            }
        }

        /// <summary>
        /// True only when path resolves below folder. For example, folder "C:\out" gives root
        /// "C:\out\", and "C:\out\..\x.txt" resolves to "C:\x.txt", so it fails. "C:\outer\x.txt"
        /// fails too because of the added separator. The comparison ignores case, and an empty
        /// folder means the current directory.
        /// </summary>
        private static bool isInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the destination folder. With UnpackAsSubtree, "C:\watch\a\b.rar" with monitorPath
        /// "C:\watch\" and unpackPath "D:\out" gives "D:\out\a\". UseSeparateFolders then appends a
        /// backslash and the archive's file name, so each archive gets a folder named after it,
        /// extension included.
        /// </summary>
        string getUnpackDirectory(string fullFilename, string monitorPath, string unpackPath)
        {
            string path = unpackPath;
            if (UnpackAsSubtree)
            {
                string[] spl = fullFilename.Split('\\');
                string subFolder = "";
                for (int x = 0; x < spl.Length - 1; x++)
                {
                    subFolder = subFolder + spl[x] + "\\";
                }
                // Replace removes every occurrence, not just a leading one. monitorPath is only
                // stripped when it matches the file path's spelling and case.
                subFolder = subFolder.Replace(monitorPath, "");
                path = string.Format("{0}\\{1}", unpackPath, subFolder);
            }
            if (UseSeparateFolders)
            {
                string[] spl = fullFilename.Split('\\');
                path = path + "\\" + spl[spl.Length - 1];
            }
            return path;
        }

        /// <summary>
        /// Returns the password that follows the given one in a list file. It looks first in
        /// password.txt in the archive's folder, then in the file at PasswordPath. An empty
        /// password yields the first line of PasswordPath if that file exists, otherwise the first
        /// line of password.txt. The string "unpackMonitorPasswordMissing" tells callers to stop
        /// trying.
        /// </summary>
        string returnNextPassword(string password)
        {
            StreamReader streamReader = null;
            string passwordtry = "";
            string newPass = "";

            try
            {
                bool foundData = false;
                if (File.Exists(_rarfile.Root + "\\password.txt"))
                {
                    streamReader = File.OpenText(_rarfile.Root + "\\password.txt");
                }
                passwordtry = password;
                if (streamReader != null)
                {
                    while (!streamReader.EndOfStream && !String.IsNullOrEmpty(passwordtry))
                    {
                        string pass = streamReader.ReadLine();
                        if (pass == passwordtry)
                        {
                            //after the list's last line there is no next password
                            newPass = streamReader.ReadLine() ?? passwordtry;
                            foundData = true;
                            break;
                        }

                    }
                }
                if (!foundData)
                {
                    if (File.Exists(PasswordPath))
                    {
                        if (streamReader != null)
                        {
                            streamReader.Close();
                        }
                        streamReader = File.OpenText(PasswordPath);
                    }
                    if (streamReader != null)
                    {
                        while (!streamReader.EndOfStream && !String.IsNullOrEmpty(passwordtry))
                        {
                            string pass = streamReader.ReadLine();
                            if (pass == passwordtry)
                            {
                                newPass = streamReader.ReadLine() ?? passwordtry;
                                break;
                            }

                        }
                    }
                }

                if (streamReader != null)
                {
                    if (string.IsNullOrEmpty(passwordtry))
                    {
                        newPass = streamReader.ReadLine();
                    }
                    streamReader.Close();
                }

                // Getting back the same password means the list ran out, for example because it
                // was the file's last line. Only then does the API lookup run. Since dbpassTested
                // is never reset, that happens at most once per Unpacker.
                if (passwordtry == newPass && !dbpassTested)
                {
                    List<String> passwordList = APIHandler.APIHandler.GetPasswords(_rarfile.Filename);
                    if (passwordList.Count > 0)
                    {
                        newPass = passwordList[0];
                    }
                    if (String.IsNullOrEmpty(newPass))
                    {
                        return "unpackMonitorPasswordMissing";
                    }
                    dbpassTested = true;
                    return newPass;
                }
                // Once the API lookup has run, every further call ends the search, even if a list
                // still has a next line.
                if (dbpassTested)
                {
                    return "unpackMonitorPasswordMissing";
                }
                return newPass;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }

            }
            // Reached only after an exception; an unchanged password is then reported as missing.
            if (passwordtry == newPass)
            {
                return "unpackMonitorPasswordMissing";
            }
            return newPass;

        }

        void unrar_MissingVolume(object sender, MissingVolumeEventArgs e)
        {

        }

        void unrar_NewFile(object sender, NewFileEventArgs e)
        {

        }

        /// <summary>
        /// Answers a password request with the line after e.Password in PasswordPath, or with its
        /// first line when e.Password is empty; after the last line the answer is null. The
        /// semaphore belongs to this instance, so it only keeps this Unpacker's handlers from
        /// reading at the same time. Release runs even after an exception.
        /// </summary>
        void unrar_PasswordRequired(object sender, PasswordRequiredEventArgs e)
        {
            try
            {
                passwordReader.WaitOne();
                string passwordtry = e.Password;
                if (!String.IsNullOrEmpty(PasswordPath))
                {
                    StreamReader streamReader = File.OpenText(PasswordPath);
                    while (!streamReader.EndOfStream && !String.IsNullOrEmpty(passwordtry))
                    {
                        string pass = streamReader.ReadLine();
                        if (pass == passwordtry)
                        {
                            e.Password = streamReader.ReadLine();
                            break;
                        }

                    }
                    if (string.IsNullOrEmpty(passwordtry))
                    {
                        e.Password = streamReader.ReadLine();
                    }
                    streamReader.Close();
                }
                // ContinueOperation is set even when PasswordPath is empty and the password was
                // left unchanged.
                e.ContinueOperation = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                passwordReader.Release();
            }
        }

        void unrar_ExtractionProgress(object sender, ExtractionProgressEventArgs e)
        {

        }
        #region public
        public string PasswordPath { get; set; }
        public string MonitoredFolder { get; set; }
        public bool MissingPassword { get; private set; }
        public bool UnpackAsSubtree { get; set; }
        public bool KeepAlive { get; set; }
        public bool UseLogging { get; set; }
        public bool SaveInformationInDb { get; set; }
        public bool UseOverwrite { get; set; }
        public bool UseSeparateFolders { get; set; }
        #endregion public
        #region private
        private FileHolder.CompressedFile _rarfile;
        private delegate void EventWithNoArgument();

        private delegate void EventWithIntArgument(int i);

        public List<Filters.Filter> Filters = new List<Filters.Filter>();
        private Semaphore passwordReader = new Semaphore(1, 1);
        private bool dbpassTested = false;

        /// <summary>
        /// KeepAlive starts true; clearing it from outside stops extraction at the next entry
        /// check.
        /// </summary>
        public Unpacker(FileHolder.CompressedFile rarfile)
        {
            _rarfile = rarfile;
            KeepAlive = true;
        }
        private event EventWithNoArgument finished;
        private event EventWithIntArgument finishedWithID;
        #endregion
    }
}
