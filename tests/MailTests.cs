/*
 * Tests MailWrapper's SendMail against a local SMTP stub that stores each accepted mail as a file
 * under folder/mail. Each test gets its own temp folder and server. The constructor makes the
 * process accept any server certificate and Dispose clears that again, so this class shares the
 * "certificate callback" collection with StatsTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

[Collection("certificate callback")]
public class MailTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Server server;

    public MailTests()
    {
        // The stub gets its port, the one user and password it accepts, and the folder it writes
        // mails into; "secret" is the only password it lets through.
        server = new Server("/usr/bin/python3 " + Server.Stub("smtp_server.py") + " {port} mailer secret " + folder + "/mail");
        // the stand-in's certificate is self-signed
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
    }

    public void Dispose()
    {
        // Cleared so that later tests don't inherit the accept-all callback.
        ServicePointManager.ServerCertificateValidationCallback = null;
        server.Dispose();
        Directory.Delete(folder, true);
    }

    bool Send(string password, string attachment)
    {
        // Sender address, SMTP user, password, and the stub's host and port; SendMail gets the
        // receiver, subject, text, a name shown above the text, a string no assert checks, and the
        // attachment path.
        return new MailWrapper.MailWrapper("monitor@example.org", "mailer", password, "127.0.0.1", server.Port)
            .SendMail("user@example.org", "Unpacked", "All archives done", "Unpack Monitor", "unused", attachment);
    }

    string[] Mails()
    {
        // A missing mail folder means the stub stored nothing, so an empty array is returned
        // instead of an exception being thrown.
        return Directory.Exists(folder + "/mail") ? Directory.GetFiles(folder + "/mail").Select(File.ReadAllText).ToArray() : new string[0];
    }

    [Fact]
    public void SendMail_delivers_sender_receiver_subject_name_text_and_attachment()
    {
        File.WriteAllText(folder + "/report.txt", "3 archives unpacked");

        Assert.True(Send("secret", folder + "/report.txt"));

        string mail = Assert.Single(Mails());
        Assert.Contains("From: monitor@example.org", mail);
        Assert.Contains("To: user@example.org", mail);
        Assert.Contains("Subject: Unpacked", mail);
        // Line endings are made uniform so the check doesn't depend on CRLF or LF; the name
        // appears as a "From:" line directly above the text.
        Assert.Contains("From: Unpack Monitor\nAll archives done", mail.Replace("\r\n", "\n"));
        Assert.Contains("filename=report.txt", mail);
        // The attachment is base64-encoded in the mail, so the expected content is encoded the
        // same way.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("3 archives unpacked")), mail);
    }

    [Fact]
    public void SendMail_with_a_wrong_password_returns_false()
    {
        // A rejected login shows up as false rather than an exception, and the stub stores
        // nothing.
        Assert.False(Send("wrong", null));
        Assert.Empty(Mails());
    }

    [Fact]
    public void SendMail_skips_an_attachment_path_to_no_file()
    {
        Assert.True(Send("secret", folder + "/missing.txt"));
        // An attachment path with no file behind it is dropped; the mail still goes, with no
        // attachment named.
        Assert.DoesNotContain("missing.txt", Assert.Single(Mails()));
    }
}
