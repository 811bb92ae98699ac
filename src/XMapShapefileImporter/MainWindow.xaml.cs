/*
 * Walks the user through a tabbed wizard: pick a shapefile folder and the import tool's folder,
 * choose a SQL Server and database, scan for .shp files, adjust layer names, run the import and
 * review its log. Each tab is enabled only once the previous step's condition holds
 * (CheckIfStage1Complete, tabSelectDatabase_MouseMove, FinishFileScanning). Scanning and importing
 * run on background threads through ThreadScanFiles and ThreadImportFiles, whose events arrive on
 * those threads and are marshalled to the UI with Dispatcher.Invoke. The scan's results stay in
 * fields that btnImport_Click later hands to the import, and btnImport.Tag records whether an
 * import is running, so one button both starts and cancels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PRIVOVIO.DeLorme_MassImport
{
    /// <summary>
    /// Interaction logic for frmMain.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region CLASS VARIABLES
            bool _hasScannedServers = false;
            /// <summary>
            /// Keeps the upgrade warning in UpdateImportProgress to one showing per window, however
            /// many log lines match it.
            /// </summary>
            bool _hasShownFixNeededWarning = false;
            /// <summary>
            /// One row per unique file name from the scan, bound to dataLayerNames. The grid edits
            /// these objects in place, and this same list is passed to ThreadImportFiles, so the
            /// user's edits reach the import.
            /// </summary>
            List<DifferentLayerName> _AssignedFileLayerNames = null;
            /// <summary>
            /// The scan's unique names, keyed as ThreadScanFiles returns them (its tests expect
            /// lower-case keys with the name as found as the value).
            /// </summary>
            Dictionary<string, string> _FoundUniqueFileNames = null;
            /// <summary>
            /// Full paths of every .shp found; it stays null until a scan finds at least one file.
            /// </summary>
            List<string> _FoundShapeFiles = null;
            ThreadScanFiles _ScanThread = null;
            ThreadImportFiles _ImportThread = null;
        #endregion


        #region CONSTRUCTORS
        public MainWindow()
        {
            InitializeComponent();

            // Tag holds the "import running" flag that btnImport_Click casts with (bool), so it
            // must be a bool before the first click; a null Tag would make that cast throw.
            this.btnImport.Tag = false;

            // Restores the folders used last time; empty or whitespace settings leave the text the
            // XAML sets.
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastSHPDirectory)) this.txtSHPDir.Text = Properties.Settings.Default.LastSHPDirectory;
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastXMAPDirectory)) this.txtInstallDir.Text = Properties.Settings.Default.LastXMAPDirectory;
        }
        #endregion


    #region GUI CONTROL EVENTS
        /// <summary>
        /// Cancelling the dialog changes nothing. On OK the folder is shown and saved to settings
        /// at once, so the next start restores it even if the wizard is never finished.
        /// </summary>
        private void txtSHPDir_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog openFolder = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = openFolder.ShowDialog(this.GetIWin32Window());
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.txtSHPDir.Text = openFolder.SelectedPath;

                Properties.Settings.Default.LastSHPDirectory = openFolder.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// A folder without the tool's executable is refused with a message and the earlier text is
        /// kept, so the box only ever takes a folder that passed this check.
        /// </summary>
        private void txtInstallDir_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string currentFolder = this.txtInstallDir.Text;

            System.Windows.Forms.FolderBrowserDialog openFolder = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = openFolder.ShowDialog(this.GetIWin32Window());
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                if (!File.Exists(openFolder.SelectedPath + "\\xmapimport.exe"))
                {
                    System.Windows.MessageBox.Show("That directory does not contain XMAPIMPORT.EXE. Please select another directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.txtInstallDir.Text = currentFolder;
                    return;
                }

                this.txtInstallDir.Text = openFolder.SelectedPath;

                Properties.Settings.Default.LastXMAPDirectory = openFolder.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Re-evaluates the first step on every text change.
        /// </summary>
        private void txtSHPInstallDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.CheckIfStage1Complete();
        }

        /// <summary>
        /// The database tab is enabled only while the install folder exists, holds the tool's
        /// executable and the shapefile folder exists. Any exception thrown while checking the
        /// paths counts as incomplete, so the tab stays disabled instead of the window failing.
        /// </summary>
        private void CheckIfStage1Complete()
        {
            bool stepComplete = false;

            try
            {
                if (Directory.Exists(this.txtInstallDir.Text) &&
                    File.Exists(this.txtInstallDir.Text + "\\xmapimport.exe") &&
                    Directory.Exists(this.txtSHPDir.Text)) stepComplete = true;
            }
            catch
            {
            }

            this.tabSelectDatabase.IsEnabled = stepComplete;
        }

        private void btnSelectFolderShape_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The double-click handler never reads its event args, so the synthetic
            // MouseButtonEventArgs only has to satisfy the signature and its values don't matter.
            this.txtSHPDir_MouseDoubleClick(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, DateTime.Now.Millisecond, MouseButton.XButton1));
        }

        private void btnSelectFolderInstall_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.txtInstallDir_MouseDoubleClick(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, DateTime.Now.Millisecond, MouseButton.XButton1));
        }

        private void btnStartScan_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second scan can't start alongside this one. FinishFileScanning enables
            // it again only when nothing was found.
            this.btnStartScan.IsEnabled = false;

            this._ScanThread = new ThreadScanFiles(this.txtSHPDir.Text);
            // Handlers are attached before the thread starts, so no event from the scan can be
            // missed.
            this._ScanThread.WorkCompleted += new EventHandler<ThreadScanFiles.WorkCompletedEventArgs>(classScanFiles_WorkCompleted);
            this._ScanThread.WorkProgress += new EventHandler<ThreadScanFiles.WorkProgressEventArgs>(classScanFiles_WorkProgress);

            Thread thread = new Thread(this._ScanThread.Start);
            // As a background thread it won't keep the process alive once the window closes.
            thread.IsBackground = true;
            thread.Name = "DeLorme MassImport - Scan Files";
            thread.Priority = ThreadPriority.BelowNormal;

            thread.Start();
        }

        /// <summary>
        /// Runs on the scan thread, and each Dispatcher.Invoke blocks it until the UI has applied
        /// the value. PercentComplete is a fraction: the scan tests expect 1 at the end, and
        /// FinishFileScanning also sets the bar to 1.
        /// </summary>
        private void classScanFiles_WorkProgress(object sender, ThreadScanFiles.WorkProgressEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    this.txtScanStatus.Text = e.Message;
                }));

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    this.barScanProgress.Value = e.PercentComplete;
                }));
        }

        private void classScanFiles_WorkCompleted(object sender, ThreadScanFiles.WorkCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    this.FinishFileScanning(e.UniqueFiles, e.FoundFiles);
                }));
        }

        /// <summary>
        /// Runs on the UI thread. If files were found, both the layer tab and the import tab open.
        /// Zero files brings a warning and re-enables the scan button, so the user can pick another
        /// folder and scan again.
        /// </summary>
        private void FinishFileScanning(Dictionary<string, string> UniqueFiles, List<string> FoundFiles)
        {
            this.txtScanStatus.Text = "Completed! Files found: " + FoundFiles.Count.ToString();
            this.barScanProgress.Value = 1;

            if (FoundFiles.Count > 0)
            {
                this.tabSetLayers.IsEnabled = true;
                this.tabDoImport.IsEnabled = true;

                this.txtImportStatus.Text = "Total Files to Process: " + FoundFiles.Count.ToString();

                //All successful. Load up the layers.
                this.LoadFoundLayers(UniqueFiles);
                this._FoundShapeFiles = FoundFiles;
            }
            else
            {
                System.Windows.MessageBox.Show("No ShapeFiles were found. Go back to the first tab and select a different directory.", "No Files Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.btnStartScan.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each unique name becomes one row whose LayerName defaults to the file name. Because the
        /// scan folds names case-insensitively, Roads.shp and north\roads.shp share one row and so
        /// one layer; the import tests show the first such file creates the layer and the rest
        /// append to it.
        /// </summary>
        private void LoadFoundLayers(Dictionary<string, string> FoundFiles)
        {
            //Bind it to the DataGrid
            this._FoundUniqueFileNames = FoundFiles;

            this._AssignedFileLayerNames = new List<DifferentLayerName>();
            foreach (KeyValuePair<string, string> kvp in FoundFiles)
            {
                DifferentLayerName dfln = new DifferentLayerName();
                dfln.FileName = kvp.Value;
                dfln.LayerName = kvp.Value;

                this._AssignedFileLayerNames.Add(dfln);
            }

            this.dataLayerNames.ItemsSource = this._AssignedFileLayerNames;
            this.dataLayerNames.Items.Refresh();
        }

        /// <summary>
        /// SqlDataSourceEnumerator waits for servers on the network to answer, and that wait
        /// happens on the UI thread; this is why btnRefreshServers_Click shows the wait cursor.
        /// Null columns become empty strings, and each row is added as a server object rather than
        /// as text.
        /// </summary>
        private void ScanDatabaseServers()
        {
            this.cmbDatabaseServer.Items.Clear();
            DataTable dt = SqlDataSourceEnumerator.Instance.GetDataSources();

            DeLorme_Databases server;
            foreach (DataRow row in dt.Rows)
            {
                server = new DeLorme_Databases();
                server.ServerName = (row["ServerName"] != DBNull.Value ? (string)row["ServerName"] : "");
                server.InstanceName = (row["InstanceName"] != DBNull.Value ? (string)row["InstanceName"] : "");
                server.Version = (row["Version"] != DBNull.Value ? (string)row["Version"] : "");

                this.cmbDatabaseServer.Items.Add(server);
            }
        }

        /// <summary>
        /// Connects to whatever server name the combo shows, typed or picked, using Windows
        /// authentication or the SQL login from the text boxes. It lists databases through
        /// sp_databases, leaving out master and model whatever their case. The list is cleared
        /// first, so an empty server name, a failed connection or a failed login leaves it empty;
        /// failures also show a message.
        /// </summary>
        private void ScanServerDatabases()
        {
            try
            {
                this.cmbDatabaseTable.Items.Clear();
                if (!string.IsNullOrWhiteSpace(this.cmbDatabaseServer.Text))
                {
                    SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
                    connectionString.DataSource = this.cmbDatabaseServer.Text.Trim();
                    if (this.rdoUserLoginWinAuth.IsChecked.Value)
                    {
                        connectionString.IntegratedSecurity = true;
                    }
                    else
                    {
                        connectionString.UserID = this.txbSQLUserID.Text;
                        connectionString.Password = this.txbSQLUserPass.Text;
                    }

                    // The using block closes the connection even when reading fails, before the
                    // catch shows the error.
                    using (SqlConnection cn = new SqlConnection(connectionString.ConnectionString))
                    {
                        cn.Open();

                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "sp_databases";
                        SqlDataReader rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                        {
                            var v = rdr.GetString(0);
                            if (v.ToLowerInvariant() != "master" && v.ToLowerInvariant() != "model")
                            {
                                this.cmbDatabaseTable.Items.Add(v);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not connect to the server:" + Environment.NewLine + ex.Message, "Error Connecting", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnRefreshServers_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            this.Cursor = Cursors.Wait;
            this.ScanDatabaseServers();
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Runs on every focus loss from the server combo, so each time the user leaves it the
        /// server is contacted again, synchronously on the UI thread.
        /// </summary>
        private void cmbDatabaseServer_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            this.ScanServerDatabases();
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The scan tab opens only while a database is actually selected from the list; a typed
        /// name with no SelectedItem doesn't count. The check reruns on each mouse move over the
        /// tab, so the result can lag a selection until the mouse moves.
        /// </summary>
        private void tabSelectDatabase_MouseMove(object sender, MouseEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(this.cmbDatabaseTable.Text) && this.cmbDatabaseTable.SelectedItem != null)
            {
                this.tabScanFiles.IsEnabled = true;
            }
            else
            {
                this.tabScanFiles.IsEnabled = false;
            }
        }

        private void rdoImportInto_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still being loaded. The guard skips those calls
            // and leaves the visibility the markup sets.
            if (this.IsLoaded)
            {
                e.Handled = true;
                
                if (this.rdoImportIntoSingle.IsChecked.Value)
                {
                    this.gridSingleLayer.Visibility = Visibility.Visible;
                    this.gridMultipleLayers.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.gridSingleLayer.Visibility = Visibility.Collapsed;
                    this.gridMultipleLayers.Visibility = Visibility.Visible;
                }
            }
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // A true Tag means an import is running, so this click cancels it. It sets the static
            // flag the worker reads, then disables the button until _ImportThread_WorkCompleted
            // enables it again or UpdateImportFinished moves on to the last tab.
            if ((bool)this.btnImport.Tag)
            {
                ThreadImportFiles.NeedToCancel = true;
                this.btnImport.IsEnabled = false;
                this.btnImport.Tag = false;
                this.btnImport.Content = "Start Import";
            }
            else
            {
                #region START IMPORTS

                // Each run starts with a new log document. The fixed page width keeps long lines
                // of tool output on one line instead of wrapping them to the box.
                this.txtImportLog.Document = new FlowDocument();
                this.txtImportLog.Document.PageWidth = 1000;

                // The worker gets a plain settings object read here on the UI thread, because it
                // can't touch the controls itself. LayerName is filled only in single-layer mode;
                // otherwise each file's layer comes from _AssignedFileLayerNames.
                ThreadImportFiles.WorkSettings ws = new ThreadImportFiles.WorkSettings();
                ws.DatabaseName = this.cmbDatabaseTable.Text.Trim();
                ws.FirstLayerAlreadyExist = this.rdoFirstLayerExistYes.IsChecked.Value;
                ws.ImportToolDir = this.txtInstallDir.Text.Trim();
                ws.UseOneLayer = this.rdoImportIntoSingle.IsChecked.Value;
                if (ws.UseOneLayer)
                {
                    ws.LayerName = this.txbSingleName.Text.Trim();
                }
                ws.ServerInstance = this.cmbDatabaseServer.Text.Trim();
                ws.SQLPass = this.txbSQLUserPass.Text.Trim();
                ws.SQLUser = this.txbSQLUserID.Text.Trim();
                ws.UseWindowsAuth = this.rdoUserLoginWinAuth.IsChecked.Value;

                // Both lists were set by FinishFileScanning. The import tab opens only after a
                // scan has found files, so neither is null by the time this button can be clicked.
                this._ImportThread = new ThreadImportFiles(this._FoundShapeFiles, this._AssignedFileLayerNames, ws);
                this._ImportThread.WorkCompleted += new EventHandler<ThreadImportFiles.WorkCompletedEventArgs>(_ImportThread_WorkCompleted);
                this._ImportThread.WorkProgress += new EventHandler<ThreadImportFiles.WorkProgressEventArgs>(_ImportThread_WorkProgress);

                Thread importThread = new Thread(this._ImportThread.Start);
                importThread.IsBackground = true;
                importThread.Name = "DeLorme MassImport - Import Files";
                importThread.Priority = ThreadPriority.Normal;
                importThread.Start();

                // The flag and the caption flip only after the thread has started, so the next
                // click on the button cancels this run.
                this.btnImport.Tag = true;
                this.btnImport.Content = "Cancel";

                #endregion
            }
        }

        private void _ImportThread_WorkProgress(object sender, ThreadImportFiles.WorkProgressEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    this.UpdateImportProgress(e.LogMessage, e.PercentComplete, e.InfoMessage);
                }));
        }

        /// <summary>
        /// Adds one paragraph per progress event, and an empty message gives an empty line. The
        /// zero margin keeps the lines packed together without paragraph spacing. Percentage uses
        /// the same 0 to 1 scale as the scan, and completion passes 1.
        /// </summary>
        private void UpdateImportProgress(string LogMessage, double Percentage, string InfoMessage)
        {
            Paragraph para = new Paragraph();
            if (!string.IsNullOrWhiteSpace(LogMessage)) para.Inlines.Add(new Run(LogMessage.Trim()));
            para.Margin = new Thickness(0);
            this.txtImportLog.Document.Blocks.Add(para);

            this.barImport.Value = Percentage;
            this.txtImportStatus.Text = InfoMessage;

            txtImportLog.ScrollToEnd();

            // The match ignores case and needs both phrases in the same message. The flag stops
            // the warning from showing again for later matching lines.
            if (!string.IsNullOrWhiteSpace(LogMessage) && LogMessage.ToLowerInvariant().Contains("The database returned multiple records".ToLowerInvariant()) && LogMessage.ToLowerInvariant().Contains("for that layer.".ToLowerInvariant()) && !this._hasShownFixNeededWarning)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    System.Windows.MessageBox.Show("It was detected that your version of XMapImport.exe may need to be upgraded, as an error was returned from the database. Layers that are to get appended aren't being imported properly. Please contact XMap Support at DeLorme to correct." + Environment.NewLine + "It is recommended that you cancel this import.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
                this._hasShownFixNeededWarning = true;
            }
        }

        /// <summary>
        /// "Finished." is always logged first. An OK status moves on to the review tab; any other
        /// status, which the import tests expect after a cancel, re-enables the button that the
        /// cancel disabled, so the user can run again.
        /// </summary>
        private void _ImportThread_WorkCompleted(object sender, ThreadImportFiles.WorkCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    this.UpdateImportProgress(Environment.NewLine + "Finished.", 1, "Import Complete");
                }));
            if (e.Status == ThreadImportFiles.WorkCompletedEventArgs.WorkStatusEnum.OK)
            {
                //import finished
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate()
                    {
                        this.UpdateImportFinished();
                    }));
            }
            else
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate()
                    {
                        this.btnImport.IsEnabled = true;
                    }));
            }
        }

        /// <summary>
        /// Locks every tab but the last, so the wizard can't be run again from this window. WPF
        /// lets a FlowDocument belong to only one RichTextBox at a time, so the log is detached by
        /// giving the import box a new document before it is handed to the review box.
        /// </summary>
        private void UpdateImportFinished()
        {
            this.tabDirectory.IsEnabled = false;
            this.tabScanFiles.IsEnabled = false;
            this.tabSelectDatabase.IsEnabled = false;
            this.tabSetLayers.IsEnabled = false;
            this.tabFinished.IsEnabled = true;
            this.tabDoImport.IsEnabled = false;

            this.mainTab.SelectedItem = this.tabFinished;

            FlowDocument fd = this.txtImportLog.Document;
            this.txtImportLog.Document = new FlowDocument();

            this.txtImportReviewLog.Document = fd;
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.Close();
        }

        private void mnuHelp_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Process.Start with a web address depends on shell execution to open the default
            // browser.
            System.Diagnostics.Process.Start("http://shapeimporter.example/DeLorme/ShapeImporter/help/index.html");
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // ShowDialog blocks until the about box closes.
            frmAbout aboutDlg = new frmAbout(this);
            aboutDlg.ShowDialog();
        }
        #endregion
    }
}
