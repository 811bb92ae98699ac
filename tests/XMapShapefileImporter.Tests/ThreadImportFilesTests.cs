/*
 * Runs ThreadImportFiles end to end against a command-line tool built beside the test assembly,
 * and reads from the collected log what the tool was asked to do. Import starts the worker on its
 * own thread, appends every LogMessage, stores the WorkCompleted status in _status and fails if
 * the run takes longer than a minute. The asserts rely on the log format the worker produces: tool
 * output lines prefixed with ">" and one ">>Process finished. Exit: N," line per tool run. Each
 * test gets a fresh temporary folder that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PRIVOVIO.DeLorme_MassImport;
using Xunit;

namespace XMapShapefileImporter.Tests
{
    // One class: ThreadImportFiles.NeedToCancel is static, and xunit runs a class's tests one at a time.
    // The tool is the stand-in from stubs/XMapImport, built beside this assembly.
    public class ThreadImportFilesTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for every test, so each test gets its own random folder,
        /// and Dispose removes it with everything in it.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Nullable, so a run that never completed (null) can be told apart from either status. The
        /// worker thread sets it, and the test reads it after Join.
        /// </summary>
        private ThreadImportFiles.WorkCompletedEventArgs.WorkStatusEnum? _status;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// An empty .shp is enough for the tool, which only needs the file to exist. It prints no
        /// record lines for it, because its loop needs at least 108 bytes (100 + 8).
        /// </summary>
        private string Shapefile(string name)
        {
            string path = Path.Combine(_dir, name + ".shp");
            File.WriteAllText(path, "");
            return path;
        }

        private static DifferentLayerName Layer(string fileName, string layerName)
        {
            return new DifferentLayerName { FileName = fileName, LayerName = layerName };
        }

        /// <summary>
        /// Windows authentication by default. ImportToolDir points at the test output folder, where
        /// the tool is built; the tool only echoes the server and database names back.
        /// </summary>
        private static ThreadImportFiles.WorkSettings Settings()
        {
            return new ThreadImportFiles.WorkSettings
            {
                ServerInstance = "MAPS\\SQLEXPRESS",
                DatabaseName = "XMapData",
                UseWindowsAuth = true,
                ImportToolDir = AppDomain.CurrentDomain.BaseDirectory
            };
        }

        // Runs the import on a thread of its own, as MainWindow does (Start aborts its thread on cancel), and returns the log.
        private string Import(ThreadImportFiles.WorkSettings settings, List<DifferentLayerName> layers, List<string> files, EventHandler<ThreadImportFiles.WorkProgressEventArgs> onProgress = null)
        {
            // Messages are appended with no separator, so the asserts that span two lines depend
            // on each LogMessage carrying its own newline.
            StringBuilder log = new StringBuilder();
            ThreadImportFiles import = new ThreadImportFiles(files, layers, settings);
            import.WorkProgress += (sender, e) => log.Append(e.LogMessage);
            // Added after the logging handler, so a message is already in the log before
            // onProgress runs.
            if (onProgress != null) { import.WorkProgress += onProgress; }
            import.WorkCompleted += (sender, e) => _status = e.Status;
            Thread thread = new Thread(import.Start);
            thread.IsBackground = true;
            thread.Start();
            // The timeout makes a hung import fail the test instead of blocking the whole test
            // run.
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "The import hangs.");
            return log.ToString();
        }

        [Fact]
        public void ImportCreatesEachLayerWithItsFirstFileAndAppendsTheNext()
        {
            string roads = Shapefile("roads"), rails = Shapefile("rails"), rivers = Shapefile("rivers");
            ThreadImportFiles.WorkSettings settings = Settings();
            settings.UseWindowsAuth = false;
            settings.SQLUser = "mapper";
            settings.SQLPass = "secret";

            // Roads and rails share Transport: the first file should create the layer and the
            // second should append to it, while rivers creates Water. The SQL login is passed
            // because Windows authentication is off.
            string log = Import(settings,
                new List<DifferentLayerName> { Layer("roads", "Transport"), Layer("rails", "Transport"), Layer("rivers", "Water") },
                new List<string> { roads, rails, rivers });

            Assert.Contains(">Imported file: " + roads + Environment.NewLine + ">Created layer: Transport", log);
            Assert.Contains(">Imported file: " + rails + Environment.NewLine + ">Appended to layer: Transport", log);
            Assert.Contains(">Imported file: " + rivers + Environment.NewLine + ">Created layer: Water", log);
            Assert.Contains(">Server: MAPS\\SQLEXPRESS, database: XMapData" + Environment.NewLine + ">Login: mapper, password: secret", log);
            // Split returns one piece more than the number of separators, hence the -1: three
            // finished runs give four pieces and so 3.
            Assert.Equal(3, log.Split(new[] { ">>Process finished. Exit: 0," }, StringSplitOptions.None).Length - 1);
            Assert.Equal(ThreadImportFiles.WorkCompletedEventArgs.WorkStatusEnum.OK, _status);
        }

        /// <summary>
        /// The same settings object is reused, so the second run changes only UseOneLayer and
        /// FirstLayerAlreadyExist.
        /// </summary>
        [Fact]
        public void ImportHonoursOneLayerForAllFilesAndAnExistingFirstLayerWithWindowsAuthentication()
        {
            string roads = Shapefile("roads"), rivers = Shapefile("rivers");
            List<DifferentLayerName> layers = new List<DifferentLayerName> { Layer("roads", "Roads"), Layer("rivers", "Rivers") };
            ThreadImportFiles.WorkSettings settings = Settings();
            settings.UseOneLayer = true;
            settings.LayerName = " Everything ";

            string oneLayer = Import(settings, layers, new List<string> { roads, rivers });
            settings.UseOneLayer = false;
            settings.FirstLayerAlreadyExist = true;
            string existing = Import(settings, layers, new List<string> { roads });

            // The asserts expect the spaces around " Everything " to be gone by the time the tool
            // reports the layer.
            Assert.Contains(roads + Environment.NewLine + ">Created layer: Everything", oneLayer);
            Assert.Contains(rivers + Environment.NewLine + ">Appended to layer: Everything", oneLayer);
            // With FirstLayerAlreadyExist, even the first file should append to its own layer,
            // here Roads, instead of creating it.
            Assert.Contains(">Appended to layer: Roads", existing);
            Assert.DoesNotContain("Created layer", existing);
            Assert.DoesNotContain("Login:", oneLayer + existing);
        }

        [Fact]
        public void ImportSkipsFilesWithAnEmptyLayerNameOrNoLayerEntry()
        {
            string roads = Shapefile("roads"), rivers = Shapefile("rivers"), parks = Shapefile("parks");

            // "ROADS" still matches roads.shp, which shows the match ignores case. Its
            // whitespace-only layer name makes the file be skipped with a log line, while parks,
            // which has no entry at all, is expected not to appear anywhere in the log.
            string log = Import(Settings(),
                new List<DifferentLayerName> { Layer("ROADS", " "), Layer("rivers", "Rivers") },
                new List<string> { roads, rivers, parks });

            Assert.Contains("Skipping File: " + roads, log);
            Assert.DoesNotContain(">Imported file: " + roads, log);
            Assert.DoesNotContain(parks, log);
            Assert.Contains(">Imported file: " + rivers, log);
            Assert.Equal(ThreadImportFiles.WorkCompletedEventArgs.WorkStatusEnum.OK, _status);
        }

        [Fact]
        public void ImportPassesQuotesAndBackslashesToTheToolUnchanged()
        {
            // The trailing backslash is the hard case: under the usual Windows argument rules, a
            // backslash just before a closing quote escapes that quote.
            string layer = "Roads \"Main\" C:\\GIS\\";

            string log = Import(Settings(), new List<DifferentLayerName> { Layer("roads", layer) }, new List<string> { Shapefile("roads") });

            Assert.Contains(">Created layer: " + layer + Environment.NewLine, log);
        }

        /// <summary>
        /// The tool's output here is more than the pipe holds. If the worker waited for the tool to
        /// exit before reading, the tool would block on the full pipe and Join would time out.
        /// </summary>
        [Fact]
        public void ImportReadsAToolsOutputLargerThanThePipeHolds()
        {
            // 5000 records with no shape: the tool prints a line for each
            byte[] shp = new byte[100 + 12 * 5000];
            for (int record = 1; record <= 5000; record++)
            {
                /// <summary>
                /// Each record is 12 bytes: an 8-byte header plus 2 content words. Only the low two
                /// bytes of the big-endian record number are written; for example, 5000 is 0x1388,
                /// which gives 0x13 and 0x88.
                /// </summary>
                int at = 100 + 12 * (record - 1);
                shp[at + 2] = (byte)(record >> 8);
                shp[at + 3] = (byte)record;
                shp[at + 7] = 2;
            }
            string roads = Shapefile("roads");
            File.WriteAllBytes(roads, shp);

            string log = Import(Settings(), new List<DifferentLayerName> { Layer("roads", "Roads") }, new List<string> { roads });

            // The last record line must be followed directly by the finished line, so none of the
            // output was lost.
            Assert.Contains(">Imported record 5000" + Environment.NewLine + ">>Process finished. Exit: 0,", log);
        }

        [Fact]
        public void ImportLogsTheToolsFailureAndExitCode()
        {
            string missing = Path.Combine(_dir, "missing.shp");

            // The tool writes the error to its error stream and exits with 1; the test expects
            // that text in the log, prefixed with ">" like normal output.
            string log = Import(Settings(), new List<DifferentLayerName> { Layer("missing", "Missing") }, new List<string> { missing });

            Assert.Contains(">Source file not found: " + missing, log);
            Assert.Contains(">>Process finished. Exit: 1,", log);
        }

        [Fact]
        public void CancelStopsAfterTheCurrentFileWithError()
        {
            string roads = Shapefile("roads"), rivers = Shapefile("rivers");

            string log = Import(Settings(),
                new List<DifferentLayerName> { Layer("roads", "Roads"), Layer("rivers", "Rivers") },
                new List<string> { roads, rivers },
                (sender, e) => ThreadImportFiles.NeedToCancel = true);

            Assert.Contains(">Imported file: " + roads, log);
            Assert.DoesNotContain(rivers, log);
            Assert.Equal(ThreadImportFiles.WorkCompletedEventArgs.WorkStatusEnum.Error, _status);
        }
    }
}
