// Stand-in for Microsoft.WindowsCE.Forms of the .NET Compact Framework (see ../shared/STANDINS.md,
// part 1): a message window whose Hwnd is a native-callable procedure that posts to WndProc.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    /// <summary>
    /// A window message as WndProc receives it.
    /// </summary>
    public struct Message
    {
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;
    }

    /// <summary>
    /// Hidden window. Calling the procedure at Hwnd from any thread posts the message; WndProc runs
    /// later on the thread that created the window. After Dispose a post is dropped.
    /// </summary>
    public class MessageWindow : IDisposable
    {
        private delegate void WindowProcedure(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly WindowProcedure procedure;
        private readonly Control window = new Control();
        private readonly IntPtr hwnd;
        private volatile bool disposed;

        public MessageWindow()
        {
            // Reading Handle creates the window on this thread, which BeginInvoke needs.
            IntPtr handle = window.Handle;
            procedure = new WindowProcedure(Post);
            hwnd = Marshal.GetFunctionPointerForDelegate(procedure);
        }

        public IntPtr Hwnd
        {
            get { return hwnd; }
        }

        private void Post(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = new Message();
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;
            try
            {
                if( !disposed )
                {
                    window.BeginInvoke(new MethodInvoker(delegate
                    {
                        if( !disposed )
                        {
                            WndProc(ref m);
                        }
                    }));
                }
            }
            catch( InvalidOperationException )
            {
                // The window went away while posting: the message is dropped.
            }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public void Dispose()
        {
            disposed = true;
            window.Dispose();
        }
    }
}
