/*
 * Watches one root folder for archive files, tests each one, unpacks the ones that pass, and then
 * can delete the source archives, move or copy media files, and upload the results over FTP. Start
 * hands run to a ThreadHandler. Each pass of run calls LookForObjects, which scans the folders
 * under listSemaphore and adds new archives to both rarList and rarListFound. Run then tests each
 * pending entry through isProceedAllowed, unpacks it with Unpacker, and updates its status.
 * Finally it blocks on runSemaphore until timer_Elapsed or ScanNow releases it. Because
 * rarListFound remembers every archive already seen, later scans skip those archives.
 */
using System;
using System.IO;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using APIHandler;
using System.Collections.Generic;
using FileHolder;
using Configuration;
using Decompresser;
using Filters;
using NorleTec_Production.FTP;
using Schematrix;
using ThreadHandler;
using Timer = System.Timers.Timer;

namespace NorleTec
{
    /// <summary>
    /// The semaphores, the timer and both event backing fields are NonSerialized, so after
    /// deserialization they are null. Start rebuilds them when Loaded is true, before the scan
    /// thread runs.
    /// </summary>
    [Serializable()]
    public class Monitor
    {
        /// <summary>
        /// When this is non-null, each accepted archive is unpacked into Root\TmpFtp, and UploadFtp
        /// pushes that folder to the host after every successful unpack.
        /// </summary>
        public FtpHost FTPHost { get; set; }

        /// <summary>
        /// Handlers receive the live rarList, not a copy.
        /// </summary>
        public delegate void EventWithListArgument(List<CompressedFile> newList);
        /// <summary>
        /// ScanDone passes MonitorID and TimeInterval, which is in minutes.
        /// </summary>
        public delegate void EventWithTwoIntArgument(int id, int time);

        /// <summary>
        /// Chooses how deleteRarFilesFromHD removes source files: Delete removes them, RecycleBin
        /// sends them to the recycle bin, and Directory moves them into Root\UM_DELETED.
        /// </summary>
        public DeleteMode DeleteFileMode { get; set; }


        /// <summary>
        /// Entries are compared with FileInfo.Extension through List.Contains, so each must include
        /// the leading dot and match case exactly; for example ".rar" matches but "rar" or ".RAR"
        /// does not match "a.rar". Initialize replaces this list with a new empty one.
        /// </summary>
        public List<String> ApprovedFiles = new List<String>();
        /// <summary>
        /// Acts as a mutex over rarList and rarListFound. It is created with count 0 and max 1, and
        /// Initialize releases it once so the first WaitOne succeeds. A Release with no matching
        /// WaitOne throws SemaphoreFullException.
        /// </summary>
        [NonSerialized]
        private Semaphore listSemaphore = new Semaphore(0, 1);
        /// <summary>
        /// Run blocks on this between scans; timer_Elapsed releases it. It starts at 0, so the
        /// first wait always blocks until a release.
        /// </summary>
        [NonSerialized]
        private Semaphore runSemaphore = new Semaphore(0, 1);
        /// <summary>
        /// Holds the archives the scan thread still works through. Successful entries are removed
        /// by deleteFiles only when DeleteFilesFromList is set. Entries are the same CompressedFile
        /// instances held in rarListFound, so status changes appear in both lists.
        /// </summary>
        private List<CompressedFile> rarList = new List<CompressedFile>();
        /// <summary>
        /// used to find banned files
        /// </summary>
        private List<CompressedFile> rarListFound = new List<CompressedFile>();
        /// <summary>
        /// A flat list of pairs: an even index holds a source path and the next odd index holds its
        /// destination. checkUnpackedFiles walks it two at a time and keeps the pairs whose move
        /// failed.
        /// </summary>
        private List<string> moveFiles = new List<string>();
        /// <summary>
        /// DeleteFolder adds each file it could not delete here.
        /// </summary>
        private List<string> DeleteFiles = new List<string>();
        /// <summary>
        /// Reused for every wait. Run attaches timer_Elapsed before each wait, and timer_Elapsed
        /// detaches it, so the handler is attached at most once per cycle.
        /// </summary>
        [NonSerialized]
        private Timer timer = new Timer();
        /// <summary>
        /// Marked field: NonSerialized, so subscribers are lost on deserialization and must
        /// subscribe again.
        /// </summary>
        [field: NonSerialized]
        public event EventWithListArgument ListChanged;
        /// <summary>
        /// Raised after each completed scan pass. It is not raised when the pass throws or when run
        /// returns early because KeepAlive was cleared.
        /// </summary>
        [field: NonSerialized]
        public event EventWithTwoIntArgument ScanDone;


        public bool UseSeparateFolders { get; set; }
        /// <summary>
        /// Passed to Unpacker as UnpackAsSubtree.
        /// </summary>
        public bool UseSubTree { get; set; }
        public bool UseOverwrite { get; set; }
        public bool SaveInformationInDb { get; set; }
        /// <summary>
        /// Enables the free-space check in the RAR, ZIP and 7z tests, which refuses an archive when
        /// less than 1 GB would remain after unpacking.
        /// </summary>
        public bool SizeLimitEnabled { get; set; }
        public bool UsePassword { get; set; }
        /// <summary>
        /// Start treats true as "restored from serialization". It rebuilds the non-serialized
        /// state, refills rarList, and resets this flag to false.
        /// </summary>
        public bool Loaded { get; set; }
        /// <summary>
        /// Controls the run loop and is checked between most steps, so clearing it stops work after
        /// the current step. Initialize sets it to true.
        /// </summary>
        public bool KeepAlive { get; set; }
        public bool DeleteRarFiles { get; set; }
        /// <summary>
        /// When true, deleteFiles removes successfully unpacked entries from rarList.
        /// </summary>
        public bool DeleteFilesFromList { get; set; }
        public bool UseLogging { get; set; }
        /// <summary>
        /// After a successful unpack, run calls checkUnpackedFiles on the archive.
        /// </summary>
        public bool UnpackSubFiles { get; set; }
        public bool MoveMediaFiles { get; set; }
        /// <summary>
        /// When true, LookForObjects also scans the root's subfolders, and ScanFolder recurses
        /// through each of them.
        /// </summary>
        public bool UseSubFolderScan { get; set; }
        /// <summary>
        /// When true, media files are moved or copied only when larger than MediaSize megabytes.
        /// </summary>
        public bool UseMediaSize { get; set; }
        public bool UseDeveloperLog { get; set; }
        /// <summary>
        /// When MoveMediaFiles is false and this is true, media files are copied instead of moved.
        /// </summary>
        public bool CopyVideoFiles { get; set; }
        /// <summary>
        /// Shared by all isProceedAllowed variants and the password callbacks. Each variant clears
        /// it at the start, and run reads it after a refused archive to choose Password_Needed or
        /// Invalid_Header.
        /// </summary>
        private bool requiresPassword { get; set; }
        /// <summary>
        /// Cleared by isProceedAllowed and set by the two-argument unrar_PasswordRequired callback.
        /// isProceedAllowedRar saves this value when it found no password of its own.
        /// </summary>
        private string tempPassword { get; set; }
        /// <summary>
        /// Derived from the root path string's hash, so two monitors on the same path string get
        /// the same ID.
        /// </summary>
        public int MonitorID { get { return _monitorID; } }
        /// <summary>
        /// Stored in seconds and exposed in minutes. Setting 5 stores 300; getting returns 300/60 =
        /// 5. Integer division truncates any seconds that were set directly.
        /// </summary>
        public int TimeInterval
        {
            get { return _timeInterval / 60; }
            set { _timeInterval = value * 60; }
        }
        /// <summary>
        /// A size in megabytes. It is compared with file.Length/1048576, which truncates, so a 1.9
        /// MB file counts as 1.
        /// </summary>
        public int MediaSize { get; set; }
        public string Root { get { return rootDirectory; } }
        /// <summary>
        /// Also used as the remote path prefix in UploadFtp. That method concatenates without a
        /// separator, so the value needs a trailing separator there.
        /// </summary>
        public string UnpackFolder { get { return unpackDirectory; } set { unpackDirectory = value; } }
        /// <summary>
        /// Fallback password list, read when the archive's own folder has no password.txt, or when
        /// that file yields no new password.
        /// </summary>
        public string PasswordPath { get; set; }
        public string LaunchProgram { get; set; }
        private string rootDirectory { get; set; }
        private string unpackDirectory { get; set; }
        /// <summary>
        /// holds media files with custom extensions
        /// </summary>
        public List<string> MediaFiles { get; set; }
        /// <summary>
        /// Checked in order; the first filter matching the archive's file name sets its unpack
        /// destination.
        /// </summary>
        public List<Filter> Filters = new List<Filter>();
        private int _monitorID;
        /// <summary>
        /// Scan interval in seconds. run multiplies it by 1000 for the timer.
        /// </summary>
        private int _timeInterval;

