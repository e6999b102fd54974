using System;
using System.IO;
using System.Threading;
using Configuration;
using FileHolder;
using NorleTec;
using Monitor = NorleTec.Monitor;
using Xunit;

/// <summary>
/// A monitor made as the program makes it, on a watched and an unpack folder of its own
/// </summary>
public sealed class TestMonitor : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "norletec-" + Guid.NewGuid().ToString("N"));
    public readonly string Watched;
    public readonly string Unpack;
    public Monitor Monitor;
    private readonly AutoResetEvent scanned = new AutoResetEvent(false);
    private bool started;

    public TestMonitor(StandardMonitorSettings settings = null)
    {
        Watched = Directory.CreateDirectory(Path.Combine(Folder, "watched")).FullName;
        Unpack = Directory.CreateDirectory(Path.Combine(Folder, "unpack")).FullName;
        Use(Program.CreateMonitor(Watched, Unpack, 1, settings ?? new StandardMonitorSettings()));
    }

    public void Use(Monitor monitor)
    {
        Monitor = monitor;
        Monitor.ScanDone += (id, minutes) => scanned.Set();
    }

    /// <summary>
    /// Starts the monitor, or asks it for the next scan, and waits until the scan is done
    /// </summary>
    public CompressedFile[] Scan()
    {
        if (started) Monitor.ScanNow();
        else Monitor.Start();
        started = true;
        return WaitScan();
    }

    /// <summary>
    /// Waits until the scan that a call of the monitor's own started is done
    /// </summary>
    public CompressedFile[] WaitScan()
    {
        Assert.True(scanned.WaitOne(60000), "the scan did not finish");
        return Monitor.GetListObjects();
    }

    public string Put(string testData, string name = null)
    {
        string target = Path.Combine(Watched, name ?? testData);
        File.Copy(TestData(testData), target);
        return target;
    }

    public static string TestData(string name)
    {
        return Find(Path.Combine("..", "shared", "testdata", name));
    }

    /// <summary>
    /// The file at this path from the project's root (found upwards from the test's folder)
    /// </summary>
    public static string Find(string path)
    {
        for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, path))) return Path.GetFullPath(Path.Combine(dir.FullName, path));
        }
        throw new FileNotFoundException(path);
    }

    public void Dispose()
    {
        Monitor.KeepAlive = false;
        Monitor.ScanNow();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
