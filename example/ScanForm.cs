using System;
using System.Drawing;
using System.Windows.Forms;
using VALDEMEX;

namespace Example
{
    /// <summary>
    /// Lists what the scanner reads and shows its pictures. The optional first argument names the
    /// USIClass.WorkingMode to set, such as SWM_IMAGE.
    /// </summary>
    class ScanForm : Form
    {
        private readonly ListBox reads = new ListBox();
        private readonly PictureBox picture = new PictureBox();
        private readonly string workingMode;
        private USIClass usi;

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new ScanForm(args.Length > 0 ? args[0] : null));
        }

        ScanForm(string workingMode)
        {
            this.workingMode = workingMode;
            Text = "Scanner";
            ClientSize = new Size(480, 240);
            reads.Dock = DockStyle.Fill;
            picture.Dock = DockStyle.Right;
            picture.Width = 200;
            Controls.Add(reads);
            Controls.Add(picture);
            Load += new EventHandler(ScanForm_Load);
        }

        private void ScanForm_Load(object sender, EventArgs e)
        {
            // The form's handle exists now; closing the form releases the scanner.
            usi = new USIClass(this);
            usi.DataReady += (s, read) => reads.Items.Add(read.BarcodeName + ": " + read.BarcodeData);
            usi.ErrorEvent += (s, error) => reads.Items.Add("error " + error.ErrorCode + ": " + error.ErrorInfo);
            usi.ImageReady += (s, image) => ShowImage(image.Capture);
            usi.ImagePreview += (s, image) => ShowImage(image.Preview);
            usi.SetPreview(picture, 3000);
            if( workingMode != null )
            {
                usi.SetWorkingMode((USIClass.WorkingMode)Enum.Parse(typeof(USIClass.WorkingMode), workingMode));
            }
            usi.EnableScanner(true);
        }

        /// <summary>
        /// USIClass disposes the event's image later, so the picture box gets a copy.
        /// </summary>
        private void ShowImage(Image image)
        {
            if( picture.Image != null )
            {
                picture.Image.Dispose();
            }
            picture.Image = new Bitmap(image);
        }
    }
}
