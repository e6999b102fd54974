/*
 * Uploads files and whole folder trees to an FTP server with FtpWebRequest. FtpHost holds the
 * server address and login, and FtpClient builds every request from it in createRequest.
 * UpLoadDirectory creates the remote folder, recurses into each subfolder before the folder's own
 * files, and sends each file through UploadFile.
 */
using System;
using System.IO;
using System.Net;

namespace NorleTec_Production.FTP
{
    /// <summary>
    /// The FTP server a monitor uploads its unpacked files to
    /// </summary>
    [Serializable]
    public class FtpHost
    {
        public FtpHost(string host, int port, string user, string password)
        {
            Host = host;
            Port = port;
            User = user;
            Password = password;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public class FtpClient
    {
        private readonly FtpHost host;

        public FtpClient(FtpHost host)
        {
            this.host = host;
        }

        public void UploadFile(FileInfo file, string remotePath)
        {
            FtpWebRequest request = createRequest(remotePath, WebRequestMethods.Ftp.UploadFile);
            using (Stream target = request.GetRequestStream())
            using (FileStream source = file.OpenRead())
            {
                source.CopyTo(target);
            }
            // The upload command finishes when the response is read; closing it releases the
            // connection.
            request.GetResponse().Close();
        }

        /// <summary>
        /// Makes the remote folder and uploads the folder's files and subfolders into it
        /// </summary>
        public void UpLoadDirectory(string localDir, string remotePath)
        {
            try
            {
                // Any WebException from the folder request is caught, so the upload goes on; a
                // failure other than an existing folder then shows up in the uploads that follow.
                createRequest(remotePath, WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close();
            }
            catch (WebException)
            {
                // the folder is there already
            }
            DirectoryInfo info = new DirectoryInfo(localDir);
            foreach (var dir in info.GetDirectories())
            {
                // For a remote path "data", subfolder "a" goes to "data/a" and file "f" to
                // "data/f".
                UpLoadDirectory(dir.FullName, remotePath + "/" + dir.Name);
            }
            foreach (var file in info.GetFiles())
            {
                UploadFile(file, remotePath + "/" + file.Name);
            }
        }

        private FtpWebRequest createRequest(string remotePath, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + host.Host + ":" + host.Port + "/" + remotePath.TrimStart('/'));
            request.Method = method;
            // Each request carries its own credentials, because a new request is created for every
            // folder and file.
            request.Credentials = new NetworkCredential(host.User, host.Password);
            return request;
        }
    }
}
