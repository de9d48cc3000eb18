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
        private bool disposed;

        public ImageReadyEventArgs(IntPtr hBitmap)
        {
            try
            {
                if (_imageCapture != null)
                {
                    _imageCapture.Dispose();
                }
                _imageCapture = Image.FromHbitmap(hBitmap);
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
                // Disposes the shared image, which other instances still return from Capture.
                if (disposing && _imageCapture != null)
                {
                    _imageCapture.Dispose();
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
