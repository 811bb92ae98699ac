/*
 * Runs an external XMapImport.exe once per shapefile, in list order, to load each file into a
 * named map layer in a database. Start walks the file list and looks up each file's entry in the
 * layer list. It builds a command line from WorkSettings, runs the tool hidden with both output
 * pipes captured, and raises WorkProgress with the tool's trimmed output. The first file sent to a
 * layer name creates that layer and later ones append to it, tracked in _HaveCreatedFirstTime for
 * the life of the object. The static NeedToCancel flag is polled between files, and WorkCompleted
 * reports OK or Error at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PRIVOVIO.DeLorme_MassImport
{
    class ThreadImportFiles
    {
        private List<DifferentLayerName> _Layers;
        private List<string> _Files;
        private WorkSettings _Settings;

        /// <summary>
        /// Trimmed layer names this object has already created; List.Contains compares
        /// case-sensitively, so Roads and roads would each be created once.
        /// </summary>
        private List<string> _HaveCreatedFirstTime;

        /// <summary>
        /// Static, so shared by every instance. Start clears it, then reads it before and after
        /// each file, so a tool run that has already started always finishes before a cancel takes
        /// effect.
        /// </summary>
        public static bool NeedToCancel = false;        

        #region Events


        public class WorkProgressEventArgs : EventArgs
        {
            public WorkProgressEventArgs(double perComplete, string Log, string Info)
            {
                this.PercentComplete = perComplete;                
                this.LogMessage = Log;
                this.InfoMessage = Info;
            }

            public double PercentComplete { get; set; }
            public string LogMessage { get; set; }
            public string InfoMessage { get; set; }
        }


        public class WorkCompletedEventArgs : EventArgs
        {
            public WorkCompletedEventArgs(WorkStatusEnum status)
            {
                this.Status = status;
            }

            public enum WorkStatusEnum
            {
                OK,
                Error
            }
            public WorkStatusEnum Status { get; set; }            
        }

        /// <summary>
        /// Start raises both events without null checks, so handlers must be attached before Start
        /// is called.
        /// </summary>
        public event EventHandler<WorkProgressEventArgs> WorkProgress;        
        public event EventHandler<WorkCompletedEventArgs> WorkCompleted;

        #endregion


        public ThreadImportFiles(List<string> FilesToImport, List<DifferentLayerName> LayerNames, WorkSettings Settings)
        {
            _Files = FilesToImport;
            _Layers = LayerNames; 
            _Settings = Settings;

            _HaveCreatedFirstTime = new List<string>();
        }

        public void Start()
        {
            NeedToCancel = false;

            int fileIndex = 0;
                        
            while (fileIndex < _Files.Count)
            {                
                if (NeedToCancel) { break; }

                string progText = "Importing file " + (fileIndex + 1).ToString() + " of " + _Files.Count.ToString();
                // Matching uses the name without folder or extension, so C:\a\Roads.shp finds the
                // entry whose FileName is roads in any case.
                DifferentLayerName uniqueName = GetUniqueName(Path.GetFileNameWithoutExtension(_Files[fileIndex]));                

                if (uniqueName != null)
                {
                    // An entry with a blank LayerName is not imported; it only produces a Skipping
                    // File log line.
                    if (!string.IsNullOrWhiteSpace(uniqueName.LayerName))
                    {                        
                        string ActualLayerName;

                        // With UseOneLayer every file goes into the single settings LayerName, but
                        // the file's own entry must still exist and be non-blank for it to be
                        // imported.
                        if (_Settings.UseOneLayer)
                        { ActualLayerName = _Settings.LayerName.Trim(); }
                        else
                        { ActualLayerName = uniqueName.LayerName.Trim(); }
                

                        //report something happening!
                        WorkProgress(this, new WorkProgressEventArgs((double)fileIndex / (double)_Files.Count, "Importing File:  " + _Files[fileIndex] + Environment.NewLine + "Into Layer Name: " + ActualLayerName + Environment.NewLine, progText));
                                                
                        //get process
                        Process importTool = new Process();
                        // Redirecting the output pipes requires UseShellExecute to be false.
                        importTool.StartInfo.UseShellExecute = false;
                        importTool.StartInfo.RedirectStandardOutput = true;
                        importTool.StartInfo.RedirectStandardError = true;
                        importTool.StartInfo.CreateNoWindow = true;
                        importTool.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        importTool.StartInfo.FileName = _Settings.ImportToolDir + "\\XMapImport.exe";
                        
                        //build the args string!
                        string Args = "--target-server=" + QuoteArg(_Settings.ServerInstance);
                        Args += " --target-db=" + QuoteArg(_Settings.DatabaseName);
                        // With Windows authentication no login or password arguments are passed.
                        if (!_Settings.UseWindowsAuth)
                        {
                            Args += " --target-login=" + QuoteArg(_Settings.SQLUser);
                            Args += " --target-passwd=" + QuoteArg(_Settings.SQLPass);
                        }

                        //only use the first layer command "--layer-name" if we have NOT created the layer yet!
                        if (_Settings.FirstLayerAlreadyExist)
                        {
                            // When the settings say the layer already exists, every file appends,
                            // including the first.
                            Args += " --append-layer=" + QuoteArg(ActualLayerName);                            
                        }
                        else if (_HaveCreatedFirstTime.Contains(ActualLayerName.Trim()))
                        {
                            // A layer already created by this object is appended to. Example with
                            // UseOneLayer and three files: the first gets --layer-name, the second
                            // and third get --append-layer.
                            Args += " --append-layer=" + QuoteArg(ActualLayerName);
                        }
                        else
                        {
                            Args += " --layer-name=" + QuoteArg(ActualLayerName);
                            // Recording the name here makes every later file for this layer take
                            // the append branch.
                            _HaveCreatedFirstTime.Add(ActualLayerName.Trim());
                        }

                        Args += " --source-file=" + QuoteArg(_Files[fileIndex]);

                        importTool.StartInfo.Arguments = Args;

                        // If the executable is missing, Start throws here; nothing catches it, so
                        // the exception leaves Start and no WorkCompleted is raised.
                        importTool.Start();
                        //read both pipes at once, so a full one can't block the tool
                        Task<string> errorRead = importTool.StandardError.ReadToEndAsync();
                        string outputStr = importTool.StandardOutput.ReadToEnd();
                        string errorStr = errorRead.Result;
                        // The process must have exited before ExitCode and TotalProcessorTime can
                        // be read below.
                        importTool.WaitForExit();

                        string outMessage = "";
                        // Standard error lines are logged first, then standard output. Splitting
                        // on '\n' and trimming removes '\r' and drops blank lines, and each kept
                        // line gets a '>' prefix.
                        foreach (string line in errorStr.Split('\n'))
                        {
                            if (!string.IsNullOrWhiteSpace(line.Trim())) { outMessage += ">" + line.Trim() + Environment.NewLine; }
                        }
                        foreach (string line in outputStr.Split('\n'))
                        {
                            if (!string.IsNullOrWhiteSpace(line.Trim())) { outMessage += ">" + line.Trim() + Environment.NewLine; }
                        }
                        // A non-zero exit code is only logged; the loop still moves on, and the
                        // run can still end OK.
                        outMessage += ">>Process finished. Exit: " + importTool.ExitCode.ToString() + ", ProcessorTime: " + importTool.TotalProcessorTime.ToString() + Environment.NewLine + Environment.NewLine;
                        importTool.Dispose();

                        // The fraction uses fileIndex before the increment, so with 4 files the
                        // values are 0, 0.25, 0.5 and 0.75, and 1.0 is never reported.
                        WorkProgress(this, new WorkProgressEventArgs((double)fileIndex / (double)_Files.Count, outMessage, progText));
                        // A second report with no log text, carrying only the fraction and the
                        // "Importing file n of m" text.
                        WorkProgress(this, new WorkProgressEventArgs((double)fileIndex / (double)_Files.Count, null, progText));
                        
                        //increment index.                        
                        fileIndex++;
                    }
                    else
                    {
                        //report nothing...
                        WorkProgress(this, new WorkProgressEventArgs((double)fileIndex / (double)_Files.Count, "Skipping File: " + _Files[fileIndex] + Environment.NewLine, progText));
                        fileIndex++;
                    }
                }
                else
                {
                    // A file with no entry in the layer list is passed over with no progress
                    // message at all.
                    fileIndex++;
                }
                
                //if we got a cancel, quit out!
                if (NeedToCancel)
                {
                    //report all done, but an error!                    
                    WorkCompleted(this, new WorkCompletedEventArgs(WorkCompletedEventArgs.WorkStatusEnum.Error));
                    // WorkCompleted is raised as Error before the thread is aborted, so a
                    // cancelled run never reports OK.
                    Thread.CurrentThread.Abort();
                    return;
                }
            }

            //Double check if we got a cancel request, dis-regaurd and just clean up!
            if (NeedToCancel)
            {
                //report all done, but an error!                    
                WorkCompleted(this, new WorkCompletedEventArgs(WorkCompletedEventArgs.WorkStatusEnum.Error));
                Thread.CurrentThread.Abort();
                return;
            }

            //report all done OK!
            WorkCompleted(this, new WorkCompletedEventArgs(WorkCompletedEventArgs.WorkStatusEnum.OK));
        }


        /// <summary>
        /// A linear, case-insensitive search in which the first matching entry wins; null means the
        /// list has no entry for the file.
        /// </summary>
        private DifferentLayerName GetUniqueName(string FileName)
        {
            foreach (DifferentLayerName layer in _Layers)
            {
                if (layer.FileName.ToLowerInvariant() == FileName.ToLowerInvariant())
                {
                    return layer;
                }
            }

            return null;
        }


        /// <summary>
        /// Wraps a value in double quotes for a Windows command line. A null value becomes "".
        /// Backslashes that are not followed by a quote are kept as they are, so C:\a\b.shp becomes
        /// "C:\a\b.shp".
        /// </summary>
        private static string QuoteArg(string value)
        {
            if (value == null) { value = ""; }
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes just before a quote are doubled, and one more is added to escape the
                // quote: a\"b becomes "a\\\"b".
                if (c == '"') { sb.Append('\\', slashes * 2 + 1); }
                else { sb.Append('\\', slashes); }
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }


    /// <summary>
    /// Options for one import run. Start reads them again for every file, so a change made during a
    /// run affects the files that come after it.
    /// </summary>
    public class WorkSettings
        {
            public string ServerInstance { get; set; }

            //Security
            public bool UseWindowsAuth { get; set; }
            public string SQLUser { get; set; }
            public string SQLPass { get; set; }

            //using one or multiple layers
            public bool FirstLayerAlreadyExist { get; set; }

            public string ImportToolDir { get; set; }
            public string DatabaseName {get; set;}
            public bool UseOneLayer { get; set; }
            public string LayerName { get; set; }
        }

    }
}
