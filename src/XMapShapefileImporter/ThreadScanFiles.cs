/*
 * Collects .shp files under one folder and its subfolders, and reports them as a list of paths and
 * a map of distinct base names. Start first gathers every path through GetShapeFiles after a
 * single Searching progress event. It then walks the list, raising WorkProgress for each file
 * while filling _foundFiles and _uniqueFiles. It ends with one WorkCompleted event that carries
 * both collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PRIVOVIO.DeLorme_MassImport
{
    class ThreadScanFiles
    {
        private string _scanDir;
        private List<string> _foundFiles;
        private Dictionary<string, string> _uniqueFiles;

        public static bool NeedToCancel = false;

        #region Events


        public class WorkProgressEventArgs : EventArgs
        {
            public WorkProgressEventArgs(double perComplete, string message)
            {
                this.PercentComplete = perComplete;
                this.Message = message;
            }

            public double PercentComplete { get; set; }
            public string Message { get; set; }
        }

        public class WorkCompletedEventArgs : EventArgs
        {
            public WorkCompletedEventArgs(List<string> foundFile, Dictionary<string, string> uniqueFiles)
            {
                this.FoundFiles = foundFile;
                this.UniqueFiles = uniqueFiles;
            }
            public List<string> FoundFiles { get; set; }
            public Dictionary<string, string> UniqueFiles { get; set; }

        }

        public event EventHandler<WorkProgressEventArgs> WorkProgress;
        public event EventHandler<WorkCompletedEventArgs> WorkCompleted;
        #endregion


        public ThreadScanFiles(string ScanDirectory)
        {
            _scanDir = ScanDirectory;
        }

        public void Start()
        {
            // Both collections are rebuilt on every Start, so each scan's results stand alone.
            _foundFiles = new List<string>();
            _uniqueFiles = new Dictionary<string, string>();

            //report initial message
            WorkProgress(this, new WorkProgressEventArgs(0d, "Searching for SHP files..."));

            //get all files in directory as list!
            List<string> filesNames = GetShapeFiles(_scanDir).ToList();

            //process found files...
            double index = 0;
            string iName;
            foreach (string f in filesNames)
            {
                index++;
                // index counts from 1, so 4 files give progress of 0.25, 0.5, 0.75 and 1.0. With
                // no files the loop never runs, and the next event is WorkCompleted with empty
                // collections.
                WorkProgress(this, new WorkProgressEventArgs(index / filesNames.Count, "Organizing found SHP files..."));

                if (!_foundFiles.Contains(f)) { _foundFiles.Add(f); }
                //now get uniqueFile names!
                iName = Path.GetFileNameWithoutExtension(f);
                // Keyed by the lower-cased base name and holding the first spelling seen:
                // Roads.shp and then ROADS.shp in another folder leave one entry, roads mapped to
                // Roads.
                if (!_uniqueFiles.ContainsKey(iName.ToLowerInvariant())) { _uniqueFiles.Add(iName.ToLowerInvariant(), iName); }
            }

            //report all done!
            WorkCompleted(this, new WorkCompletedEventArgs(_foundFiles, _uniqueFiles));
        }

        //the SHP files in a directory and its subdirectories, skipping those we may not read
        private static IEnumerable<string> GetShapeFiles(string Dir)
        {
            try
            {
                // Only this folder's own listings run inside the try. SelectMany is lazy, so each
                // subfolder is searched by its own call during enumeration, and an unreadable
                // folder yields nothing while its sibling folders are still searched.
                return Directory.GetFiles(Dir, "*.shp").Concat(Directory.GetDirectories(Dir).SelectMany(GetShapeFiles));
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<string>();
            }
        }

    }
}
