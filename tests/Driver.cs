using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VALDEMEX.Tests
{
    /// <summary>
    /// One USIClass on the stand-ins, created from a shown form, with its own USI_SCANS and
    /// USI_SETTINGS files in a new folder. Disposing closes the form.
    /// </summary>
    public sealed class Driver : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public Form Form;
        public USIClass Usi;

        /// <summary>
        /// The lines are the scanner's trigger pulls; null leaves USI_SCANS unset.
        /// </summary>
        public Driver(params string[] scans)
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("USI_SETTINGS", SettingsFile);
            Environment.SetEnvironmentVariable("USI_VERSION", null);
            Environment.SetEnvironmentVariable("USI_SCANS", null);
            if( scans != null )
            {
                WriteScans(scans);
            }
        }

        public void WriteScans(string[] scans)
        {
            Environment.SetEnvironmentVariable("USI_SCANS", Path.Combine(Folder, "scans"));
            File.WriteAllLines(Path.Combine(Folder, "scans"), scans);
        }

        public string SettingsFile
        {
            get { return Path.Combine(Folder, "USI.settings"); }
        }

        public USIClass Open()
        {
            Form = new Form();
            Form.Show();
            Usi = new USIClass(Form);
            return Usi;
        }

        /// <summary>
        /// Pumps the form's messages until done or the timeout; gives done's last answer.
        /// </summary>
        public static bool Pump(Func<bool> done, int milliseconds = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while( !done() && clock.ElapsedMilliseconds < milliseconds )
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return done();
        }

        public void Dispose()
        {
            if( Form != null )
            {
                Form.Close();
                Form.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }
}
