/*
 * Lets a WPF visual act as the owner for Windows Forms APIs by wrapping its native window handle
 * in an IWin32Window.
 */
using System;
using System.Windows.Interop;
using System.Windows.Media;

namespace PRIVOVIO.DeLorme_MassImport
{
    public static class MyWpfExtensions
    {

        #region inner classes

        /// <summary>
        /// Wraps a raw handle, exposed only through the explicit IWin32Window.Handle member.
        /// </summary>
        private class OldWindow : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;

            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members

            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }

            #endregion
        }

        #endregion


        public static System.Windows.Forms.IWin32Window GetIWin32Window(this System.Windows.Media.Visual visual)
        {
            // The visual must already be shown in an HWND-backed window; otherwise source is null
            // and reading source.Handle throws NullReferenceException.
            HwndSource source = System.Windows.PresentationSource.FromVisual(visual) as HwndSource;
            System.Windows.Forms.IWin32Window win = new OldWindow(source.Handle);
            return win;
        }


    }
}
