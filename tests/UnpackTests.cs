/*
 * Checks, format by format, that the monitor finds one archive, unpacks it into the unpack folder
 * and marks it done. It also covers the cases where the monitor must wait for missing parts, needs
 * a password, can't write a file, or meets a bad checksum. Archives are either copied from the
 * shared test data by TestMonitor.Put or built in the watched folder by Archives. Sizes expected
 * for test-data entries are those of the files inside those archives.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Configuration;
using FileHolder;
using NorleTec;
using Xunit;

public class UnpackTests
{
    /// <summary>
    /// 50000 bytes of i*7 cut to a byte; split at 20000 per part this gives .001 and .002 of 20000
    /// bytes each and .003 of 10000.
    /// </summary>
    static readonly byte[] data = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();

    [Theory]
    [InlineData("rar", "тест.txt", 15498)]
    [InlineData("multi-volume rar", "exe/test.exe", 45056)]
    [InlineData("zip", "docs/readme.txt", 9)]
    [InlineData("7z", "two.txt", 12)]
    [InlineData("iso", "disc/info.txt", 9)]
    [InlineData("hjsplit", "movie.bin", 50000)]
    [InlineData("tar", "docs/readme.txt", 9)]
    [InlineData("tar.gz", "docs/readme.txt", 9)]
    public void Monitor_unpacks_each_format_into_the_unpack_folder(string format, string expected, long size)
    {
        using (TestMonitor t = new TestMonitor())
        {
            string watched = t.Watched + "/";
            switch (format)
            {
                case "rar": t.Put("Rar.rar"); break;
                // The six volumes are listed as one archive, as the Single check below requires.
                case "multi-volume rar": for (int i = 1; i <= 6; i++) t.Put("Rar.multi.part0" + i + ".rar"); break;
                case "zip": Archives.Zip(watched + "docs.zip", "docs/readme.txt", "hello zip"); break;
                case "7z": t.Put("Plain.7z"); break;
                // The backslash puts info.txt in a disc folder on the image, and the file is
                // unpacked as disc/info.txt.
                case "iso": Archives.Iso(watched + "disc.iso", "disc\\info.txt", "hello iso"); break;
                // The set is named movie.bin, so joining it gives a file of that name holding all
                // 50000 bytes.
                case "hjsplit": Archives.Split(watched + "movie.bin", data, 20000); break;
                case "tar": Archives.Tar(watched + "docs.tar", "docs/readme.txt", "hello tar", false); break;
                case "tar.gz": Archives.Tar(watched + "docs.tar.gz", "docs/readme.txt", "hello tgz", true); break;
            }

            // A multi-part set counts as one found archive.
            CompressedFile found = Assert.Single(t.Scan());

            Assert.Equal(CompressedFile.Status.done, found.RarStatus);
            Assert.Equal(size, new FileInfo(Path.Combine(t.Unpack, expected)).Length);
        }
    }

    [Fact]
    public void Rar_set_with_a_missing_volume_is_listed_once_it_is_whole()
    {
        using (TestMonitor t = new TestMonitor())
        {
            for (int i = 1; i <= 3; i++) t.Put("Rar.multi.part0" + i + ".rar");
            // While volumes 4 to 6 are missing, the set isn't listed at all; the next scan after
            // they arrive lists it and unpacks it.
            Assert.Empty(t.Scan());

            for (int i = 4; i <= 6; i++) t.Put("Rar.multi.part0" + i + ".rar");
            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.Scan()).RarStatus);
            Assert.Equal(40372, new FileInfo(Path.Combine(t.Unpack, "jpg/test.jpg")).Length);
        }
    }

    [Fact]
    public void Hjsplit_set_with_a_short_part_before_the_last_waits()
    {
        using (TestMonitor t = new TestMonitor())
        {
            Archives.Split(t.Watched + "/movie.bin", data, 20000);
            // Part .002 is replaced by 100 bytes, so a part before the last is shorter than .001;
            // the set counts as unfinished and isn't listed.
            File.WriteAllBytes(t.Watched + "/movie.bin.002", data.Take(100).ToArray());
            Assert.Empty(t.Scan());
            Assert.False(File.Exists(Path.Combine(t.Unpack, "movie.bin")));
        }
    }

    [Theory]
    [InlineData("password.txt beside the archive", "test\n")]
    [InlineData("PasswordPath list after a wrong line", "wrong\ntest\n")]
    public void Encrypted_rar_is_unpacked_with_a_listed_password(string source, string lines)
    {
        using (TestMonitor t = new TestMonitor())
        {
            // In one case the list is password.txt beside the archive. In the other it is the
            // PasswordPath file, where the wrong first line is tried before "test".
            string list = source.StartsWith("password.txt") ? Path.Combine(t.Watched, "password.txt") : Path.Combine(t.Folder, "passwords.txt");
            File.WriteAllText(list, lines);
            // PasswordPath is set in both cases; in the first case no file exists at that path.
            t.Monitor.PasswordPath = Path.Combine(t.Folder, "passwords.txt");
            t.Put("Rar.encrypted_filesOnly.rar", "secret.rar");

            CompressedFile found = Assert.Single(t.Scan());

            Assert.Equal(CompressedFile.Status.done, found.RarStatus);
            Assert.Equal("test", found.Password);
            Assert.Equal(45056, new FileInfo(Path.Combine(t.Unpack, "exe/test.exe")).Length);
        }
    }

    [Fact]
    public void Encrypted_zip_with_no_password_is_Password_Needed()
    {
        using (TestMonitor t = new TestMonitor())
        {
            Archives.Zip(t.Watched + "/locked.zip", "inside.txt", "hidden", "pw");

            Assert.Equal(CompressedFile.Status.Password_Needed, Assert.Single(t.Scan()).RarStatus);
            Assert.False(File.Exists(Path.Combine(t.Unpack, "inside.txt")));
        }
    }

    [Fact]
    public void Encrypted_7z_is_unpacked_once_a_caller_sets_its_password()
    {
        using (TestMonitor t = new TestMonitor())
        {
            t.Put("Secret.7z");
            CompressedFile found = Assert.Single(t.Scan());
            Assert.Equal(CompressedFile.Status.Password_Needed, found.RarStatus);

            // Setting the password on the listed CompressedFile is enough, because the next scan
            // retries the archive with it.
            found.Password = "secret7z";
            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.Scan()).RarStatus);
            Assert.Equal("first file\n", File.ReadAllText(Path.Combine(t.Unpack, "one.txt")));
        }
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("iso")]
    [InlineData("tar")]
    [InlineData("hjsplit")]
    public void An_archive_whose_file_cannot_be_written_is_not_done(string format)
    {
        using (TestMonitor t = new TestMonitor())
        {
            string watched = t.Watched + "/";
            // A folder sitting where movie.bin would go stops every format from writing that
            // entry, so each ends as ok_File_reset_Path_not_same instead of done.
            Directory.CreateDirectory(Path.Combine(t.Unpack, "movie.bin"));
            switch (format)
            {
                case "zip": Archives.Zip(watched + "movie.zip", "movie.bin", "zip"); break;
                case "iso": Archives.Iso(watched + "movie.iso", "movie.bin", "iso"); break;
                case "tar": Archives.Tar(watched + "movie.tar", "movie.bin", "tar", false); break;
                case "hjsplit": Archives.Split(watched + "movie.bin", data, 20000); break;
            }

            Assert.Equal(CompressedFile.Status.ok_File_reset_Path_not_same, Assert.Single(t.Scan()).RarStatus);
        }
    }

    [Fact]
    public void Unpacker_tries_a_zip_with_a_bad_crc_once_more_and_fails()
    {
        using (TestMonitor t = new TestMonitor())
        {
            string zip = t.Watched + "/bad.zip";
            // Stored without compression, so the text appears as-is in the file's bytes and can be
            // found and changed.
            using (Ionic.Zip.ZipFile z = new Ionic.Zip.ZipFile { CompressionLevel = Ionic.Zlib.CompressionLevel.None })
            {
                z.AddEntry("bad.txt", "hello zip");
                z.Save(zip);
            }
            byte[] bytes = File.ReadAllBytes(zip);
            // The first letter of the stored text is replaced, so the entry's data no longer
            // matches its CRC.
            bytes[Encoding.GetEncoding(28591).GetString(bytes).IndexOf("hello zip")] = (byte)'j';
            File.WriteAllBytes(zip, bytes);
            Unpacker unpacker = new Unpacker(new CompressedFile(new FileInfo(zip), t.Unpack, 0)) { UseOverwrite = true };

            Task<bool> unpack = Task.Run(() => unpacker.Unpack());
            Assert.True(unpack.Wait(20000), "the unpacker did not stop");
            // The second try fails the same way, and Unpack returns false.
            Assert.False(unpack.Result);
        }
    }

    [Fact]
    public void An_archive_whose_name_begins_a_found_archives_name_is_unpacked_too()
    {
        using (TestMonitor t = new TestMonitor())
        {
            Archives.Zip(t.Watched + "/movie2.zip", "movie2.txt", "2");
            t.Scan();
            // "movie" is the start of the already found "movie2"; the new archive must still be
            // listed on its own.
            Archives.Zip(t.Watched + "/movie.zip", "movie.txt", "1");

            // Both archives are in the list, and the new one is unpacked.
            Assert.Equal(2, t.Scan().Length);
            Assert.Equal("1", File.ReadAllText(Path.Combine(t.Unpack, "movie.txt")));
        }
    }
}
