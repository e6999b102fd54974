/*
 * Drives a real monitor through TestMonitor to check how its options decide whether and where
 * archives are unpacked. The options covered are filters, sub-folder scans, overwrite, deleting
 * the source volumes, nested archives, media files, banning, recovery after a scan error, saving
 * and reloading, logging, and the scan thread. Each test puts files in its watched folder, runs
 * scans and waits for each one, then checks the files on disk and the found list. That list
 * persists across scans, so a later scan sees what earlier ones found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Configuration;
using FileHolder;
using Filters;
using NorleTec;
using NorleTec_Production.FTP;
using Xunit;
using Monitor = NorleTec.Monitor;

public class MonitorOptionTests
{
    static string Read(string path)
    {
        return File.ReadAllText(path);
    }

    [Fact]
    public void Filters_send_a_matching_archive_to_their_destination_and_others_to_the_unpack_folder()
    {
        using (TestMonitor t = new TestMonitor())
        {
            // The filter destinations sit in the test folder, outside both the watched and the
            // unpack folders, so an archive sent to the wrong place shows up in the unpack folder
            // instead.
            string dest = t.Folder + "/";
            t.Monitor.Filters.Add(new Filter(Filter.Method.Regex, "^movie", dest + "movies", "regex"));
            // There are two terms here: "ries" matches series.zip, and none of the four names
            // contains "x".
            t.Monitor.Filters.Add(new Filter(Filter.Method.StringContains, "x;ries", dest + "series", "contains"));
            t.Monitor.Filters.Add(new Filter(Filter.Method.StringEquals, "music.zip", dest + "music", "equals"));
            foreach (string name in new[] { "movies", "series", "music", "other" })
            {
                Archives.Zip(t.Watched + "/" + name + ".zip", name + ".txt", name);
            }

            // All four archives are done; other.zip matches no filter and goes to the unpack
            // folder.
            Assert.Equal(4, t.Scan().Count(f => f.RarStatus == CompressedFile.Status.done));

            Assert.Equal("movies", Read(dest + "movies/movies.txt"));
            Assert.Equal("series", Read(dest + "series/series.txt"));
            Assert.Equal("music", Read(dest + "music/music.txt"));
            Assert.Equal("other", Read(t.Unpack + "/other.txt"));
        }
    }

    [Fact]
    public void SubFolderScan_SeparateFolders_and_SubTree_place_the_files_by_archive_name_and_folder()
    {
        using (TestMonitor t = new TestMonitor())
        {
            t.Monitor.UseSeparateFolders = true;
            t.Monitor.UseSubTree = true;
            Directory.CreateDirectory(t.Watched + "/shows/new");
            Archives.Zip(t.Watched + "/shows/new/pilot.zip", "pilot.txt", "pilot");
            // While UseSubFolderScan is off, an archive two folders down isn't found at all.
            Assert.Empty(t.Scan());

            t.Monitor.UseSubFolderScan = true;
            Assert.Single(t.Scan());

            // SubTree keeps the archive's folder path under the unpack folder, and SeparateFolders
            // adds a folder named after the archive, extension included.
            Assert.Equal("pilot", Read(t.Unpack + "/shows/new/pilot.zip/pilot.txt"));
        }
    }

    [Theory]
    [InlineData(true, "new")]
    [InlineData(false, "old")]
    public void A_zip_whose_files_exist_is_unpacked_again_only_with_UseOverwrite(bool overwrite, string expected)
    {
        using (TestMonitor t = new TestMonitor())
        {
            t.Monitor.UseOverwrite = overwrite;
            // This file already exists at the archive's target.
            File.WriteAllText(t.Unpack + "/notes.txt", "old");
            Archives.Zip(t.Watched + "/notes.zip", "notes.txt", "new");

            CompressedFile found = Assert.Single(t.Scan());

            // Without overwrite, the existing file stops the unpack: the status becomes
            // ok_File_reset_Path_not_same and "old" stays. With overwrite, the archive is done and
            // the file holds "new".
            Assert.Equal(overwrite ? CompressedFile.Status.done : CompressedFile.Status.ok_File_reset_Path_not_same, found.RarStatus);
            Assert.Equal(expected, Read(t.Unpack + "/notes.txt"));
        }
    }

    [Theory]
    [InlineData(DeleteMode.Delete)]
    [InlineData(DeleteMode.RecycleBin)]
    [InlineData(DeleteMode.Directory)]
    public void DeleteRarFiles_removes_every_volume_and_part_in_the_settings_mode(DeleteMode mode)
    {
        // Exactly one delete mode is on per case, and DeleteRarFileFromListAfterUnpacking drops
        // finished archives from the found list.
        StandardMonitorSettings settings = new StandardMonitorSettings
        {
            DeleteRarFileFromListAfterUnpacking = true,
            PermanentDeleteFiles = mode == DeleteMode.Delete,
            MoveToRecycleBin = mode == DeleteMode.RecycleBin,
            CustomDeleteFiles = mode == DeleteMode.Directory,
        };
        using (TestMonitor t = new TestMonitor(settings))
        {
            List<CompressedFile> reported = null;
            // Keeps a copy of the last list the monitor reported.
            t.Monitor.ListChanged += list => reported = list.ToList();
            t.Monitor.DeleteRarFiles = true;
            // Six RAR volumes, plus two HJSplit parts (30000 bytes at 20000 per part gives .001
            // and .002), make eight files in all.
            for (int i = 1; i <= 6; i++) t.Put("Rar.multi.part0" + i + ".rar");
            Archives.Split(t.Watched + "/movie.bin", new byte[30000], 20000);

            // Finished archives are removed from the list, so the scan reports nothing.
            Assert.Empty(t.Scan());

            Assert.Empty(reported);
            Assert.True(File.Exists(t.Unpack + "/movie.bin") && File.Exists(t.Unpack + "/exe/test.exe"));
            // Every volume and part is gone from the watched folder in each mode. GetFiles lists
            // only the top folder, so a UM_DELETED subfolder isn't counted here.
            Assert.Empty(Directory.GetFiles(t.Watched));
            string[] moved = Directory.Exists(t.Watched + "/UM_DELETED") ? Directory.GetFiles(t.Watched + "/UM_DELETED") : new string[0];
            // In Directory mode all eight files (6 volumes + 2 parts) are moved into UM_DELETED;
            // the other modes move none there.
            Assert.Equal(mode == DeleteMode.Directory ? 8 : 0, moved.Length);
        }
    }

    [Fact]
    public void UnpackSubFiles_moves_an_inner_archive_where_the_next_scan_unpacks_it()
    {
        using (TestMonitor t = new TestMonitor())
        {
            t.Monitor.UnpackSubFiles = true;
            Archives.Zip(t.Folder + "/inner.zip", "deep.txt", "deep");
            // The outer zip is built directly so that inner.zip is an entry of it, not a file in
            // the watched folder.
            using (Ionic.Zip.ZipFile outer = new Ionic.Zip.ZipFile())
            {
                outer.AddEntry("inner.zip", File.ReadAllBytes(t.Folder + "/inner.zip"));
                outer.Save(t.Watched + "/outer.zip");
            }

            // With UnpackSubFiles on, the first scan puts the inner archive into the watched
            // folder instead of the unpack folder.
            t.Scan();
            Assert.True(File.Exists(t.Watched + "/inner.zip"));
            Assert.False(File.Exists(t.Unpack + "/inner.zip"));

            // The second scan also finds inner.zip, so the list holds both archives, and the inner
            // text lands in the unpack folder.
            Assert.Equal(2, t.Scan().Length);
            Assert.Equal("deep", Read(t.Unpack + "/deep.txt"));
        }
    }

    [Theory]
    [InlineData("move", 0, true)]
    [InlineData("copy", 0, false)]
    [InlineData("move over size", 3, true)]
    public void Media_files_are_moved_or_copied_to_the_unpack_folder(string how, int sizeInMb, bool movedAway)
    {
        using (TestMonitor t = new TestMonitor())
        {
            t.Monitor.MediaFiles.Add(".mkv");
            t.Monitor.MoveMediaFiles = how.StartsWith("move");
            t.Monitor.CopyVideoFiles = how == "copy";
            // With UseMediaSize on, MediaSize 1 acts as a threshold: the 3 MiB + 10 byte clip
            // passes it and the 10-byte file doesn't. With UseMediaSize off, both files are taken.
            t.Monitor.UseMediaSize = sizeInMb > 0;
            t.Monitor.MediaSize = 1;
            // When sizeInMb is 0, the clip is only 10 bytes.
            File.WriteAllBytes(t.Watched + "/clip.mkv", new byte[sizeInMb * 1048576 + 10]);
            File.WriteAllBytes(t.Watched + "/small.mkv", new byte[10]);

            t.Scan();

            Assert.True(File.Exists(t.Unpack + "/clip.mkv"));
            // A moved clip is gone from the watched folder; a copied one stays there.
            Assert.NotEqual(movedAway, File.Exists(t.Watched + "/clip.mkv"));
            Assert.Equal(sizeInMb == 0, File.Exists(t.Unpack + "/small.mkv"));
        }
    }

    [Fact]
    public void Banned_and_done_archives_are_passed_over_until_unbanned_or_reset()
    {
        using (TestMonitor t = new TestMonitor())
        {
            // The first Scan starts the monitor, so later calls only ask for another scan.
            Assert.Empty(t.Scan());
            Archives.Zip(t.Watched + "/later.zip", "later.txt", "later");
            // The full name uses a backslash separator; this is the form banFile and unbanFile are
            // given here.
            string fullName = t.Watched + "\\later.zip";

            Assert.True(t.Monitor.banFile(fullName));
            // banFile starts a scan of its own, so the test only waits for it; the banned archive
            // is passed over.
            Assert.Empty(t.WaitScan());
            Assert.False(File.Exists(t.Unpack + "/later.txt"));

            Assert.True(t.Monitor.unbanFile(fullName));
            // unbanFile likewise starts a scan, and that scan unpacks the archive.
            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.WaitScan()).RarStatus);
            File.Delete(t.Unpack + "/later.txt");
            // A done archive stays in the found list and is skipped, so the deleted output isn't
            // written again.
            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.Scan()).RarStatus);
            Assert.False(File.Exists(t.Unpack + "/later.txt"));

            // Clearing the found list makes the next scan treat later.zip as new and unpack it
            // again.
            t.Monitor.resetFoundList();
            Assert.Empty(t.Monitor.GetListObjects());
            Assert.Single(t.Scan());
            Assert.True(File.Exists(t.Unpack + "/later.txt"));
        }
    }

    [Fact]
    public void A_scan_of_a_removed_watched_folder_fails_once_and_the_next_scan_works()
    {
        using (TestMonitor t = new TestMonitor(new StandardMonitorSettings { UseDeveloperLog = true }))
        {
            Assert.Empty(t.Scan());
            Directory.Delete(t.Watched);
            // The scan fails on the missing folder. Its log line is checked after a fixed
            // one-second pause rather than through ScanDone.
            t.Monitor.ScanNow();
            Thread.Sleep(1000);
            // Exactly one Run error naming this test's folder, so the failure is logged once.
            Assert.Single(File.ReadAllLines(ErrorLogger.LogFile), line => line.Contains("Monitor.Run: ") && line.Contains(t.Watched));

            Directory.CreateDirectory(t.Watched);
            Archives.Zip(t.Watched + "/back.zip", "back.txt", "back");
            // The monitor keeps running after the error: once the folder is back, the next scan
            // unpacks normally.
            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.Scan()).RarStatus);
        }
    }

    [Fact]
    public void A_monitor_saved_and_loaded_again_resumes_its_unfinished_archives_only()
    {
        using (TestMonitor t = new TestMonitor())
        {
            Archives.Zip(t.Watched + "/done.zip", "done.txt", "done");
            t.Scan();
            // done.zip is finished; its output is deleted so that any second unpack would be
            // visible.
            File.Delete(t.Unpack + "/done.txt");
            string dest = t.Folder + "/kept";
            t.Monitor.Filters.Add(new Filter(Filter.Method.StringContains, "keep", dest, "keep"));
            // An FTP host is set so that it becomes part of the saved state; the test starts no
            // server for it.
            t.Monitor.FTPHost = new FtpHost("127.0.0.1", 21, "user", "pw");
            Archives.Zip(t.Watched + "/keep.zip", "keep.txt", "kept");
            // This finds keep.zip, so the saved monitor holds one finished archive and one that is
            // not yet unpacked.
            t.Monitor.LookForObjects();
            MemoryStream saved = new MemoryStream();
            // Snapshots the whole monitor, including its filters, FTP host and found list.
            new BinaryFormatter().Serialize(saved, t.Monitor);
            saved.Position = 0;
            // Turning KeepAlive off and then calling ScanNow ends the first monitor's loop, so
            // only the loaded copy runs.
            t.Monitor.KeepAlive = false;
            t.Monitor.ScanNow();

            Monitor loaded = (Monitor)new BinaryFormatter().Deserialize(saved);
            loaded.Loaded = true;
            // Hooks the loaded monitor's ScanDone to the same wait event, so WaitScan waits on the
            // loaded monitor.
            t.Use(loaded);
            loaded.Start();

            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.WaitScan()).RarStatus);
            Assert.Equal("kept", Read(dest + "/keep.txt"));
            // done.txt stays deleted, so the archive that was finished before saving is not
            // unpacked again.
            Assert.False(File.Exists(t.Unpack + "/done.txt"));
            Assert.False(Directory.Exists(t.Watched + "/TmpFtp"));
        }
    }

    [Fact]
    public void Logging_options_write_the_monitors_and_the_unpackers_notes()
    {
        using (TestMonitor t = new TestMonitor(new StandardMonitorSettings { UseLogging = true, UseDeveloperLog = true }))
        {
            // A file already at the join target makes the HJSplit unpack fail, and that failure is
            // what writes the "Unpacking HjFiles" note.
            File.WriteAllText(t.Unpack + "/movie.bin", "already here");
            Archives.Split(t.Watched + "/movie.bin", new byte[30000], 20000);
            // The log file is shared by all tests, so only the part written after this length is
            // checked.
            long before = File.Exists(ErrorLogger.LogFile) ? new FileInfo(ErrorLogger.LogFile).Length : 0;

            t.Scan();

            string notes = Read(ErrorLogger.LogFile).Substring((int)before);
            Assert.Contains("Searching for objects", notes);
            Assert.Contains("Unpacking HjFiles: ", notes);
        }
    }

    [Fact]
    public void UnpackAsync_unpacks_a_rar_into_the_unpack_directory_or_else_its_root()
    {
        using (TestMonitor t = new TestMonitor())
        {
            string rar = t.Put("Rar.rar");
            new Unpacker(new CompressedFile(new FileInfo(rar), t.Unpack, 0)).UnpackAsync();
            // With an empty unpack directory, the files go to the archive's own folder, as the
            // second assert shows.
            new Unpacker(new CompressedFile(new FileInfo(rar), "", 0)).UnpackAsync();

            Assert.Equal(45056, new FileInfo(t.Unpack + "/exe/test.exe").Length);
            Assert.Equal(45056, new FileInfo(t.Watched + "/exe/test.exe").Length);
        }
    }

    [Fact]
    public void Start_runs_the_monitor_on_a_named_background_thread()
    {
        using (TestMonitor t = new TestMonitor())
        {
            Thread thread = null;
            // ListChanged is raised on the monitor's thread, so this captures that thread.
            t.Monitor.ListChanged += list => thread = Thread.CurrentThread;

            t.Scan();

            Assert.Equal("monitor: " + t.Monitor.MonitorID, thread.Name);
            // A background thread doesn't keep the process alive once the foreground threads end.
            Assert.True(thread.IsBackground);
        }
    }
}
