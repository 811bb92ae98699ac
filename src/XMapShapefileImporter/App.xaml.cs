/*
 * Application class for the WPF importer, with no startup logic of its own.
 */
using System.Windows;

namespace PRIVOVIO.DeLorme_MassImport
{
    public class App : Application
    {
        public App()
            : base()
        {
            
        }
    }
}
