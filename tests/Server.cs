/*
 * Runs a shell command as a server on a loopback port chosen by the operating system. The
 * constructor then tries a TCP connection every 100 ms, up to 150 times (about 15 seconds), and
 * returns once the server accepts; if it never does, it kills the process and throws. Dispose
 * kills the process if it is still running and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A server the test needs, started on a free port of 127.0.0.1 and stopped with the test
/// </summary>
public sealed class Server : IDisposable
{
    public readonly int Port = FreePort();
    private readonly Process process;

    /// <param name="command">a shell command; {port} stands for the port</param>
    public Server(string command)
    {
        // With exec the shell is replaced by the command, so Kill stops the server itself.
        process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec " + command.Replace("{port}", Port.ToString()) + " >/dev/null 2>&1\"") { UseShellExecute = false });
        for (int i = 0; i < 150; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        Dispose();
        throw new TimeoutException("the server did not start: " + command);
    }

    public static string Stub(string name)
    {
        return TestMonitor.Find(Path.Combine("stubs", name));
    }

    public static int FreePort()
    {
        // Binding to port 0 makes the system pick a free port, which is read back before the
        // listener is released.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }
}
