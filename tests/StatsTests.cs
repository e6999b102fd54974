/*
 * Tests APIHandler's calls, ErrorLogger's option to save notes to the server, and the monitor's
 * use of server passwords, all against a local stub stats server that keeps its records in a JSON
 * file. Api.client's proxy is pointed at the stub so the handler's https requests reach it. The
 * certificate callback accepts only the certificate read from stats.crt in the test folder, and it
 * records that it ran. The constructor sets this shared static state and Dispose clears it, and
 * the "certificate callback" collection keeps this class apart from MailTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Configuration;
using FileHolder;
using NorleTec;
using Xunit;
using Api = APIHandler.APIHandler;

[Collection("certificate callback")]
public class StatsTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stats-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string dataFile;
    readonly Server server;
    bool certificateChecked;

    public StatsTests()
    {
        dataFile = Path.Combine(folder, "stats.json");
        // The seed data holds one help topic and one changelog; the API returns them as
        // title-to-body dictionaries.
        File.WriteAllText(dataFile, "{\"helptopics\": [{\"title\": \"Start\", \"body\": \"Pick a folder\"}], \"changelogs\": [{\"title\": \"1.0\", \"body\": \"First release\"}]}");
        server = new Server("/usr/bin/python3 " + Server.Stub("stats_server.py") + " {port} " + dataFile);
        Api.client.Proxy = new WebProxy("http://127.0.0.1:" + server.Port);
        // the calls go over https: the stand-in's self-signed certificate is trusted
        string trusted = new X509Certificate2(Path.Combine(folder, "stats.crt")).GetCertHashString();
        // The assignment inside the condition sets the flag on every check before the hashes are
        // compared; any other certificate is refused.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            (certificateChecked = true) && certificate.GetCertHashString() == trusted;
    }

    public void Dispose()
    {
        // Reset so that later tests don't send requests to a server that has stopped.
        Api.client.Proxy = null;
        ServicePointManager.ServerCertificateValidationCallback = null;
        server.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Api_calls_are_saved_and_answered_by_the_stats_server()
    {
        // The "&" and the space show that the password comes back unchanged after the round trip.
        Api.SavePassword("p&w 1", "movie.rar");
        Api.SaveError("disk full", "pc1");
        Api.RegisterUser("2026-12-14", "active", "1.0");

        Assert.Equal(new[] { "p&w 1" }, Api.GetPasswords("movie.rar"));
        Assert.Equal(new Dictionary<string, string> { { "Start", "Pick a folder" } }, Api.GetHelpTopics());
        Assert.Equal(new Dictionary<string, string> { { "1.0", "First release" } }, Api.GetChangelogTopics());
        string records = File.ReadAllText(dataFile);
        // The stub stores the error's message and the id passed to SaveError side by side, in this
        // exact layout.
        Assert.Contains("\"message\": \"disk full\",\n   \"id\": \"pc1\"", records);
        Assert.Contains("\"status\": \"active\"", records);
        // The flag shows that the callback ran during the https calls.
        Assert.True(certificateChecked, "the calls did not go over TLS");
    }

    [Fact]
    public void Without_a_server_the_calls_answer_empty()
    {
        // With the proxy on a port no server listens on, every call fails, and the handler answers
        // with empty collections rather than throwing.
        Api.client.Proxy = new WebProxy("http://127.0.0.1:" + Server.FreePort());

        Assert.Empty(Api.GetPasswords("movie.rar"));
        Assert.Empty(Api.GetHelpTopics());
        Assert.Empty(Api.GetChangelogTopics());
    }

    [Fact]
    public void ErrorLogger_writes_the_log_file_and_with_saveInDb_the_stats_server()
    {
        // A unique message keeps older lines in the shared log and data files from matching.
        string message = "note " + Guid.NewGuid();
        // The third argument also sends the note to the stats server, with the machine name as its
        // id.
        ErrorLogger.noteError(message, ErrorLogger.LogType.UnpackMonitor, true);

        Assert.Contains("UnpackMonitor: " + message, File.ReadAllText(ErrorLogger.LogFile));
        Assert.Contains("\"message\": \"" + message + "\",\n   \"id\": \"" + Environment.MachineName + "\"", File.ReadAllText(dataFile));
    }

    [Fact]
    public void Monitor_with_SaveInformationInDb_puts_an_unpackers_error_on_the_server()
    {
        using (TestMonitor t = new TestMonitor(new StandardMonitorSettings { UseLogging = true }))
        {
            t.Monitor.SaveInformationInDb = true;
            // A file already at the join target makes the HJSplit unpack fail, producing the error
            // that SaveInformationInDb passes to the server.
            File.WriteAllText(Path.Combine(t.Unpack, "movie.bin"), "already here");
            Archives.Split(Path.Combine(t.Watched, "movie.bin"), new byte[30000], 20000);

            t.Scan();

            Assert.Contains("\"message\": \"Unpacking HjFiles: ", File.ReadAllText(dataFile));
        }
    }

    [Fact]
    public void Monitor_unpacks_with_the_servers_password_in_the_same_scan()
    {
        using (TestMonitor t = new TestMonitor())
        {
            // The password is stored under the archive's name before the archive appears; Put
            // renames the test file to match.
            Api.SavePassword("test", "locked.rar");
            t.Put("Rar.encrypted_filesOnly.rar", "locked.rar");

            CompressedFile found = Assert.Single(t.Scan());
            Assert.Equal(CompressedFile.Status.done, found.RarStatus);
            // The scan fills in the CompressedFile's password with the one from the server.
            Assert.Equal("test", found.Password);
            Assert.True(File.Exists(Path.Combine(t.Unpack, "jpg/test.jpg")));
        }
    }

    [Theory]
    [InlineData("test", "", true)]
    [InlineData("wrong", "", false)]
    [InlineData("", "wrong\n", false)]
    public void Unpacker_tries_the_listed_and_the_servers_passwords_once_each(string serverPassword, string list, bool unpacked)
    {
        using (TestMonitor t = new TestMonitor())
        {
            // An empty serverPassword means no password is stored; an empty list means no
            // password.txt is written.
            if (serverPassword != "") Api.SavePassword(serverPassword, "locked.rar");
            if (list != "") File.WriteAllText(Path.Combine(t.Watched, "password.txt"), list);
            Unpacker unpacker = new Unpacker(new CompressedFile(new FileInfo(t.Put("Rar.encrypted_filesOnly.rar", "locked.rar")), t.Unpack, 0));

            // This runs off the test thread with a 20-second limit, so an endless retry shows up
            // as a failure instead of a hang.
            Task<bool> unpack = Task.Run(() => unpacker.Unpack());
            Assert.True(unpack.Wait(20000), "the unpacker did not stop");
            Assert.Equal(unpacked, unpack.Result);
            // MissingPassword is the exact opposite of the result in all three cases.
            Assert.Equal(!unpacked, unpacker.MissingPassword);
            // On success, the three files inside the archive are written; on failure, nothing is.
            Assert.Equal(unpacked ? 3 : 0, Directory.GetFiles(t.Unpack, "*", SearchOption.AllDirectories).Length);
        }
    }

    [Fact]
    public void Monitor_saves_a_password_found_in_password_txt_to_the_server()
    {
        using (TestMonitor t = new TestMonitor())
        {
            File.WriteAllText(Path.Combine(t.Watched, "password.txt"), "test\n");
            t.Put("Rar.encrypted_filesOnly.rar", "found.rar");

            Assert.Equal(CompressedFile.Status.done, Assert.Single(t.Scan()).RarStatus);
            // The password found in password.txt is saved under the archive's name.
            Assert.Equal(new[] { "test" }, Api.GetPasswords("found.rar"));
        }
    }
}
