/*
 * Turns a bitmap handle into an Image that is carried as preview event data.
 */
using System;
using System.Drawing;

namespace VALDEMEX
{
	public class ImagePreviewEventArgs : EventArgs
	{
        /// <summary>
        /// This field is static, so all instances share one image, and each new instance disposes
        /// the previous image.
        /// </summary>
        private static Image _imagePreview;

        public ImagePreviewEventArgs( IntPtr hBitmap )
		{
			if( _imagePreview != null )
              _imagePreview.Dispose();

            _imagePreview =	Image.FromHbitmap( hBitmap);
		}

		/// <summary>
		/// Image for DecodePreview.
		/// </summary>
		public Image Preview
		{
            get { return _imagePreview; }
		}
	}
}
