namespace VALDEMEX
{
    using System;
    using System.Drawing;

    public class ImageReadyEventArgs : EventArgs, IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one image; constructing a new notice disposes the
        /// capture held by earlier ones.
        /// </summary>
        private static Image _imageCapture;
        /// <summary>
        /// The image this notice made, which its Dispose releases only while it is still the
        /// shared one.
        /// </summary>
        private Image capture;
        private bool disposed;

        public ImageReadyEventArgs(IntPtr hBitmap)
        {
            try
            {
                if (_imageCapture != null)
                {
                    _imageCapture.Dispose();
                    _imageCapture = null;
                }
                _imageCapture = capture = Image.FromHbitmap(hBitmap);
            }
            catch (Exception)
            {
                GC.Collect();
            }
        }

        public Image Capture
        {
            get { return _imageCapture; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Disposes the shared image only while it is this notice's own, so a newer notice's
                // image stays.
                if (disposing && _imageCapture != null && _imageCapture == capture)
                {
                    _imageCapture.Dispose();
                    _imageCapture = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Passes false, so finalization never touches the image.
        /// </summary>
        ~ImageReadyEventArgs()
        {
            Dispose(false);
        }
    }
}
