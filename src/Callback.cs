/*
 * Routes the application-defined WM_USI window message to a USIClass container by passing its
 * WParam and LParam to OnUSI. Every message, WM_USI included, then goes on to the base window
 * procedure.
 */
using Microsoft.WindowsCE.Forms;

namespace VALDEMEX
{
    class Callback : MessageWindow
    {
        public const int WM_USER     = 0x400;
        /// <summary>
        /// WM_USI is the first value above WM_USER, where the application-defined message range
        /// begins.
        /// </summary>
        public const int  WM_USI = WM_USER + 1;

        USIClass container;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">Container.</param>
        public Callback(USIClass container)
        {
            this.container = container;
        }

		/// <summary>
        /// Provide window procedure.
        /// </summary>
        /// <param name="m">The message to process.</param>
        protected override void WndProc(ref Message m)
        {
            switch( m.Msg )
            {
                case WM_USI:
                    container.OnUSI(m.WParam,m.LParam);
                    break;
            }
			base.WndProc(ref m);
        }
    }
}
