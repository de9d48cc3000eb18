/*
 * Exercises the scanner's settings and read calls one at a time, each on a fresh Driver folder
 * with its own scans and settings files. Reads and errors arrive as events, so a test starts the
 * scanner and then pumps messages until the expected event count is reached. Driver.Pump returns
 * false on timeout, and the Assert.True around it turns that into a failure. The settings tests go
 * through getters, the raw profile bytes, the BCRCTL structure and settings files, and check that
 * values round-trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace VALDEMEX.Tests
{
    public class DriverCallTests
    {
        [Fact]
        public void AutoScanTakesLinesAtTheInterval()
        {
            using( Driver driver = new Driver("CODE39 A", "CODE39 B", "CODE39 C") )
            {
                USIClass usi = driver.Open();
                Stopwatch clock = Stopwatch.StartNew();
                List<long> times = new List<long>();
                usi.DataReady += (sender, e) => times.Add(clock.ElapsedMilliseconds);
                // An interval of 0 is refused and leaves auto-scan off.
                Assert.False(usi.StartAutoScan(0));
                Assert.False(usi.IsAutoScanning);
                Assert.True(usi.StartAutoScan(400));
                Assert.True(usi.IsAutoScanning);
                usi.EnableScanner(true);
                // Auto-scan takes one scan line per interval, so the three lines give three reads.
                Assert.True(Driver.Pump(() => times.Count == 3));
                // At 400 ms the gaps should be about 400; the range allows reads up to 50 ms early
                // and slow message pumping late.
                Assert.InRange(times[1] - times[0], 350, 2000);
                Assert.InRange(times[2] - times[1], 350, 2000);
                usi.StopAutoScan();
                Assert.False(usi.IsAutoScanning);
            }
        }

        [Fact]
        public void SettingAndPreviewModesReadNoBarcode()
        {
            using( Driver driver = new Driver("CODE39 A", "NONE 1", "CODE39 B", "NONE 2", "CODE39 C") )
            {
                USIClass usi = driver.Open();
                List<string> reads = new List<string>();
                int errors = 0;
                usi.DataReady += (sender, e) => reads.Add(e.BarcodeData);
                usi.ErrorEvent += (sender, e) => errors++;
                // Neither setting mode nor image-preview mode raises DataReady; each is left after
                // one error. Back in barcode mode the only read is C, so A and B were used up
                // without being read.
                Assert.True(usi.SetWorkingMode(USIClass.WorkingMode.SWM_SETTING));
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => errors == 1));
                usi.SetWorkingMode(USIClass.WorkingMode.SWM_IMAGE_PREVIEW);
                Assert.True(Driver.Pump(() => errors == 2));
                usi.SetWorkingMode(USIClass.WorkingMode.SWM_BARCODE);
                Assert.True(Driver.Pump(() => reads.Count == 1));
                Assert.Equal("C", reads[0]);
            }
        }

        [Fact]
        public void UnknownSymbologyRaisesTheDeviceError()
        {
            using( Driver driver = new Driver("NOSUCH 42") )
            {
                USIClass usi = driver.Open();
                ErrorEventArgs error = null;
                usi.ErrorEvent += (sender, e) => error = e;
                usi.EnableScanner(true);
                // ErrorCode 1 comes with a symbology name the device does not know, and the
                // message carries that name.
                Assert.True(Driver.Pump(() => error != null));
                Assert.Equal(1u, error.ErrorCode);
                Assert.Contains("NOSUCH", error.ErrorInfo);
            }
        }

        [Fact]
        public void ScansThatCannotBeOpenedRaiseTheSystemError()
        {
            using( Driver driver = new Driver(null) )
            {
                // This points USI_SCANS at a file that does not exist, after the Driver has
                // cleared it. The error then appears on opening alone, without EnableScanner.
                Environment.SetEnvironmentVariable("USI_SCANS", Path.Combine(driver.Folder, "missing"));
                USIClass usi = driver.Open();
                ErrorEventArgs error = null;
                usi.ErrorEvent += (sender, e) => error = e;
                Assert.True(Driver.Pump(() => error != null));
                Assert.Equal(2u, error.ErrorCode);
                Assert.Equal("No such file or directory", error.ErrorInfo);
            }
        }

        [Fact]
        public void EngineCommandShowsInTheProfileBytes()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                int size = usi.TohkenGetSettingProfileSize();
                // The stand-in's profile: BCRCTL, terminator, echo mode and sound, replace char, engine.
                int engine = Marshal.SizeOf(typeof(USIClass.BCRCTL)) + 4 + 4 + 128 + 4 + 2;
                byte[] profile = null;
                // SetHamster(7, 42) must show up as the byte 42 at offset 7 from the start of the
                // engine block.
                Assert.True(usi.SetHamster(7, 42));
                Assert.True(usi.TohkenGetCurrentSettings(ref profile));
                Assert.Equal(size, profile.Length);
                Assert.Equal(42, profile[engine + 7]);

                // Writing the byte back through TohkenApplySettings must change what the device
                // later reports, so the round trip works in both directions.
                profile[engine + 7] = 9;
                Assert.True(usi.TohkenApplySettings(profile));
                // A profile one byte shorter than the reported size is refused.
                Assert.False(usi.TohkenApplySettings(new byte[size - 1]));
                Assert.True(usi.TohkenGetCurrentSettings(ref profile));
                Assert.Equal(9, profile[engine + 7]);
            }
        }

        [Fact]
        public void TerminatorOutsideItsTypeIsRefused()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                Assert.Equal(USIClass.TerminatorType.TERMINATOR_ENTER, usi.GetTerminator());
                Assert.True(usi.SetTerminator(USIClass.TerminatorType.TERMINATOR_NONE));
                // 5 lies outside the TerminatorType values. The call fails, and the earlier
                // TERMINATOR_NONE stays in place.
                Assert.False(usi.SetTerminator((USIClass.TerminatorType)5));
                Assert.Equal(USIClass.TerminatorType.TERMINATOR_NONE, usi.GetTerminator());
            }
        }

        /// <summary>
        /// The POSIX dup and dup2 calls from the C library let the test swap the process's standard
        /// error, descriptor 2, for a file.
        /// </summary>
        [DllImport("libc")]
        private static extern int dup(int fd);
        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [Fact]
        public void ReadOKGivesTheGoodReadEcho()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                Assert.True(usi.SetGoodReadEcho(USIClass.EchoMode.GRE_PLAYSOUND, "good.wav"));
                string sound;
                Assert.Equal(USIClass.EchoMode.GRE_PLAYSOUND, usi.GetGoodReadEcho(out sound));
                Assert.Equal("good.wav", sound);

                string echo = Path.Combine(driver.Folder, "echo");
                // Keeps a copy of descriptor 2 so that standard error can be put back after ReadOK
                // writes its good-read echo there.
                int standardError = dup(2);
                using( FileStream file = File.Create(echo) )
                {
                    dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
                    usi.ReadOK();
                    // Restored while the file is still open, before the using block closes the
                    // descriptor that 2 was pointing at.
                    dup2(standardError, 2);
                }
                // For GRE_PLAYSOUND the echo is the sound name followed by a newline.
                Assert.Equal("good.wav\n", File.ReadAllText(echo));
            }
        }

        [Fact]
        public void ReplaceCharChangesScannedData()
        {
            using( Driver driver = new Driver("CODE128 A-B-C") )
            {
                USIClass usi = driver.Open();
                byte oldChr = 0, newChr = 0;
                // Every '-' in scanned data becomes '/', so "A-B-C" arrives as "A/B/C".
                Assert.True(usi.SetReplaceDataChar(true, (byte)'-', (byte)'/'));
                Assert.True(usi.GetReplaceDataChar(ref oldChr, ref newChr));
                Assert.Equal(new byte[] { (byte)'-', (byte)'/' }, new byte[] { oldChr, newChr });
                string data = null;
                usi.DataReady += (sender, e) => data = e.BarcodeData;
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => data != null));
                Assert.Equal("A/B/C", data);
            }
        }

        [Fact]
        public void SettingsFilesResetAndFormulaOnly()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                string file = Path.Combine(driver.Folder, "saved");
                USIClass.BCRCTL bcrctl = new USIClass.BCRCTL();
                // Two kinds of setting are changed, the terminator and a BCRCTL field, so that the
                // loads below can tell them apart.
                usi.SetTerminator(USIClass.TerminatorType.TERMINATOR_NONE);
                usi.TohkenGetCurrentSettings(ref bcrctl);
                bcrctl.bcrITF.nMax = 20;
                usi.TohkenApplySettings(ref bcrctl);
                Assert.True(usi.SaveSettingsToFile(file));
                Assert.False(usi.LoadSettingsFromFile(Path.Combine(driver.Folder, "missing")));

                // Reset goes back to TERMINATOR_ENTER and nMax 0, undoing both changes.
                Assert.True(usi.Reset());
                usi.TohkenGetCurrentSettings(ref bcrctl);
                Assert.Equal(USIClass.TerminatorType.TERMINATOR_ENTER, usi.GetTerminator());
                Assert.Equal(0, bcrctl.bcrITF.nMax);

                // With true as the second argument, the load restores the BCRCTL value (nMax 20)
                // but leaves the terminator at ENTER. The plain load below also brings back
                // TERMINATOR_NONE.
                Assert.True(usi.LoadSettingsFromFile(file, true));
                usi.TohkenGetCurrentSettings(ref bcrctl);
                Assert.Equal(USIClass.TerminatorType.TERMINATOR_ENTER, usi.GetTerminator());
                Assert.Equal(20, bcrctl.bcrITF.nMax);

                Assert.True(usi.LoadSettingsFromFile(file));
                Assert.Equal(USIClass.TerminatorType.TERMINATOR_NONE, usi.GetTerminator());
            }
        }

        [Fact]
        public void SavedCurrentSettingsAreWhereANewUSIClassStarts()
        {
            using( Driver driver = new Driver(null) )
            {
                USIClass usi = driver.Open();
                usi.SetTerminator(USIClass.TerminatorType.TERMINATOR_LINEFEED);
                Assert.True(usi.SaveCurrentSettings());
                usi.SetTerminator(USIClass.TerminatorType.TERMINATOR_RETURN);
                // Closing the form saves again and would write RETURN over the LINEFEED that
                // SaveCurrentSettings stored. So the saved file is copied aside here and put back
                // after the close.
                File.Copy(driver.SettingsFile, driver.SettingsFile + ".kept");
                driver.Form.Close();
                File.Copy(driver.SettingsFile + ".kept", driver.SettingsFile, true);

                Assert.Equal(USIClass.TerminatorType.TERMINATOR_LINEFEED, driver.Open().GetTerminator());
            }
        }

        [Theory]
        [InlineData("5.25.100603")]
        [InlineData("5.9.80101")]
        public void ClearedReadEnableStopsASymbology(string version)
        {
            using( Driver driver = new Driver("CODE39 A", "CODE128 B") )
            {
                Environment.SetEnvironmentVariable("USI_VERSION", version);
                USIClass usi = driver.Open();
                USIClass.BCRCTL bcrctl = new USIClass.BCRCTL();
                Assert.True(usi.TohkenGetCurrentSettings(ref bcrctl));
                Assert.Equal(USIClass.BCR_CODE39_READ_ENABLE, bcrctl.bcrCODE39.fMode);
                // The ~ operator widens the ushort to int, so the result is cast back with
                // unchecked to keep the low 16 bits, which clears only this flag.
                bcrctl.bcrCODE39.fMode &= unchecked((ushort)~USIClass.BCR_CODE39_READ_ENABLE);
                Assert.True(usi.TohkenApplySettings(ref bcrctl));

                List<string> reads = new List<string>();
                usi.DataReady += (sender, e) => reads.Add(e.BarcodeData);
                usi.EnableScanner(true);
                Assert.True(Driver.Pump(() => reads.Count == 1));
                // Waits a fixed 300 ms more, so a late CODE39 read would still land in the list
                // and fail the check.
                Driver.Pump(() => false, 300);
                Assert.Equal(new[] { "B" }, reads);
            }
        }

        [Fact]
        public void ScannerIdIsTheDevicesOwn()
        {
            using( Driver driver = new Driver(null) )
            {
                // Set after the Driver is built, because the test expects GetScannerID to return
                // this value as the number 7.
                Environment.SetEnvironmentVariable("USI_SCANNER_ID", "7");
                Assert.Equal(7u, driver.Open().GetScannerID());
            }
        }
    }
}