        /// <summary>
        /// No interval is set here, so _timeInterval stays 0 until TimeInterval is assigned.
        /// </summary>
        public Monitor(string rootDir, string unpackDir)
        {
            Initialize(rootDir, unpackDir);
        }

        /// <summary>
        /// scanTime is in minutes and is stored as seconds through TimeInterval.
        /// </summary>
        public Monitor(string rootDir, string unpackDir, int scanTime)
        {
            Initialize(rootDir, unpackDir);
            TimeInterval = scanTime;
        }

        /// <summary>
        /// Copies the standard settings. Settings not shown here keep their defaults.
        /// </summary>
        public Monitor(string rootDir, string unpackDir, int scanTime, StandardMonitorSettings sms)
        {
            Initialize(rootDir, unpackDir);
            TimeInterval = scanTime;
            DeleteFilesFromList = sms.DeleteRarFileFromListAfterUnpacking;
            UseLogging = sms.UseLogging;
            UseDeveloperLog = sms.UseDeveloperLog;
            // Precedence is PermanentDeleteFiles, then MoveToRecycleBin, then CustomDeleteFiles,
            // with Delete when none is set. For example, MoveToRecycleBin and CustomDeleteFiles
            // both true gives RecycleBin.
            DeleteFileMode = sms.PermanentDeleteFiles ? DeleteMode.Delete : sms.MoveToRecycleBin ? DeleteMode.RecycleBin : sms.CustomDeleteFiles ? DeleteMode.Directory : DeleteMode.Delete;
            UseSubFolderScan = sms.UseSubFolderScan;
            PasswordPath = sms.PasswordPath;
            UseOverwrite = sms.UseOverWrite;
        }

        /// <summary>
        /// Wraps run in a ThreadHandler named after the monitor ID. When the monitor was
        /// deserialized, it first rebuilds the non-serialized members and the pending list, then
        /// starts the handler. Any exception is logged only when UseDeveloperLog is on; if it
        /// happens before th.Start, no scan thread starts.
        /// </summary>
        public void Start()
        {
            try
            {
                ThreadHandler.ThreadHandler th = new ThreadHandler.ThreadHandler("monitor: " + _monitorID, run);
                if (UseDeveloperLog) ErrorLogger.noteError(@"Monitor started", ErrorLogger.LogType.File);
                if (Loaded)
                {
                    // These were skipped during serialization and are null now. They must exist
                    // before run or any public method takes the lock.
                    listSemaphore = new Semaphore(0, 1);
                    runSemaphore = new Semaphore(0, 1);
                    timer = new Timer();
                    // A new semaphore starts at 0, so this Release makes the list lock available,
                    // the same step Initialize performs.
                    listSemaphore.Release();
                    Loaded = false;
                    rarList.Clear();
                    // Refills the pending list from everything seen before. Done entries and
                    // ok_File_reset_Path_not_same entries stay only in rarListFound, so they are
                    // neither retried nor rediscovered.
                    foreach (var rar in rarListFound)
                    {
                        if (rar.RarStatus != CompressedFile.Status.done && rar.RarStatus != CompressedFile.Status.ok_File_reset_Path_not_same)
                        {
                            rarList.Add(rar);
                        }
                    }
                    if (UseDeveloperLog) ErrorLogger.noteError(@"Monitor loaded", ErrorLogger.LogType.File, SaveInformationInDb);
                }
                // Started only after the rebuild, so run never sees the null semaphores left by
                // deserialization.
                th.Start();
            }
            catch (Exception e)
            {
                if (UseDeveloperLog)
                {
                    ErrorLogger.noteError(e.Message, ErrorLogger.LogType.File);
                    ErrorLogger.noteError(e.StackTrace, ErrorLogger.LogType.File);
                }
            }
        }

        /// <summary>
        /// Shared by all constructors.
        /// </summary>
        private void Initialize(string rootDir, string unpackDir)
        {
            // An ID derived from the root path string's hash.
            _monitorID = rootDir.GetHashCode();
            rootDirectory = rootDir;
            unpackDirectory = unpackDir;
            // Raises the lock count from 0 to 1 so the first WaitOne passes. A second call without
            // a WaitOne would throw.
            listSemaphore.Release();
            KeepAlive = true;
            // Replaces the field initializer's list, so allowed extensions must be added after
            // construction.
            ApprovedFiles = new List<string>();
        }

