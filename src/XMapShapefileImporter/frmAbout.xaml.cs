/*
 * About box that shows the running assembly's version, closes on OK, and opens a clicked
 * hyperlink's target with the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PRIVOVIO.DeLorme_MassImport
{
    /// <summary>
    /// Interaction logic for frmAbout.xaml
    /// </summary>
    public partial class frmAbout : Window
    {
        /// <summary>
        /// Protected, so callers must use the constructor that takes an owner window.
        /// </summary>
        protected frmAbout()
        {
            InitializeComponent();
        }

        public frmAbout(System.Windows.Window parent) : this()
        {
            this.Owner = parent;
            txtVersion.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.Close();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Hyperlink link = sender as Hyperlink;
            if (link != null)
            {
                // Passing a URL string to Process.Start hands it to the shell, which opens it with
                // the default handler registered for that scheme.
                Process.Start(link.NavigateUri.ToString());
            }
        }
    }
}
