/*
 * Adapts the Schematrix Unrar wrapper to IDecompresser by forwarding every member to one Unrar
 * object, which keeps the open archive and the current header between calls. TestArchive turns an
 * IOException from Unrar.Test into false. ContinuedFromPrevious reads every header to the end, so
 * a missing volume surfaces as an IOException. The wrapper's PasswordRequired event is passed on
 * as the interface's parameterless event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileHolder;
using Schematrix;

namespace Decompresser
{
    public class Rar : IDecompresser
    {
        private readonly Unrar unrar;

        public Rar(string path)
        {
            unrar = new Unrar(path);
            // The handler gets no event args, so ContinueOperation stays false and Unrar then
            // throws "Password required".
            unrar.PasswordRequired += (sender, e) => { if (PasswordRequired != null) PasswordRequired(); };
        }

        public event Action PasswordRequired;

        public string Password
        {
            get { return unrar.Password; }
            set { unrar.Password = value; }
        }

        public EntryInfo CurrentFile
        {
            // A fresh copy on each get, so setting PercentComplete on it never reaches Unrar.
            get { return unrar.CurrentFile == null ? null : new EntryInfo { UnpackedSize = unrar.CurrentFile.UnpackedSize, PercentComplete = unrar.CurrentFile.PercentComplete }; }
        }

        public bool ContinuedFromPrevious
        {
            get
            {
                try
                {
                    // The archive stays open after the last header; Unrar.Open closes it before
                    // reopening.
                    unrar.Open();
                    while (unrar.ReadHeader())
                    {
                    }
                    return true;
                }
                catch (IOException)
                {
                    // a volume is missing or the first one isn't this
                    return false;
                }
            }
        }

        public void Open()
        {
            unrar.Open();
        }

        public void Close()
        {
            unrar.Close();
        }

        public bool ReadNext()
        {
            return unrar.ReadHeader();
        }

        public bool TestArchive()
        {
            try
            {
                unrar.Test();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public List<string> ReadFiles(CompressedFile file)
        {
            return Entries.MovePairs(file, () =>
            {
                List<string> names = new List<string>();
                unrar.Open();
                while (unrar.ReadHeader())
                {
                    // Unrar gives one header for each volume an entry spans, so an entry stored
                    // across three parts yields its name three times; Contains keeps it once.
                    if (!names.Contains(unrar.CurrentFile.FileName)) names.Add(unrar.CurrentFile.FileName);
                }
                // If a header throws, Close is skipped and MovePairs catches the exception and
                // returns null.
                unrar.Close();
                return names;
            });
        }
    }
}