        /// <summary>
        /// The scan thread body. Each pass rescans the folders, walks a snapshot of rarList, tests
        /// and unpacks each pending archive, and drops finished or vanished entries. It then raises
        /// ScanDone and sleeps on runSemaphore until the timer or ScanNow wakes it. Exceptions in a
        /// pass are logged and the loop continues; clearing KeepAlive ends it.
        /// </summary>
        private void run()
        {
            while (KeepAlive) // do if monitor is on
            {
                try
                {
                    // Takes and releases listSemaphore itself, so the processing below runs
                    // without the lock except where it takes it again.
                    LookForObjects(); // check for objects
                    // Tracks t's current index in rarList, which shifts as entries are removed.
                    // With [A,B,C], removing A sets element to -1, and the increment makes it 0; a
                    // successful B then records 0, which is B's position after A's removal.
                    int element = 0;
                    List<int> deleteIndex = new List<int>(); // indexes
                    if (rarList.Count > 0)
                    {
                        CompressedFile[] files = new CompressedFile[rarList.Count];
                        // Iterates over a copy so that removing entries from rarList during the
                        // pass does not break the enumeration.
                        rarList.CopyTo(files);
                        foreach (var t in files) // for each found object found
                        {
                            // Returns without raising ScanDone and without waiting on the timer,
                            // which ends the thread.
                            if (!KeepAlive) // if we are not allowed exit
                            {
                                return;
                            }
                            if (t.RarStatus == CompressedFile.Status.done)
                            {
                                //allready done, it stays in the list
                            }
                            else if (t.RarStatus != CompressedFile.Status.ok_File_reset_Path_not_same && File.Exists(t.FullFilename)) // if not allready tried
                            {
                                // Reached for entries not yet finished or rejected whose archive
                                // file still exists. The other non-done entries go to the removal
                                // branch below.
                                CompressedFile outRar;
                                // Every isProceedAllowed variant assigns outrar the same object it
                                // received, so outRar is t, and setting UnpackDirectory below
                                // changes t itself.
                                if (isProceedAllowed(t, out outRar))
                                {
                                    if (FTPHost != null)
                                    {
                                        // Unpacks into a staging folder under the root, which
                                        // UploadFtp later uploads and deletes.
                                        outRar.UnpackDirectory = rootDirectory + "\\TmpFtp";

                                        if (!Directory.Exists(rootDirectory + "\\TmpFtp"))
                                        {
                                            Directory.CreateDirectory(rootDirectory + "\\TmpFtp");
                                        }
                                    }
                                    // Applied after the FTP staging setting, so a matching filter
                                    // replaces the TmpFtp destination too.
                                    if (Filters.Count > 0)
                                    {
                                        foreach (var filter in Filters)
                                        {
                                            if (filter.MatchFilter(outRar.Filename))
                                            {
                                                //we found an extenstion that matched, send the file there
                                                outRar.UnpackDirectory = filter.Destination;
                                                break;
                                            }
                                        }
                                    }
                                    // Copies the monitor's options into a new Unpacker for this
                                    // single archive.
                                    Unpacker unpack = new Unpacker(outRar);
                                    unpack.MonitoredFolder = rootDirectory;
                                    unpack.UseLogging = UseLogging;
                                    unpack.PasswordPath = PasswordPath;
                                    unpack.UnpackAsSubtree = UseSubTree;
                                    unpack.UseOverwrite = UseOverwrite;
                                    unpack.UseSeparateFolders = UseSeparateFolders;
                                    unpack.SaveInformationInDb = SaveInformationInDb;

                                    // Set before unpacking so that callers of GetListObjects see
                                    // the archive as in progress.
                                    t.RarStatus = CompressedFile.Status.files_being_unpacked;
                                    // If KeepAlive was cleared during testing, the Unpacker is
                                    // flagged to stop too before the thread returns.
                                    if (!KeepAlive)
                                    {
                                        unpack.KeepAlive = false;
                                        return;
                                    }
                                    if (unpack.Unpack()) // if unpack was successful
                                    {
                                        t.RarStatus = CompressedFile.Status.done;
                                        if (UnpackSubFiles)
                                        {
                                            // Reads the archive again, so it must run before
                                            // deleteRarFilesFromHD removes the source files.
                                            checkUnpackedFiles(t);
                                        }
                                        if (DeleteRarFiles)
                                        {
                                            deleteRarFilesFromHD(t);
                                        }
                                        // Records t's current index for deleteFiles, which removes
                                        // the entry after the loop.
                                        deleteIndex.Add(element);

                                        if (FTPHost != null)
                                        {
                                            UploadFtp();
                                        }
                                    }
                                    else
                                    {
                                        //we need password
                                        if(unpack.MissingPassword)
                                        {
                                            // Unpacker reported a missing password, so the entry
                                            // stays pending for a later pass.
                                            t.RarStatus = CompressedFile.Status.Password_Needed;
                                        }
                                        else
                                        {
                                            // Any other unpack failure marks the entry so that
                                            // later passes drop it from rarList.
                                            t.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                                        }
                                    }
                                }
                                else
                                {
                                    //we did not allow it
                                    t.RarStatus = requiresPassword ? CompressedFile.Status.Password_Needed : CompressedFile.Status.Invalid_Header;
                                }
                            }
                            else
                            {
                                //this scanner does this, other threads, must find another way
                                /*
                                 * was needed because we got an error
                                 * why we get errors is unknown
                                 */
                                try
                                {
                                    // Drops entries already marked ok_File_reset_Path_not_same, or
                                    // whose file has vanished, from rarList. They remain in
                                    // rarListFound, so scans do not add them again. element--
                                    // keeps later indexes aligned with the shortened list.
                                    listSemaphore.WaitOne();
                                    rarList.Remove(t);
                                    element--;
                                }
                                catch (Exception) { }
                                finally { listSemaphore.Release(); }
                            }
                            // Moves to the next position in rarList. A removed entry's decrement
                            // cancels out here.
                            element++;

                            //dobbelt check file paths
                            if (moveFiles.Count > 0)
                            {
                                // Retries pending moves after every entry. It also re-reads t's
                                // archive and queues its ReadFiles result again.
                                checkUnpackedFiles(t);
                            }
                        }
                        if (deleteIndex.Count > 0)
                        {
                            // Does nothing unless DeleteFilesFromList is set.
                            deleteFiles(deleteIndex);
                        }
                        // Raised after a full pass over a non-empty list.
                        if (ScanDone != null) ScanDone(MonitorID, TimeInterval);
                    }
                    else
                    {
                        // Also raised when the scan found nothing, so listeners hear about every
                        // completed pass.
                        if (ScanDone != null) ScanDone(MonitorID, TimeInterval);
                    }
                }
                catch (Exception e)
                {
                    // Errors are written only when UseDeveloperLog is on; otherwise the failed
                    // pass is silent.
                    if (UseDeveloperLog)
                    {
                        ErrorLogger.noteError(@"Monitor.Run: " + e.Message, ErrorLogger.LogType.File);
                        ErrorLogger.noteError(@"Monitor.Run: " + e.StackTrace, ErrorLogger.LogType.File);
                    }
                }
                //a scan that failed waits for the next one too
                if (KeepAlive)
                {
                    // Converts seconds to milliseconds; a 5-minute interval stores 300 seconds and
                    // gives 300000 ms. The handler is attached fresh each time because
                    // timer_Elapsed detaches it.
                    timer.Interval = _timeInterval * 1000;
                    timer.Elapsed += timer_Elapsed;
                    timer.Start();
                    // Blocks until timer_Elapsed, or ScanNow through it, releases the semaphore.
                    // If a release already happened, this returns at once.
                    runSemaphore.WaitOne();
                }
                else break;
            }
        }

        /// <summary>
        /// Returns full paths depth-first: each subfolder's files come before the folder's own
        /// files.
        /// </summary>
        private List<string> GetFilesInDirectory(string root)
        {
            DirectoryInfo info = new DirectoryInfo(root);
            DirectoryInfo[] dirs = info.GetDirectories();
            FileInfo[] files = info.GetFiles();
            List<string> result = new List<string>();

            foreach (var dir in dirs)
            {
                result.AddRange(GetFilesInDirectory(dir.FullName));
            }

            foreach (var file in files)
            {
                result.Add(file.FullName);
            }
            return result;
        }

        /// <summary>
        /// Uploads each top-level folder and file of Root\TmpFtp to unpackDirectory plus its name,
        /// with no separator added; "/in/" plus "a.txt" gives "/in/a.txt". It then deletes the
        /// staging folder. Only the delete is guarded, so upload exceptions reach run.
        /// </summary>
        private void UploadFtp()
        {
            FtpClient client = new FtpClient(FTPHost);
            DirectoryInfo info = new DirectoryInfo(rootDirectory + "\\TmpFtp");

            DirectoryInfo[] dirs = info.GetDirectories();
            FileInfo[] files = info.GetFiles();

            foreach (var dir in dirs)
            {
                // Each subfolder is uploaded as a whole directory under the same name.
                client.UpLoadDirectory(dir.FullName, unpackDirectory + dir.Name);
            }

            foreach (var file in files)
            {
                client.UploadFile(file, unpackDirectory + file.Name);
            }
            try
            {
                // DeleteFolder removes the staging tree so the next archive's upload starts from
                // an empty folder.
                DeleteFolder(rootDirectory + "\\TmpFtp");
            }
            catch (Exception e)
            {
                //we dont want an error here
                if (UseDeveloperLog)
                {
                    ErrorLogger.noteError(e.Message, ErrorLogger.LogType.File);
                    ErrorLogger.noteError(e.StackTrace, ErrorLogger.LogType.File);
                }
            }

        }

        /// <summary>
        /// Maps the archive type to its IDecompresser implementation, opened on the archive path.
        /// An unknown type throws ArgumentOutOfRangeException.
        /// </summary>
        private IDecompresser getFileDecompresser(CompressedFile file)
        {
            switch (file.FileType)
            {
                case CompressedFile.Filetype.Rar:
                    return new Rar(file.FullFilename);
                case CompressedFile.Filetype.Zip:
                    return new Zip(file.FullFilename);
                case CompressedFile.Filetype.Z7Zip:
                    return new SevenZips(file.FullFilename);
                case CompressedFile.Filetype.ISO:
                    return new ISO(file.FullFilename);
                case CompressedFile.Filetype.HJ:
                    return new HJFiles(file.FullFilename);
                case CompressedFile.Filetype.Tar:
                    return new Tar(file.FullFilename);
                default:
                    throw new ArgumentOutOfRangeException("filetype is unknown");
            }
        }

