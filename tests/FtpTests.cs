/*
 * Runs one unpack through the monitor with an FTP target served by a local pyftpdlib server. It
 * checks that the unpacked files arrive under the server's home folder and that no TmpFtp folder
 * is left in the watched folder.
 */
using System;
using System.IO;
using NorleTec_Production.FTP;
using Xunit;

public class FtpTests
{
    [Fact]
    public void Monitor_with_an_FtpHost_uploads_the_unpacked_files_and_removes_TmpFtp()
    {
        using (TestMonitor t = new TestMonitor())
        {
            // Creating ftp/incoming and taking its parent gives the server's root with the upload
            // folder already there; UnpackFolder below is that folder as an FTP path under the
            // root.
            string home = Directory.CreateDirectory(Path.Combine(t.Folder, "ftp", "incoming")).Parent.FullName;
            // The -w flag gives the user write access, which the upload needs.
            using (Server server = new Server("/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p {port} -u uploader -P pw -w -d " + home))
            {
                t.Monitor.UnpackFolder = "/incoming/";
                t.Monitor.FTPHost = new FtpHost("127.0.0.1", server.Port, "uploader", "pw");
                t.Put("Rar.rar");

                Assert.Single(t.Scan());

                // The sizes are those of files inside Rar.rar, and the Cyrillic name shows that a
                // non-ASCII file name survives the upload.
                Assert.Equal(45056, new FileInfo(Path.Combine(home, "incoming/exe/test.exe")).Length);
                Assert.Equal(15498, new FileInfo(Path.Combine(home, "incoming/тест.txt")).Length);
                Assert.False(Directory.Exists(Path.Combine(t.Watched, "TmpFtp")));
            }
        }
    }
}
