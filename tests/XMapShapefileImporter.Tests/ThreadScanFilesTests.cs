/*
 * Checks ThreadScanFiles on real folders: a recursive search for .shp files, unique names folded
 * case-insensitively, the progress messages, an empty folder, and an unreadable subfolder that is
 * skipped. Scan calls Start on the test thread and reads the completion args as soon as it
 * returns, so these tests expect Start to raise WorkCompleted before it returns. The libc imports
 * tie the last test to Linux.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PRIVOVIO.DeLorme_MassImport;
using Xunit;

namespace XMapShapefileImporter.Tests
{
    public class ThreadScanFilesTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// setfsuid changes the file-system user of the calling thread only and returns the
        /// previous one, which the test puts back afterwards.
        /// </summary>
        [DllImport("libc")] private static extern uint setfsuid(uint fsuid);
        [DllImport("libc")] private static extern int chmod(string path, int mode);

        private string CreateFile(string relativePath)
        {
            string path = Path.Combine(_dir, relativePath);
            // Creates any missing parent folders, so nested paths can be given in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        private ThreadScanFiles.WorkCompletedEventArgs Scan(List<ThreadScanFiles.WorkProgressEventArgs> progress)
        {
            ThreadScanFiles.WorkCompletedEventArgs completed = null;
            ThreadScanFiles scan = new ThreadScanFiles(_dir);
            scan.WorkProgress += (sender, e) => progress.Add(e);
            scan.WorkCompleted += (sender, e) => completed = e;
            // Called directly rather than on a thread, so all events are raised on the test
            // thread.
            scan.Start();
            return completed;
        }

        [Fact]
        public void ScanFindsShapefilesInSubfoldersWithOneUniqueNamePerCaseInsensitiveName()
        {
            string roads = CreateFile("Roads.shp");
            string roadsAgain = CreateFile(Path.Combine("north", "roads.shp"));
            string rivers = CreateFile(Path.Combine("north", "water", "Rivers.shp"));
            CreateFile(Path.Combine("north", "Rivers.dbf"));
            CreateFile("readme.txt");
            List<ThreadScanFiles.WorkProgressEventArgs> progress = new List<ThreadScanFiles.WorkProgressEventArgs>();

            ThreadScanFiles.WorkCompletedEventArgs completed = Scan(progress);

            // Both copies of roads are expected in FoundFiles, while the .dbf and the .txt are
            // not.
            Assert.Equal(new[] { rivers, roads, roadsAgain }.OrderBy(f => f), completed.FoundFiles.OrderBy(f => f));
            Assert.Equal(new[] { "rivers", "roads" }, completed.UniqueFiles.Keys.OrderBy(k => k));
            Assert.Equal("Rivers", completed.UniqueFiles["rivers"]);
            // Which of the two roads files supplies the unique name isn't fixed, so either
            // spelling is accepted.
            Assert.Contains(completed.UniqueFiles["roads"], new[] { "Roads", "roads" });
            Assert.Equal("Searching for SHP files...", progress.First().Message);
            Assert.Equal(4, progress.Count);
            Assert.Equal(1d, progress.Last().PercentComplete);
        }

        [Fact]
        public void ScanOfAFolderWithoutShapefilesCompletesWithNone()
        {
            CreateFile(Path.Combine("north", "Rivers.dbf"));

            ThreadScanFiles.WorkCompletedEventArgs completed = Scan(new List<ThreadScanFiles.WorkProgressEventArgs>());

            Assert.Empty(completed.FoundFiles);
            Assert.Empty(completed.UniqueFiles);
        }

        [Fact]
        public void ScanSkipsASubfolderItMayNotReadAndFindsTheRest()
        {
            string roads = CreateFile("Roads.shp");
            string denied = Path.GetDirectoryName(CreateFile(Path.Combine("denied", "Rivers.shp")));
            // Mode 0 removes all access to the folder.
            chmod(denied, 0);
            // Run as root, the scan would read the folder all the same: on this thread only, it runs as "nobody".
            uint fsuid = setfsuid(65534);
            ThreadScanFiles.WorkCompletedEventArgs completed;
            try { completed = Scan(new List<ThreadScanFiles.WorkProgressEventArgs>()); }
            finally { setfsuid(fsuid); chmod(denied, 448); }

            // The scan is expected to complete with the readable file only, not to throw.
            Assert.Equal(new[] { roads }, completed.FoundFiles);
            Assert.Equal(new[] { "roads" }, completed.UniqueFiles.Keys);
        }
    }
}