        /// <summary>
        /// Deletes a folder tree depth-first while swallowing errors. Files that cannot be deleted
        /// are added to DeleteFiles. If anything remains, the final dir.Delete fails and that
        /// failure is ignored, leaving a partial tree.
        /// </summary>
        private void DeleteFolder(string root)
        {
            // A missing folder is treated as already deleted.
            if (!Directory.Exists(root)) return;
            DirectoryInfo dir = new DirectoryInfo(root);
            foreach (var subdir in dir.GetDirectories())
            {
                try
                {
                    DeleteFolder(subdir.FullName);
                }
                catch (Exception)
                {
                }
            }

            foreach (var file in dir.GetFiles())
            {
                try
                {
                    // Any failure leaves the file in place and records its path.
                    File.Delete(file.FullName);
                }
                catch (Exception)
                {
                    DeleteFiles.Add(file.FullName);
                }
            }

            try
            {
                // Deletes the folder only when it is empty.
                dir.Delete();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Holds listSemaphore for the whole scan, so other public methods wait until it ends. The
        /// root is scanned first without recursion. Then, if enabled, the root's immediate
        /// subfolders are scanned, and ScanFolder recurses fully through each. ListChanged is
        /// raised before the lock is released.
        /// </summary>
        public void LookForObjects()
        {
            listSemaphore.WaitOne();
            try
            {
                if(UseDeveloperLog) ErrorLogger.noteError("Searching for objects. Current count: " + rarList.Count, ErrorLogger.LogType.File);
                DirectoryInfo root = new DirectoryInfo(rootDirectory);
                // A one-element array lets ScanFolder, which takes a list of folders, handle the
                // root alone.
                DirectoryInfo[] dirs = new DirectoryInfo[1];
                dirs[0] = root;
                //first scan current dir
                ScanFolder(dirs);

                //then sub dirs
                if (UseSubFolderScan)
                {
                    // Each subfolder is not the root, so ScanFolder also descends into it.
                    ScanFolder(root.GetDirectories());
                }
            
                // Handlers run on the scan thread while the lock is held. Semaphore has no thread
                // ownership, so a handler that calls GetListObjects, banFile or another locking
                // method would block forever.
                if (ListChanged != null) ListChanged(rarList);
                if (UseDeveloperLog) ErrorLogger.noteError("element list count after search: " + rarList.Count, ErrorLogger.LogType.File);
            }
            finally
            {
                listSemaphore.Release();
            }
        }

        /// <summary>
        /// Clears both lists under the lock, so the next scan rediscovers every archive, including
        /// finished and banned ones.
        /// </summary>
        public void resetFoundList()
        {
            try
            {
                listSemaphore.WaitOne();
                if (UseDeveloperLog) ErrorLogger.noteError("element list reset", ErrorLogger.LogType.File, SaveInformationInDb);
                rarListFound.Clear();
                rarList.Clear();
            }
            finally
            {
                listSemaphore.Release();
            }
        }

        /// <summary>
        /// For each folder, recurses into its subfolders first, except for the root. It then
        /// examines each file. New archives of an approved type are probed with a decompresser and
        /// queued in both lists. Files that are not unpackable but whose extension is listed in
        /// MediaFiles are moved or copied into UnpackFolder. All errors are logged and the scan
        /// continues.
        /// </summary>
        private void ScanFolder(DirectoryInfo[] dirs)
        {
            if (UseDeveloperLog) ErrorLogger.noteError("Dirs Count: " + dirs.Length, ErrorLogger.LogType.File);
            foreach (var dir in dirs)
            {
                //the watched folder's subfolders are scanned by LookForObjects, with UseSubFolderScan
                if (dir.FullName != new DirectoryInfo(rootDirectory).FullName) ScanFolder(dir.GetDirectories());

                if (UseDeveloperLog) ErrorLogger.noteError("File Count: " + dir.GetFiles().Length, ErrorLogger.LogType.File);
                foreach (var file in dir.GetFiles())
                {
                    // Unpackable files end with continue, so an archive extension also listed in
                    // MediaFiles is never moved.
                    if (isFileUnpackAble(file))
                    {
                        // Skips archives already in rarListFound by base name or multipart prefix,
                        // including finished and banned ones.
                        bool fileExist = doesFileAlreadyExist(file);
                        if(UseDeveloperLog)
                            ErrorLogger.noteError("Does file already exist: " + fileExist, ErrorLogger.LogType.File);
                        if (!fileExist)
                        {
                            IDecompresser decompresser = null;
                            try
                            {
                                    // Built only to get the file type and any stored password for
                                    // the probe. The file is queued as a separate CompressedFile
                                    // instance below.
                                    CompressedFile f = new CompressedFile(file, unpackDirectory, MonitorID);
                                    decompresser = getFileDecompresser(f);
                                    if (!string.IsNullOrEmpty(f.Password))
                                    {
                                        // Applied only when f carries a password, so an empty
                                        // value leaves the decompresser's default.
                                        decompresser.Password = f.Password;
                                    }
                                    // The file is queued only when this probe reports
                                    // ContinuedFromPrevious and isUnpackFileType accepts the name.
                                    if (decompresser.ContinuedFromPrevious)
                                    {
                                        try
                                        {
                                            if (isUnpackFileType(file.Name))
                                            {
                                                // The same instance goes into both lists, so status
                                                // changes made by run also appear in rarListFound,
                                                // which Start relies on after loading.
                                                CompressedFile found = new CompressedFile(file, unpackDirectory, MonitorID);
                                                rarList.Add(found);
                                                rarListFound.Add(found);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (UseLogging)
                                                    ErrorLogger.noteError("Monitor.lookForObjects: " + e.Message, ErrorLogger.LogType.File,
                                                                      SaveInformationInDb);
                                        }
                                    }
                                // Closed here on success, and again in finally; the finally close
                                // also covers the failure path.
                                decompresser.Close();
                            }
                            catch (Exception e)
                            {
                               
                                // If probing throws after a password was set on the decompresser,
                                // the file is still queued, so run's password-aware testing
                                // handles it.
                                if (decompresser != null && !string.IsNullOrEmpty(decompresser.Password))
                                {
                                    try
                                    {

                                        if (isUnpackFileType(file.Name))
                                        {
                                            CompressedFile found = new CompressedFile(file, unpackDirectory, MonitorID);
                                            rarList.Add(found);
                                            rarListFound.Add(found);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        if (UseLogging)
                                                ErrorLogger.noteError("Monitor.lookForObjects: " + e.Message, ErrorLogger.LogType.File,
                                                                      SaveInformationInDb);
                                    }
                                }
                                
                                // The probe error is logged whether or not the file was queued.
                                if(UseLogging)
                                        ErrorLogger.noteError("Monitor.lookForObjects: " + e.Message, ErrorLogger.LogType.File,
                                                              SaveInformationInDb);
                            }
                            finally
                            {
                                if (decompresser != null) decompresser.Close();
                            }
                        }
                        continue;
                    }

                    if (MoveMediaFiles || CopyVideoFiles)
                    {
                        if (IsFileToMove(file.Extension))
                        {
                            try
                            {
                                if (UseMediaSize)
                                {
                                    // Megabytes by integer division. A 157286400-byte file gives
                                    // 150, which is greater than a MediaSize of 100, so it is
                                    // handled; a file of exactly MediaSize megabytes is not.
                                    if ((file.Length/1048576) > MediaSize)
                                    {
                                        if (MoveMediaFiles)
                                        {
                                            // The target is UnpackFolder plus the bare file name,
                                            // so same-named files from different subfolders end up
                                            // at the same path.
                                            File.Move(file.FullName, UnpackFolder + "\\" + file.Name);
                                        }
                                        else
                                        {
                                            // Overwrites an existing target only when UseOverwrite
                                            // is set; otherwise the copy throws and is logged.
                                            File.Copy(file.FullName, UnpackFolder + "\\" + file.Name, UseOverwrite);
                                        }

                                    }
                                }
                                else
                                {
                                    if (MoveMediaFiles)
                                    {
                                        File.Move(file.FullName, UnpackFolder + "\\" + file.Name);
                                    }
                                    else
                                    {
                                        File.Copy(file.FullName, UnpackFolder + "\\" + file.Name, UseOverwrite);
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                // A failure in logging itself is swallowed so the scan keeps
                                // going.
                                try
                                {
                                    if (UseLogging)
                                        ErrorLogger.noteError("Monitor.lookForObjects: " + e.Message, ErrorLogger.LogType.File,
                                                              SaveInformationInDb);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares the extension, including its dot, with each MediaFiles entry without regard to
        /// case; for example ".MKV" matches ".mkv".
        /// </summary>
        public bool IsFileToMove(string extension)
        {
            foreach (var media in MediaFiles)
            {
                if (media.ToLower() == extension.ToLower()) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears tempPassword so a password from an earlier archive cannot be saved for this one,
        /// then dispatches by type. Each variant clears requiresPassword and sets outrar to rar. It
        /// returns true when the test passes or when the file no longer exists, and false with a
        /// status set when the test fails.
        /// </summary>
        private bool isProceedAllowed(CompressedFile rar, out CompressedFile outrar)
        {

            tempPassword = "";
            switch (rar.FileType)
            {
                case CompressedFile.Filetype.Rar:
                    return isProceedAllowedRar(rar, out outrar);
                case CompressedFile.Filetype.Zip:
                    return isProceedAllowedZip(rar, out outrar);
                case CompressedFile.Filetype.Z7Zip:
                    return isProceedAllowed7zip(rar, out outrar);
                case CompressedFile.Filetype.ISO:
                    return isProceedAllowedIso(rar, out outrar);
                case CompressedFile.Filetype.HJ:
                    return isProceedAllowedHjFiles(rar, out outrar);
                case CompressedFile.Filetype.Tar:
                    return isProceedAllowedTarFiles(rar, out outrar);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Requires an approved extension. It also rejects any path containing UM_DELETED, which
        /// keeps archives moved there by DeleteMode.Directory from being picked up again.
        /// </summary>
        private bool isFileUnpackAble(FileInfo file)
        {
            if (ApprovedFiles.Contains(file.Extension) && !file.FullName.Contains("UM_DELETED"))
                return true;
            return false;
        }
        
        /// <summary>
        /// Multipart names are matched by the prefix through ".part": for "movie.part02.rar",
        /// IndexOf gives 5 and Substring(0, 10) is "movie.part", so a known "movie.part01.rar"
        /// matches. Other names match on the base name without extension, ignoring case, so "a.zip"
        /// matches a known "a.rar".
        /// </summary>
        private bool doesFileAlreadyExist(FileInfo file)
        {
            bool match = false;
            foreach (var found in rarListFound)
            {
                if (file.Name.Contains(".part"))
                {
                    int pos = file.Name.IndexOf(".part");
                    // IndexOf(".part") is case-sensitive, but the prefix comparison itself ignores
                    // case.
                    if (found.Filename.ToLower().StartsWith(file.Name.ToLower().Substring(0, pos + 5)))
                    {
                        match = true;
                    }
                    continue;
                }
                if (Path.GetFileNameWithoutExtension(found.Filename).ToLower() == Path.GetFileNameWithoutExtension(file.Name).ToLower()) match = true;
            }
            return match;
        }

        /// <summary>
        /// Sets the shared flag that run reads after a refused archive.
        /// </summary>
        private void unrar_PasswordRequired()
        {
            requiresPassword = true;
        }

        /// <summary>
        /// Returns a snapshot array under the lock. The array holds the same CompressedFile
        /// references, so status changes made later by run are visible through it.
        /// </summary>
        public CompressedFile[] GetListObjects()
        {
            try
            {
                listSemaphore.WaitOne();
                return rarList.ToArray();
            }
            finally
            {
                listSemaphore.Release();
            }
        }

        private void CheckDeleteAndMoveList()
        {
        }

        /// <summary>
        /// this will move files to where they need to be found.
        /// will only move CLOSED files. if it is open
        /// do not attempt to call this function
        /// this function will just silently eat any aggressive file
        /// </summary>
        /// <param name="rar">file to work on</param>
        private void checkUnpackedFiles(CompressedFile rar)
        {
            //first move error files back
            if (moveFiles.Count > 0)
            {
                // Retries each pending move. Pairs whose source no longer exists are dropped
                // without a move, and pairs whose move throws are kept for the next call.
                List<string> errorList = new List<string>();
                // Steps by two because each source path is followed by its destination.
                for (int i = 0; i < moveFiles.Count; i = i + 2)
                {
                    try
                    {
                        if (File.Exists(moveFiles[i]))
                        {
                            File.Move(moveFiles[i], moveFiles[i + 1]);
                        }
                    }
                    catch (Exception e)
                    {
                        if (UseLogging && UseDeveloperLog)
                        {
                            ErrorLogger.noteError("Monitor.checkUnpackedFiles: " + e.Message, ErrorLogger.LogType.File);
                            ErrorLogger.noteError("Monitor.checkUnpackedFiles: " + e.StackTrace, ErrorLogger.LogType.File);
                        }
                        
                        errorList.Add(moveFiles[i]);
                        errorList.Add(moveFiles[i + 1]);
                    }
                }
                // Replaces the queue with only the failed pairs so they are retried later.
                moveFiles.Clear();
                moveFiles.AddRange(errorList);
            }

            //check for new files
            IDecompresser decompresser = null;
            // Opens a decompresser for the archive's type, the same mapping as
            // getFileDecompresser.
            switch (rar.FileType)
            {
                case CompressedFile.Filetype.Rar:
                    decompresser = new Rar(rar.FullFilename);
                    break;
                case CompressedFile.Filetype.Zip:
                    decompresser = new Zip(rar.FullFilename);
                    break;
                case CompressedFile.Filetype.Z7Zip:
                    decompresser = new SevenZips(rar.FullFilename);
                    break;
                case CompressedFile.Filetype.ISO:
                    decompresser = new ISO(rar.FullFilename);
                    break;
                case CompressedFile.Filetype.HJ:
                    decompresser = new HJFiles(rar.FullFilename);
                    break;
                case CompressedFile.Filetype.Tar:
                    decompresser = new Tar(rar.FullFilename);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // ReadFiles yields new move pairs for this archive; a null result adds nothing.
            List<string> tempList = decompresser.ReadFiles(rar);
            if (tempList != null) moveFiles.AddRange(tempList);
        }

        /// <summary>
        /// Uses case-sensitive substring tests anywhere in the name, not only at the end. For
        /// multipart RAR names, only names containing "1.rar" pass: "x.part1.rar" and
        /// "x.part01.rar" pass, "x.part2.rar" fails, and "x.part11.rar" also passes. A name like
        /// "x.tar.gz" passes through the ".gz" test.
        /// </summary>
        private bool isUnpackFileType(string filename)
        {
            bool fileExist = false;
            if (filename.Contains(".rar"))
            {
                if (filename.Contains(".part"))
                {
                    if (filename.Contains("1.rar")) fileExist = true;
                }
                else
                {
                    fileExist = true;
                }
            }
            else if (filename.Contains(".zip"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".7z"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".iso"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".001"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".__a"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".gz"))
            {
                fileExist = true;
            }
            else if (filename.Contains(".tar"))
            {
                fileExist = true;
            }
            return fileExist;

        }

        /// <summary>
        /// this will load password files
        /// password file search order: \folder_name\password.txt -> PasswordPath
        /// format: one password per line
        /// first line is old password
        /// second line is new password
        ///
        /// will detect if password is found in list
        /// </summary>
        /// <param name="rar">rar file password is going to</param>
        /// <returns>"unpackMonitorPasswordMissing" if no new password was found, else the new password</returns>
        private string returnNextPassword(Unrar rar)
        {
            // Holds whichever password file is open: first the archive folder's file, then
            // possibly the PasswordPath file.
            StreamReader sr = null;
            // Rebuilds the archive's folder with a trailing backslash: "C:\in\a.rar" gives
            // "C:\in\", and the file looked up is "C:\in\password.txt".
            string[] path = rar.ArchivePathName.Split('\\');
            bool foundInside = false;
            try
            {
                string monitorFolderPath = "";
                for (int i = 0; i < path.Length - 1; i++)
                {
                    monitorFolderPath = monitorFolderPath + path[i] + "\\";
                }
                if (File.Exists(monitorFolderPath + @"password.txt"))
                {
                    sr = File.OpenText(monitorFolderPath + @"password.txt");
                }
                // The password tried last. In each file, the line right after a line equal to it
                // becomes the new password; with lines p1, p2, p3 and current p1, the result is
                // p2. An empty current password makes each loop stop before reading anything.
                string currentPassword = rar.Password;
                if (sr != null)
                {
                    while (!sr.EndOfStream)
                    {
                        if (string.IsNullOrEmpty(currentPassword)) break;
                        string s = sr.ReadLine();
                        if (s == currentPassword)
                        {
                            //if string is identical to password we have last time next line is new password
                            if (!sr.EndOfStream)
                            {
                                // A match on the last line leaves the password unchanged, which
                                // leads to the sentinel result below.
                                rar.Password = sr.ReadLine();
                                foundInside = true;
                                break;
                            }
                            break;
                        }
                    }
                }
                // PasswordPath is tried only when the folder file gave no next password. If
                // PasswordPath does not exist, the folder file's reader stays open and this loop
                // continues from where it stopped.
                if (!foundInside)
                {
                    if (File.Exists(PasswordPath))
                    {
                        if (sr != null) sr.Close();
                        sr = File.OpenText(PasswordPath);
                    }
                    if (sr != null)
                    {
                        while (!sr.EndOfStream)
                        {
                            if (string.IsNullOrEmpty(currentPassword)) break;
                            string s = sr.ReadLine();
                            if (s == currentPassword)
                            {
                                //if string is identical to password we have last time next line is new password
                                if (!sr.EndOfStream)
                                {
                                    rar.Password = sr.ReadLine();
                                    break;
                                }
                                break;
                            }
                        }
                    }
                }
                if (sr != null)
                {
                    // With no previous password, the first loops read nothing, so this takes the
                    // first line of whichever file is open.
                    if (string.IsNullOrEmpty(currentPassword))
                    {
                        //this should be only checked when we do not have a password
                        rar.Password = sr.ReadLine();
                    }
                    sr.Close();
                }
                // An unchanged password returns the sentinel that isProceedAllowedRar tests for,
                // meaning the password files hold no further candidate.
                if (currentPassword == rar.Password)
                {
                    //return default behavior
                    return "unpackMonitorPasswordMissing";
                }
                return rar.Password;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sr != null) sr.Close();
            }
            // Reached only after an exception, and returns whatever password the archive currently
            // has.
            return rar.Password;
        }

        /// <summary>
        /// Password callback for the testers. It uses the same two-file search as
        /// returnNextPassword but writes into e.Password and always lets the operation continue. It
        /// also records the result in tempPassword for isProceedAllowedRar to save. Errors are
        /// swallowed and leave e unchanged from that point on.
        /// </summary>
        private void unrar_PasswordRequired(object sender, PasswordRequiredEventArgs e)
        {
            requiresPassword = true;
            StreamReader sr = null;
            try
            {
                Unrar rar = (Unrar)sender;
                string[] path = rar.ArchivePathName.Split('\\');
                string monitorFolderPath = "";
                for (int i = 0; i < path.Length - 1; i++)
                {
                    monitorFolderPath = monitorFolderPath + path[i] + "\\";
                }
                // The folder's own password file is tried first, as in returnNextPassword.
                monitorFolderPath += "password.txt";
                if (File.Exists(monitorFolderPath))
                {
                    sr = File.OpenText(monitorFolderPath);
                }
                // An empty e.Password means no attempt yet, so the search loops stop at once and
                // the first line is used further down.
                string currentPassword = e.Password;
                if (sr != null)
                {
                    while (!sr.EndOfStream)
                    {
                        if (string.IsNullOrEmpty(currentPassword)) break;
                        string s = sr.ReadLine();
                        if (s == currentPassword)
                        {
                            //if string is identical to password we have last time next line is new password
                            e.Password = sr.ReadLine();
                            break;
                        }
                    }
                }
                // Falls back to PasswordPath when the folder file gave nothing, including the null
                // case above.
                if (string.IsNullOrEmpty(e.Password))
                {
                    if (File.Exists(PasswordPath))
                    {
                        if (sr != null) sr.Close();
                        sr = File.OpenText(PasswordPath);
                    }
                    if (sr != null)
                    {
                        while (!sr.EndOfStream)
                        {
                            if (string.IsNullOrEmpty(currentPassword)) break;
                            string s = sr.ReadLine();
                            if (s == currentPassword)
                            {
                                //if string is identical to password we have last time next line is new password
                                e.Password = sr.ReadLine();
                                break;
                            }
                        }
                    }
                }
                if (sr != null)
                {
                    if (string.IsNullOrEmpty(currentPassword))
                    {
                        //this should be only checked when we do not have a password
                        e.Password = sr.ReadLine();
                    }
                    sr.Close();
                }
                // isProceedAllowedRar saves this value when it found no password through
                // returnNextPassword or the API.
                tempPassword = e.Password;
                // Always asks the decompresser to go on, with whatever password was found, even an
                // empty one.
                e.ContinueOperation = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }

        /// <summary>
        /// Tests a RAR archive entry by entry, retrying with new passwords after failures. On each
        /// exception, it first tries the next password from the files; when those run out, it tries
        /// the first password from APIHandler; if that also fails, it gives up with a status. Any
        /// password found is saved through APIHandler before returning.
        /// </summary>
        private bool isProceedAllowedRar(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            string temppass = "";
            outrar = rar;
            Unrar rarTest = new Unrar(rar.FullFilename);
            // A missing file skips the test and falls through to the success return.
            if (File.Exists(rar.FullFilename))
            {
                try
                {
                    bool first = true;
                    // A stored password means the archive is treated as protected from the start.
                    if (!string.IsNullOrEmpty(rar.Password))
                    {
                        rarTest.Password = rar.Password;
                        requiresPassword = true;
                    }
                    // Lets the archive reader ask for a password mid-test through the shared
                    // callback.
                    rarTest.PasswordRequired += unrar_PasswordRequired;
                    rar.RarStatus = CompressedFile.Status.testing;
                    // Controls retrying: each exception with a password sets it back to true and
                    // runs another Open and test.
                    bool run = true;
                    // Becomes true once the API passwords have been tried, so a second run-out
                    // gives up instead of asking again.
                    bool isAuto = false;
                    while (run)
                    {
                        try
                        {
                            rarTest.Open();
                            while (rarTest.ReadHeader())
                            {
                                if (!KeepAlive)
                                {
                                    rarTest.Close();
                                    return false;
                                }
                                if (first && SizeLimitEnabled)
                                {
                                    first = false;
                                    //get partition name of source
                                    string root = Root.Substring(0, Root.IndexOf("\\"));
                                    DriveInfo info = new DriveInfo(root);
                                    // Checks only the first entry's unpacked size against a 1 GB
                                    // margin. With 3,000,000,000 bytes free and a
                                    // 2,500,000,000-byte entry, 500,000,000 is left, which is
                                    // under 1,000,000,000, so the archive is refused. The status
                                    // stays testing, and run then marks it Password_Needed or
                                    // Invalid_Header.
                                    if ((info.AvailableFreeSpace - rarTest.CurrentFile.UnpackedSize) < 1000000000)
                                    {
                                        rarTest.Close();
                                        return false;
                                    }
                                }

                                rarTest.Test();
                                // Cleared after a successful entry test, so the outer loop ends
                                // once the headers are read without an exception.
                                run = false;
                            }
                        }
                        catch (Exception)
                        {
                            if (requiresPassword)
                            {
                                //check in passwordfile for a new password
                                rarTest.Password = returnNextPassword(rarTest);
                                temppass = rarTest.Password;
                                run = true;
                            }

                            // Gives up when no password is involved, or when the API candidates
                            // have already been tried and the files are exhausted.
                            if ((rarTest.Password == "unpackMonitorPasswordMissing" && isAuto) || !requiresPassword)
                            {
                                // A complete current entry means the failure came after a finished
                                // entry. Without a password involved this becomes
                                // ok_File_reset_Path_not_same, and with one it becomes
                                // Password_Needed. Any other failure is Invalid_Header.
                                if (rarTest.CurrentFile != null && rarTest.CurrentFile.PercentComplete == 100)
                                {
                                    if (!requiresPassword)
                                    {
                                        rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                                    }
                                    else if (requiresPassword)
                                    {
                                        rar.RarStatus = CompressedFile.Status.Password_Needed;
                                    }
                                    return false;
                                }
                                rar.RarStatus = CompressedFile.Status.Invalid_Header;
                                return false;
                            }
                            if (rarTest.Password == "unpackMonitorPasswordMissing")
                            {
                                //no more passwords avalible, we need to get that from the api if we got it
                                List<string> passes = APIHandler.APIHandler.GetPasswords(rar.Filename);
                                if (passes.Count > 0)
                                {
                                    rarTest.Password = passes[0];
                                    temppass = rarTest.Password;
                                }
                                isAuto = true;
                            }


                        }
                    }
                }
                catch (Exception e)
                {
                    if (UseDeveloperLog) ErrorLogger.noteError("Error in isProceedAllowedRar. Error: " + e.Message, ErrorLogger.LogType.File);
                }
                finally
                {
                    if (rarTest != null) rarTest.Close();
                }
            }
            if (!string.IsNullOrEmpty(temppass) || !string.IsNullOrEmpty(tempPassword))
            {
                // The password from the files or the API wins over the one from the callback. The
                // chosen value is stored on the archive and sent to SavePassword under its file
                // name.
                rar.Password = string.IsNullOrEmpty(temppass) ? tempPassword : temppass;
                APIHandler.APIHandler.SavePassword(rar.Password, rar.Filename);
            }
            //if we have not a proper password wait for it
            if (string.IsNullOrEmpty(rar.Password) && requiresPassword)
            {
                // A protected archive with no usable password is parked until a password can be
                // found.
                rar.RarStatus = CompressedFile.Status.Password_Needed;
                return false;
            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// Tests every entry of a ZIP archive in one pass, with no retry loop. Passwords come only
        /// from the stored value or the callback. After the loop, a protected archive without a
        /// password is refused as Password_Needed. A failure is classified by whether the current
        /// entry was complete.
        /// </summary>
        private bool isProceedAllowedZip(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            IDecompresser decomp = null;
            outrar = rar;
            if (File.Exists(rar.FullFilename))
            {

                // Created outside the try, so an unknown type throws to the caller.
                decomp = getFileDecompresser(rar);
                try
                {
                    bool first = true;
                    if (!string.IsNullOrEmpty(rar.Password))
                    {
                        decomp.Password = rar.Password;
                        requiresPassword = true;
                    }
                    decomp.PasswordRequired += unrar_PasswordRequired;
                    rar.RarStatus = CompressedFile.Status.testing;
                    decomp.Open();
                    while (decomp.ReadNext())
                    {
                        if (!KeepAlive)
                        {
                            decomp.Close();
                            return false;
                        }
                        if (first && SizeLimitEnabled)
                        {
                            first = false;
                            //get partition name of source
                            string root = Root.Substring(0, Root.IndexOf("\\"));
                            DriveInfo info = new DriveInfo(root);
                            // The same 1 GB free-space check as for RAR, applied to the first
                            // entry only.
                            if ((info.AvailableFreeSpace - decomp.CurrentFile.UnpackedSize) < 1000000000)
                            {
                                decomp.Close();
                                return false;
                            }
                        }
                        decomp.TestArchive();
                    }
                    // Refuses the archive when it is protected but the decompresser ended up with
                    // no password.
                    if (string.IsNullOrEmpty(decomp.Password) && requiresPassword)
                    {
                        rar.RarStatus = CompressedFile.Status.Password_Needed;
                        return false;
                    }
                }
                catch (Exception)
                {
                    // The same classification as the RAR path: a complete entry gives a reset or
                    // Password_Needed status, and anything else gives Invalid_Header.
                    if (decomp.CurrentFile != null && decomp.CurrentFile.PercentComplete == 100)
                    {
                        if (!requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                        }
                        else if (requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.Password_Needed;
                        }
                        return false;
                    }
                    rar.RarStatus = CompressedFile.Status.Invalid_Header;
                    return false;
                }
                finally
                {
                    if (decomp != null) decomp.Close();
                }

            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// The same single-pass procedure as isProceedAllowedZip, used for 7z archives.
        /// </summary>
        private bool isProceedAllowed7zip(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            IDecompresser decomp = null;
            outrar = rar;
            if (File.Exists(rar.FullFilename))
            {

                decomp = getFileDecompresser(rar);
                try
                {
                    bool first = true;
                    if (!string.IsNullOrEmpty(rar.Password))
                    {
                        decomp.Password = rar.Password;
                        requiresPassword = true;
                    }
                    decomp.PasswordRequired += unrar_PasswordRequired;
                    rar.RarStatus = CompressedFile.Status.testing;
                    decomp.Open();
                    while (decomp.ReadNext())
                    {
                        if (!KeepAlive)
                        {
                            decomp.Close();
                            return false;
                        }
                        if (first && SizeLimitEnabled)
                        {
                            first = false;
                            //get partition name of source
                            string root = Root.Substring(0, Root.IndexOf("\\"));
                            DriveInfo info = new DriveInfo(root);
                            if ((info.AvailableFreeSpace - decomp.CurrentFile.UnpackedSize) < 1000000000)
                            {
                                decomp.Close();
                                return false;
                            }
                        }
                        decomp.TestArchive();
                    }
                    if (string.IsNullOrEmpty(decomp.Password) && requiresPassword)
                    {
                        rar.RarStatus = CompressedFile.Status.Password_Needed;
                        return false;
                    }
                }
                catch (Exception)
                {
                    // Classifies the failure exactly as the ZIP tester does.
                    if (decomp.CurrentFile != null && decomp.CurrentFile.PercentComplete == 100)
                    {
                        if (!requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                        }
                        else if (requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.Password_Needed;
                        }
                        return false;
                    }
                    rar.RarStatus = CompressedFile.Status.Invalid_Header;
                    return false;
                }
                finally
                {
                    if (decomp != null) decomp.Close();
                }
            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// Opens the image and runs one whole-archive test, with no password or free-space
        /// handling. requiresPassword stays false here, so a failure can only yield
        /// ok_File_reset_Path_not_same or Invalid_Header.
        /// </summary>
        private bool isProceedAllowedIso(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            IDecompresser decomp = null;
            outrar = rar;
            if (File.Exists(rar.FullFilename))
            {
                decomp = getFileDecompresser(rar);
                try
                {
                    rar.RarStatus = CompressedFile.Status.testing;
                    decomp.Open();
                    //we do not supply password supportfor iso files right now
                    if (!KeepAlive)
                    {
                        decomp.Close();
                        return false;
                    }
                    decomp.TestArchive();
                }
                catch (Exception)
                {
                    if (decomp.CurrentFile != null && decomp.CurrentFile.PercentComplete == 100)
                    {
                        if (!requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                        }
                        else if (requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.Password_Needed;
                        }
                        return false;
                    }
                    rar.RarStatus = CompressedFile.Status.Invalid_Header;
                    return false;
                }
                finally
                {
                    if (decomp != null) decomp.Close();
                }
            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// The same single-test procedure as for ISO images, for the HJ type.
        /// </summary>
        private bool isProceedAllowedHjFiles(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            IDecompresser decomp = null;
            outrar = rar;
            if (File.Exists(rar.FullFilename))
            {
                decomp = getFileDecompresser(rar);
                try
                {
                    rar.RarStatus = CompressedFile.Status.testing;
                    decomp.Open();
                    if (!KeepAlive)
                    {
                        decomp.Close();
                        return false;
                    }
                    decomp.TestArchive();
                }
                catch (Exception)
                {
                    if (decomp.CurrentFile != null && decomp.CurrentFile.PercentComplete == 100)
                    {
                        if (!requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                        }
                        else if (requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.Password_Needed;
                        }
                        return false;
                    }
                    rar.RarStatus = CompressedFile.Status.Invalid_Header;
                    return false;
                }
                finally
                {
                    if (decomp != null) decomp.Close();
                }
            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// The same single-test procedure as for ISO images, for Tar archives.
        /// </summary>
        private bool isProceedAllowedTarFiles(CompressedFile rar, out CompressedFile outrar)
        {
            requiresPassword = false;
            IDecompresser decomp = null;
            outrar = rar;
            if (File.Exists(rar.FullFilename))
            {
                decomp = getFileDecompresser(rar);
                try
                {
                    rar.RarStatus = CompressedFile.Status.testing;
                    decomp.Open();
                    if (!KeepAlive)
                    {
                        decomp.Close();
                        return false;
                    }
                    decomp.TestArchive();
                }
                catch (Exception)
                {
                    if (decomp.CurrentFile != null && decomp.CurrentFile.PercentComplete == 100)
                    {
                        if (!requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.ok_File_reset_Path_not_same;
                        }
                        else if (requiresPassword)
                        {
                            rar.RarStatus = CompressedFile.Status.Password_Needed;
                        }
                        return false;
                    }
                    rar.RarStatus = CompressedFile.Status.Invalid_Header;
                    return false;
                }
                finally
                {
                    if (decomp != null) decomp.Close();
                }
            }
            outrar = rar;
            return true;
        }

        /// <summary>
        /// deleteIndex is in ascending order, and each removal shifts later entries down by one, so
        /// index i is reduced by i. With [A,B,C,D] and indexes [1,3], B is removed first, then
        /// index 3-1=2 removes D, leaving [A,C]. ListChanged is raised after the lock is released.
        /// </summary>
        private void deleteFiles(List<int> deleteIndex)
        {
            if (DeleteFilesFromList)
            {
                listSemaphore.WaitOne();
                try
                {
                    for (int i = 0; i < deleteIndex.Count; i++)
                    {
                        rarList.RemoveAt(deleteIndex[i] - i);
                    }
                }
                finally
                {
                    listSemaphore.Release();
                }
                if (deleteIndex.Count > 0)
                {
                    if (ListChanged != null) ListChanged(rarList);
                }
            }
        }
        
        /// <summary>
        /// Builds the list of source files for the archive's type, then removes each existing one
        /// according to DeleteFileMode. An error on one file is logged and the rest continue. An
        /// error while building the list returns false; otherwise the result is true.
        /// </summary>
        private bool deleteRarFilesFromHD(CompressedFile rar)
        {
            try
            {
                if (DeleteRarFiles)
                {
                    List<string> tempDeleteList = new List<string>();
                    //check if rar file exist
                    if (rar.FileType == CompressedFile.Filetype.Rar)
                    {
                        Unrar rarObj = new Unrar(rar.FullFilename);
                        if (!string.IsNullOrEmpty(rar.Password))
                        {
                            rarObj.Password = rar.Password;
                        }
                        rarObj.Open();
                        // Each header's ArcNameW is added, so every volume file named by the
                        // archive's headers is deleted, not only the first.
                        while (rarObj.ReadHeader())
                        {
                            if(!string.IsNullOrEmpty(rarObj.header.ArcNameW)) tempDeleteList.Add(rarObj.header.ArcNameW);
                            rarObj.Skip();
                        }
                        rarObj.Close();
                    }
                    else if (rar.FileType == CompressedFile.Filetype.Zip)
                    {
                        tempDeleteList.Add(rar.FullFilename);
                    }
                    else if (rar.FileType == CompressedFile.Filetype.Z7Zip)
                    {
                        tempDeleteList.Add(rar.FullFilename);
                    }
                    else if (rar.FileType == CompressedFile.Filetype.ISO)
                    {
                        tempDeleteList.Add(rar.FullFilename);
                    }
                    else if (rar.FileType == CompressedFile.Filetype.HJ)
                    {
                        HJFiles hj = new HJFiles(rar.FullFilename);
                        // HJ archives supply their own list of files to delete.
                        tempDeleteList.AddRange(hj.readFilenames());
                    }
                    else if (rar.FileType == CompressedFile.Filetype.Tar)
                    {
                        tempDeleteList.Add(rar.FullFilename);
                        // "x.tar.gz" also deletes "x.tar". For "x.tar" the replace changes
                        // nothing, and the repeated path fails the File.Exists check the second
                        // time.
                        tempDeleteList.Add(rar.FullFilename.Replace(".tar.gz", ".tar"));
                    }

                    foreach (var file in tempDeleteList)
                    {
                        try
                        {

                            if (File.Exists(file))
                            {
                                switch (DeleteFileMode)
                                {
                                    case DeleteMode.Delete:
                                        File.Delete(file);
                                        break;
                                    case DeleteMode.RecycleBin:
                                        // Sends the file to the recycle bin, showing only error
                                        // dialogs.
                                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file,
                                                                                           Microsoft.VisualBasic.FileIO.
                                                                                               UIOption.
                                                                                               OnlyErrorDialogs,
                                                                                           Microsoft.VisualBasic.FileIO.
                                                                                               RecycleOption.
                                                                                               SendToRecycleBin);
                                        break;
                                    case DeleteMode.Directory:
                                        //check if dir exist
                                        if (!Directory.Exists(Root + "\\UM_DELETED"))
                                        {
                                            // Files moved here are skipped by isFileUnpackAble
                                            // because their path contains UM_DELETED.
                                            Directory.CreateDirectory(Root + "\\UM_DELETED");
                                        }
                                        // Takes the name after the last backslash, so
                                        // "C:\in\a.rar" becomes "a.rar". A name already in
                                        // UM_DELETED makes File.Move throw, and the error is
                                        // logged below.
                                        string tempfile = file.Substring(file.LastIndexOf(@"\") + 1,
                                                                         file.Length - (file.LastIndexOf(@"\") + 1));

                                        File.Move(file, Root + "\\UM_DELETED\\" + tempfile);
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException("Unknown DeleteMode type");
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            if (UseLogging)
                            {
                                if(UseDeveloperLog)
                                    ErrorLogger.noteError("Monitor.deleteRarFilesFromHD: " + e.Message,
                                                          ErrorLogger.LogType.File, SaveInformationInDb);
                                else
                                    ErrorLogger.noteError("Not able to delete file: " + rar.FullFilename, ErrorLogger.LogType.FileOnly,
                                                          SaveInformationInDb);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (UseLogging) ErrorLogger.noteError("Monitor.Exception in deleteRarFilesFromHD:" + e.Message, ErrorLogger.LogType.File, SaveInformationInDb);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wakes the scan thread. It stops the timer and detaches itself so the next wait attaches
        /// exactly one handler. The sender and event arguments are not used, which lets ScanNow
        /// pass nulls.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            timer.Elapsed -= timer_Elapsed;
            try
            {
                // Throws SemaphoreFullException when the semaphore is already released and run has
                // not waited yet, for example after two ScanNow calls during one pass. That case
                // is only logged.
                runSemaphore.Release();
            }
            catch (Exception ex)
            {
                if (UseLogging) ErrorLogger.noteError("Timer_Elapsed: " + ex.Message, ErrorLogger.LogType.File, SaveInformationInDb);
            }
        }

        /// <summary>
        /// Marks the file as done in rarListFound, adding it if absent, so scans skip it and run
        /// ignores it. It also removes it from rarList and triggers a scan. Matching uses Filename
        /// only. The unpack folder given is the file's own folder: "C:\in\a.rar" gives "C:\in". A
        /// path with no backslash makes Substring throw, and the method returns false.
        /// </summary>
        public bool banFile(string fullFileName)
        {
            try
            {
                listSemaphore.WaitOne();
                CompressedFile newFile = new CompressedFile(new FileInfo(fullFileName),
                                                            fullFileName.Substring(0, fullFileName.LastIndexOf('\\')),
                                                            MonitorID);
                newFile.RarStatus = CompressedFile.Status.done;
                bool fileExist = false;
                foreach (var file in rarListFound)
                {
                    if (file.Filename == newFile.Filename)
                    {
                        // Every entry with the same name is marked, not only the first.
                        file.RarStatus = CompressedFile.Status.done;
                        fileExist = true;
                    }
                }
                if (!fileExist) rarListFound.Add(newFile);

                //remove file if it is in rarList, else we try to scan it
                int currentElement = 0;
                fileExist = false;
                foreach (var file in rarList)
                {
                    if (file.Filename == newFile.Filename)
                    {
                        fileExist = true;
                        break;
                    }
                    currentElement++;
                }
                // Only the first matching pending entry is removed.
                if (fileExist) rarList.RemoveAt(currentElement);
                // Only releases runSemaphore, so calling it while holding the list lock cannot
                // deadlock. The woken run waits in LookForObjects until this method's finally
                // releases the lock.
                ScanNow();
                return true;
            }
            catch (Exception e)
            {
                if(UseLogging && UseDeveloperLog)
                    ErrorLogger.noteError(@"Monitor.banFile: unable to add file to rarListFound, file was: " + fullFileName + @", error msg: " + e.Message, ErrorLogger.LogType.File, SaveInformationInDb);
                return false;
            }
            finally
            {
                listSemaphore.Release();
            }
        }

        /// <summary>
        /// Removes the first rarListFound entry whose full path equals the argument, so the next
        /// scan rediscovers the file and queues it again. With no match, currentElement equals
        /// Count and RemoveAt throws ArgumentOutOfRangeException, which is logged, and the method
        /// returns false.
        /// </summary>
        public bool unbanFile(string fullFileName)
        { 
            try
            {
                listSemaphore.WaitOne();
                int currentElement = 0;
                foreach (var file in rarListFound)
                {
                    if (file.FullFilename == fullFileName) break;
                    currentElement++;
                }
                rarListFound.RemoveAt(currentElement);

                ScanNow();
                return true;
            }
            catch (Exception e)
            {
                if (UseLogging && UseDeveloperLog)
                    ErrorLogger.noteError(@"Monitor.banFile: unable to remove file to rarListFound, file was: " + fullFileName + @", error msg: " + e.Message, ErrorLogger.LogType.File, SaveInformationInDb);
                return false;
            }
            finally
            {
                listSemaphore.Release();
            }
        }

        /// <summary>
        /// Triggers a scan now through the timer handler. If run is mid-pass, the release stays
        /// pending and the next wait returns immediately.
        /// </summary>
        public void ScanNow()
        {
            timer_Elapsed(null, null);
        }
    }
}
