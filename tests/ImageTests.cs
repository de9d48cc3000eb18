/*
 * Checks the image path of USIClass, using scans that are "picture" lines naming bitmap files
 * written by the Pictures helper. Open sets the working mode and a 100 by 100 preview control
 * before any scan, so captures are fitted to that area. The tests follow the trigger, progress,
 * ready and preview events and the scaling of captures. They also cover disposal of notices,
 * saving by file extension, and the error for a picture that cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VALDEMEX.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// A driver whose scans are picture lines of new .bmp files of the given sizes.
        /// </summary>
        private static Driver Pictures(params Size[] sizes)
        {
            Driver driver = new Driver(null);
            List<string> lines = new List<string>();
            foreach( Size size in sizes )
            {
                // The file name comes from the size, such as 40x30.bmp, and the scan line is
                // "picture" followed by the full path.
                string file = Path.Combine(driver.Folder, size.Width + "x" + size.Height + ".bmp");
                using( Bitmap picture = new Bitmap(size.Width, size.Height) )
                {
                    picture.Save(file, ImageFormat.Bmp);
                }
                lines.Add("picture " + file);
            }
            driver.WriteScans(lines.ToArray());
            return driver;
        }

        private static USIClass Open(Driver driver, USIClass.WorkingMode mode)
        {
            USIClass usi = driver.Open();
            usi.SetWorkingMode(mode);
            // The control's 100 by 100 size is the area that captures are fitted into.
            usi.SetPreview(new Control { Size = new Size(100, 100) }, 1000);
            return usi;
        }

        [Fact]
        public void CaptureFitsThePreviewWithItsAspectRatio()
        {
            using( Driver driver = Pictures(new Size(40, 30), new Size(200, 100)) )
            {
                USIClass usi = Open(driver, USIClass.WorkingMode.SWM_IMAGE);
                int triggers = 0;
                List<int> progress = new List<int>();
                List<Size> captures = new List<Size>();
                usi.ImageTrigger += (sender, e) => triggers++;
                usi.ImageProgress += (sender, e) => progress.Add(e.Percentage);
                usi.ImageReady += (sender, e) => captures.Add(e.Capture.Size);
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => captures.Count == 2));
                Assert.Equal(2, triggers);
                // Each picture reports progress at 50 and then at 100 percent.
                Assert.Equal(new[] { 50, 100, 50, 100 }, progress);
                // The 40x30 picture already fits 100x100 and keeps its size. The 200x100 picture
                // is scaled on both sides by 100/200 to 100x50, which keeps its 2:1 ratio.
                Assert.Equal(new[] { new Size(40, 30), new Size(100, 50) }, captures);
            }
        }

        [Fact]
        public void ReleasedOrFailedNoticeLeavesNoDisposedCapture()
        {
            using( Driver driver = Pictures(new Size(40, 30), new Size(50, 40), new Size(60, 50)) )
            {
                USIClass usi = Open(driver, USIClass.WorkingMode.SWM_IMAGE);
                List<ImageReadyEventArgs> notices = new List<ImageReadyEventArgs>();
                Size second = Size.Empty;
                usi.ImageReady += (sender, e) =>
                {
                    notices.Add(e);
                    if( notices.Count == 2 )
                    {
                        // The first notice released late; then a preview with no room, which
                        // no capture fits.
                        notices[0].Dispose();
                        // The second capture still reads as 50x40 after the first notice has been
                        // disposed.
                        second = e.Capture.Size;
                        usi.SetPreview(new Control { Size = Size.Empty }, 1000);
                    }
                };
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => notices.Count == 3));
                Assert.Equal(new Size(50, 40), second);
                // With a zero-size preview the third notice still arrives, but its Capture is
                // null.
                Assert.Null(notices[2].Capture);
            }
        }

        [Fact]
        public void PreviewModeRaisesImagePreview()
        {
            using( Driver driver = Pictures(new Size(40, 30)) )
            {
                USIClass usi = Open(driver, USIClass.WorkingMode.SWM_IMAGE_PREVIEW);
                Size preview = Size.Empty;
                usi.ImagePreview += (sender, e) => preview = e.Preview.Size;
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => preview != Size.Empty));
                // 40x30 fits inside the 100x100 preview, so the preview image keeps its size.
                Assert.Equal(new Size(40, 30), preview);
            }
        }

        [Fact]
        public void SaveImageWritesItsExtensionsFormat()
        {
            using( Driver driver = Pictures(new Size(120, 90)) )
            {
                USIClass usi = Open(driver, USIClass.WorkingMode.SWM_IMAGE);
                bool ready = false;
                usi.ImageReady += (sender, e) => ready = true;
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => ready));
                foreach( string extension in new[] { ".bmp", ".jpg", ".jpeg", ".tif", ".tiff" } )
                {
                    string file = Path.Combine(driver.Folder, "saved" + extension);
                    Assert.True(usi.SaveImage(file, 80), extension);
                    using( Image saved = Image.FromFile(file) )
                    {
                        // The saved file keeps the picture's 120x90, although fitting it into
                        // 100x100 would give 100x75, so SaveImage writes the full-size image.
                        Assert.Equal(new Size(120, 90), saved.Size);
                    }
                }
                // .png is refused, and so is the upper-case .BMP, so the extension check is
                // case-sensitive; a refused call writes no file.
                foreach( string extension in new[] { ".png", ".BMP" } )
                {
                    string file = Path.Combine(driver.Folder, "refused" + extension);
                    Assert.False(usi.SaveImage(file, 80), extension);
                    Assert.False(File.Exists(file), extension);
                }
            }
        }

        [Fact]
        public void PictureThatCannotBeLoadedRaisesAnError()
        {
            using( Driver driver = new Driver("picture /nonexistent/scene.bmp") )
            {
                USIClass usi = Open(driver, USIClass.WorkingMode.SWM_IMAGE);
                ErrorEventArgs error = null;
                usi.ErrorEvent += (sender, e) => error = e;
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => error != null));
                // The error text names the path of the picture that failed to load.
                Assert.Contains("/nonexistent/scene.bmp", error.ErrorInfo);
            }
        }
    }
}
