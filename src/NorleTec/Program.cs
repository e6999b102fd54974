/*
 * Console entry point. It reads the arguments and an optional XML settings file, builds a monitor
 * with CreateMonitor, and prints the archive list whenever the monitor reports a change or a
 * finished scan. It keeps running until Enter is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Configuration;
using Decompresser;
using FileHolder;

namespace NorleTec
{
    /// <summary>
    /// Starts one monitor on a watched folder and prints what it finds and how far each archive got
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The watched folder and the unpack folder are required; with fewer than two arguments
            // the program prints usage and exits with code 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: NorleTec.exe <watched folder> <unpack folder> [minutes] [settings.xml]");
                return 1;
            }
            StandardMonitorSettings settings = new StandardMonitorSettings();
            // Without a fourth argument every setting keeps its default: false for the flags and
            // null for PasswordPath.
            if (args.Length > 3)
            {
                using (StreamReader reader = new StreamReader(args[3]))
                {
                    settings = (StandardMonitorSettings)new XmlSerializer(typeof(StandardMonitorSettings)).Deserialize(reader);
                }
            }
            // The scan interval defaults to 1; a minutes value that isn't a number makes int.Parse
            // throw.
            Monitor monitor = CreateMonitor(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 1, settings);
            monitor.ListChanged += list => print("found", list.ToArray());
            // The id and minutes are ignored; the monitor's current list is printed instead.
            monitor.ScanDone += (id, minutes) => print("scan done", monitor.GetListObjects());
            monitor.Start();
            Console.ReadLine();
            monitor.KeepAlive = false;
            return 0;
        }

        /// <summary>
        /// A monitor that unpacks every format the code knows
        /// </summary>
        public static Monitor CreateMonitor(string watched, string unpack, int minutes, StandardMonitorSettings settings)
        {
            Monitor monitor = new Monitor(watched, unpack, minutes, settings);
            // The same extension list that Entries uses to find nested archives, so .001, .gz and
            // .tar parts are accepted too.
            monitor.ApprovedFiles.AddRange(Entries.ArchiveExtensions);
            monitor.MediaFiles = new List<string>();
            return monitor;
        }

        private static void print(string what, CompressedFile[] list)
        {
            Console.WriteLine(what + ": " + list.Length + " archive(s)");
            foreach (CompressedFile file in list)
            {
                Console.WriteLine("  " + file.Filename + "  " + file.RarStatus);
            }
        }
    }
}
