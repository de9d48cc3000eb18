/*
 * Checks how USIClass starts and shuts down through Driver. It tests version parsing from
 * USI_VERSION, and that reads from the scans file arrive only after EnableScanner. It also tests
 * that closing the owning form writes the settings file and leaves the object disposed, so later
 * calls throw. Dispose and the form's close may come in either order and together release only
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VALDEMEX.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectReadsTheVersionAndClosingSavesAndReleases()
        {
            using( Driver driver = new Driver(null) )
            {
                // Set after the Driver is built, because its constructor clears USI_VERSION;
                // "5.31.120405" splits into major 5, minor 31 and build "120405".
                Environment.SetEnvironmentVariable("USI_VERSION", "5.31.120405");
                USIClass usi = driver.Open();
                uint major = 0, minor = 0;
                string build;
                usi.USIGetVersion(ref major, ref minor, out build);
                Assert.Equal(new object[] { 5u, 31u, "120405" }, new object[] { major, minor, build });
                Assert.False(File.Exists(driver.SettingsFile));

                // The close is what saves: the settings file is absent before it and present after
                // it, and from then on the object is disposed.
                driver.Form.Close();
                Assert.True(File.Exists(driver.SettingsFile));
                Exception e = Assert.Throws<Exception>(() => usi.EnableScanner(true));
                Assert.Equal("USIClass has been disposed.", e.Message);
            }
        }

        [Fact]
        public void ScanRaisesDataReadyOnlyWhileScanning()
        {
            using( Driver driver = new Driver("CODE39 ABC-123", "QRCode hello world") )
            {
                USIClass usi = driver.Open();
                List<USIEventArgs> reads = new List<USIEventArgs>();
                usi.DataReady += (sender, e) => reads.Add(e);
                // Pumps for 400 ms with the scanner still off; any read arriving here fails the
                // empty check below.
                Driver.Pump(() => reads.Count > 0, 400);
                Assert.Empty(reads);

                Assert.True(usi.EnableScanner(true));
                Assert.True(Driver.Pump(() => reads.Count == 2));
                Assert.Equal("ABC-123", reads[0].BarcodeData);
                Assert.Equal(2u, reads[0].BarcodeType);
                Assert.Equal("CODE39", reads[0].BarcodeName);
                // The length 7 is the character count of "ABC-123".
                Assert.Equal(7u, reads[0].BarcodeLength);
                Assert.Equal("hello world", reads[1].BarcodeData);
                Assert.Equal("QRCode", reads[1].BarcodeName);
            }
        }

        [Fact]
        public void DisposeThenCloseReleasesOnce()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                Exception thrown = null;
                // Exceptions thrown on the UI thread while the form closes go to ThreadException
                // rather than to the test, so they are captured here and checked to be absent.
                ThreadExceptionEventHandler keep = (sender, args) => thrown = args.Exception;
                Application.ThreadException += keep;
                usi.Dispose();
                driver.Form.Close();
                // A second Dispose after the close must not throw either.
                usi.Dispose();
                Application.ThreadException -= keep;
                Assert.Null(thrown);
                Exception e = Assert.Throws<Exception>(() => usi.GetScannerID());
                Assert.Equal("USIClass has been disposed.", e.Message);
            }
        }
    }
}
