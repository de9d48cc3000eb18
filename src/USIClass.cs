/*
 * Wraps the native USI.dll scanner library for a Windows Forms program and turns its window
 * messages into .NET events. The constructor reads the library version into strVersion, creates a
 * Callback window, registers that window's handle for WM_USI, and hooks the parent form's Closed
 * event so cleanup runs when the form closes. OnUSI takes a message's wParam code and lParam,
 * fetches decoded data, error text or a bitmap from the library, and raises DataReady, ErrorEvent,
 * ImageTrigger, ImageProgress, ImageReady or ImagePreview. Most public members first check myUSI,
 * which is null after cleanup, and then call one native export, turning a nonzero result into
 * true. The settings methods pick a native call path by comparing strVersion with fixed version
 * numbers.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VALDEMEX
{
    /// <summary>
    /// A single instance owns one registration with USI.dll. Cleanup runs once, from the parent
    /// form's Closed event or from Dispose, whichever comes first.
    /// </summary>
    public class USIClass
    {
        #region Constants
        /// <summary>
        /// Codes that OnUSI compares with wParam. A code with no case in its switch, such as
        /// SM_ACK, is ignored without any event.
        /// </summary>
        private const int SM_ERROR_SYS    = 1;
        private const int SM_ERROR_COMM   = 10;
        private const int SM_ERROR        = 2;
        private const int SM_EVENT        = 3;
        private const int SM_REPLY        = 4;
        private const int SM_DATAREADY    = 5;
        private const int SM_ACK          = 6;
        private const int SM_NAK          = 7;
        private const int SM_NOREAD       = 8;
        private const int SM_RETRY        = 9;
        private const int SM_TRIGGER      = 15;
        private const int SM_REFRESH      = 18;
        private const int SM_IMAGEREADY   = 20;
        private const int SM_IMAGEPREVIEW = 21;
        private const int SM_PREVIEW      = 25;
        private const int SM_CAPTURE      = 26;
        private const int SM_PACKET       = 50;
        private const int SM_PROGRESS_IMAGE = 101;

        /// <summary>
        /// Code page value passed to MultiByteToWideChar when the raw barcode bytes become a
        /// string.
        /// </summary>
        private const int CP_ACP = 0;
        #endregion

        #region Variables
        /// <summary>
        /// Window whose handle is registered with USI_Register. It is disposed and set to null
        /// during cleanup.
        /// </summary>
        private Callback msgUSI;
        /// <summary>
        /// Top-level form whose Closed event starts cleanup. It is set on the UI thread by
        /// USISetParent.
        /// </summary>
        private Form parentForm;
        #endregion

        #region Events
        public delegate void USIEventHandler(object sender, USIEventArgs e);
        /// <summary>
        /// Raised after USI_GetData succeeds, with the decoded text, the type code, the barcode
        /// name and the raw bytes.
        /// </summary>
        public event USIEventHandler DataReady;

        public delegate void ImageTriggerEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised on SM_TRIGGER with empty EventArgs.
        /// </summary>
        public event ImageTriggerEventHandler ImageTrigger;

        public delegate void ImageProgressEventHandler(object sender, ImageProgressEventArgs e);
        /// <summary>
        /// Raised on SM_PROGRESS_IMAGE. The value passed is lParam read as an int.
        /// </summary>
        public event ImageProgressEventHandler ImageProgress;

        public delegate void ImageReadyEventHandler(object sender, ImageReadyEventArgs e);
        /// <summary>
        /// The bitmap handle in the event args is deleted as soon as the handlers return, so a
        /// handler must copy the image and not keep the handle.
        /// </summary>
        public event ImageReadyEventHandler ImageReady;

        public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
        /// <summary>
        /// Raised for both SM_ERROR_SYS and SM_ERROR. Only the source of the error number and text
        /// differs.
        /// </summary>
        public event ErrorEventHandler ErrorEvent;

        public delegate void ImagePreviewEventHandler(object sender, ImagePreviewEventArgs e);
        /// <summary>
        /// As with ImageReady, the handle is valid only while the handlers run.
        /// </summary>
        public event ImagePreviewEventHandler ImagePreview;
        #endregion
        #region DLL
        [DllImport("USI.dll")]
        private static extern void USI_GetVersion(ref uint major, ref uint minor, char[] build);
        [DllImport("USI.dll")]
        private static extern int USI_Register(IntPtr hWnd, uint msgId);
        [DllImport("USI.dll")]
        private static extern void USI_Unregister();
        [DllImport("USI.dll")]
        private static extern int USI_EnableScan(int enable);
        [DllImport("USI.dll")]
        private static extern uint USI_GetDataLength();
        [DllImport("USI.dll")]
        private static extern uint USI_GetData(byte[] pData, uint len, out uint type);
        [DllImport("USI.dll")]
        private static extern void USI_ReadOK();
        [DllImport("USI.dll")]
        private static extern int USI_Reset();
        [DllImport("USI.dll")]
        private static extern void USI_ResetData();
        [DllImport("coredll.dll")]
        private static extern int MultiByteToWideChar( uint CodePage, uint dwFlags, [MarshalAs(UnmanagedType.LPArray)] byte[] lpMultiByteStr, int cbMultiByte, StringBuilder lpWideCharStr, int cchWideChar );
        [DllImport("USI.dll")]
        private static extern IntPtr USI_GetImageBitmap(out Size sz);
        [DllImport("USI.dll")]
        private static extern int USI_SaveImageToFile(string sFilename, int compressionFactor);
        [DllImport("USI.dll")]
        private static extern int USI_StartAutoScan(uint interval);
        [DllImport("USI.dll")]
        private static extern void USI_StopAutoScan();
        [DllImport("USI.dll")]
        private static extern int USI_IsAutoScanning();
        [DllImport("USI.dll")]
        private static extern int USI_SetWorkingMode(int mode);
        [DllImport("USI.dll")]
        private static extern void USI_EnablePromptMessage(int enable);
        [DllImport("USI.dll")]
        private static extern void USI_EnableErrorMessage(int enable);
        [DllImport("USI.dll")]
        private static extern uint USI_GetErrorInfo(StringBuilder buffer, uint len);
        [DllImport("USI.dll")]
        private static extern uint USI_GetLastSysError(StringBuilder buffer, uint len);
        [DllImport("USI.dll")]
        private static extern int HAM_SendCommand_Set(ushort len, byte cmdID, byte opcode, byte setting, uint timeout);
        [DllImport("USI.dll")]
        private static extern int USI_SaveCurrentSettings();
        [DllImport("USI.dll")]
        private static extern int USI_SaveSettingsToFile(string fileName);
        [DllImport("USI.dll")]
        private static extern int USI_LoadSettingsFromFile(string fileName, int formulaOnly);
        [DllImport("USI.dll")]
        private static extern int USI_GetTerminator();
        [DllImport("USI.dll")]
        private static extern int USI_SetTerminator(int terminator);
        [DllImport("USI.dll")]
        private static extern int USI_GetBarcodeName(uint type, StringBuilder buffer, uint len);
        [DllImport("USI.dll")]
        private static extern int USI_GetGoodReadEcho(StringBuilder buffer, uint len);
        [DllImport("USI.dll")]
        private static extern int USI_SetGoodReadEcho(int mode, string soundFileName);

        [DllImport("USI.dll", EntryPoint = "Tohken_GetCurrentSettings")]
        private static extern int Tohken_GetCurrentSettings(ref BCRCTL bcdctl);
        [DllImport("USI.dll")]
        private static extern IntPtr Tohken_GetBCRCTLFromSettingProfile(IntPtr settings, int len);
        [DllImport("USI.dll")]
        private static extern int Tohken_ApplySettings(ref BCRCTL bcdctl);

        [DllImport("USI.dll", EntryPoint="Tohken_GetCurrentSettings")]
        private static extern bool Tohken_GetCurrentSettings(IntPtr tpf, int len);
        [DllImport("USI.dll", EntryPoint = "Tohken_ApplySettings")]
        private static extern bool Tohken_ApplySettings(IntPtr tpf, int len);
        [DllImport("USI.dll")]
        private static extern int Tohken_GetSettingProfileSize();        

        [DllImport("USI.dll")]
        private static extern uint USI_GetScannerID();
        [DllImport("USI.dll")]
        private static extern void USI_SetPreviewSize(ref Size sz);
        [DllImport("USI.dll")]
        private static extern void USI_SetPreviewTimeout(uint timeout);
        [DllImport("USI.dll")]
        private static extern IntPtr USI_ResizeBitmap(IntPtr hbmp, int cx, int cy, int keepratio);
        [DllImport("coredll.dll")]
        private static extern bool DeleteObject(IntPtr hobj);

        [DllImport("USI.dll")]
        private static extern bool USI_SetReplaceDataChar(bool enable, byte oldChr, byte newChr);
        [DllImport("USI.dll")]
        private static extern bool USI_GetReplaceDataChar(ref byte p_oldChr, ref byte p_newChr);
        #endregion
        #region Constructor & Destructor
        public USIClass( Form parent )
        {
            // Runs before myUSI is set. USIGetVersion has no disposal check, so this order works.
            USIGetVersion(ref major, ref minor, out build);
            // This produces text like "5.25.100603", which is compared as a Version in the Tohken
            // methods.
            strVersion = major.ToString() + "." + minor.ToString() + "." + build;
            // A non-null myUSI marks the instance as live for every guarded member.
            myUSI = this;
            msgUSI = new Callback(this);
            // The handle of msgUSI's window is registered for WM_USI, and a zero result aborts
            // construction.
            if( USI_Register(msgUSI.Hwnd, Callback.WM_USI) == 0 )
            {
                msgUSI.Dispose();
                throw new ApplicationException ("USI register failed!");
            }
            // Scanning starts switched off, and the caller must enable it with
            // EnableScanner(true).
            USI_EnableScan(0);

            if( parent != null )
            {
                SetParent setParent = new SetParent(USISetParent);
                // Invoke runs USISetParent on the thread that owns parent, so the Closed handler
                // is attached from the UI thread.
                parent.Invoke( setParent, new object[] {parent} );
            }
        }

        private delegate void SetParent(Form parent);

        /// <summary>
        /// Runs on the UI thread through Invoke from the constructor.
        /// </summary>
        private void USISetParent(Form parent)
        {
            // Hooks the form's top-level control, which is the form itself unless it sits inside
            // another control.
            parentForm = (Form)(parent.TopLevelControl);
            parentForm.Closed += new EventHandler(parentForm_Closed);
        }

        private void parentForm_Closed(object sender, EventArgs e)
        {
            // Cleanup runs once only. A second run, such as Dispose after the form has closed,
            // does nothing because myUSI is already null.
            if( myUSI == null || bDisposed )
            {
                return;
            }
            // Settings are saved while the library is still registered. Then the window is
            // disposed, scanning is switched off and the registration is removed.
            USI_SaveCurrentSettings();
            msgUSI.Dispose();
            msgUSI = null;
            USI_EnableScan(0);
            USI_Unregister();
            // From here on every guarded member throws "USIClass has been disposed."
            myUSI = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        private bool bDisposed = false;
        /// <summary>
        /// disposing is not read. Both paths run the same cleanup, and bDisposed is set only after
        /// it finishes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            parentForm_Closed(this, null);
            bDisposed = true;
        }
        #endregion

        /// <summary>
        /// wParam holds one of the SM_ codes. lParam is read only for SM_PROGRESS_IMAGE, where it
        /// carries the progress value.
        /// </summary>
        internal void OnUSI( IntPtr wParam, IntPtr lParam )
        {
            // A message that arrives after cleanup throws here.
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            switch( wParam.ToInt32() )
            {
                case SM_ERROR_SYS:
                    {
                        // The buffer holds 1024 chars, and its capacity is the length passed to
                        // the library.
                        StringBuilder buffer = new StringBuilder(1024);
                        uint errNo = USI_GetLastSysError( buffer, (uint)buffer.Capacity );
                        ErrorEventArgs err = new ErrorEventArgs(errNo, buffer.ToString());
                        if( ErrorEvent != null )
                            ErrorEvent( this, err );
                    }
                    break;
                case SM_ERROR:
                    {
                        StringBuilder buffer = new StringBuilder(1024);
                        uint errNo = USI_GetErrorInfo( buffer, (uint)buffer.Capacity );
                        ErrorEventArgs err = new ErrorEventArgs(errNo, buffer.ToString());
                        if( ErrorEvent != null )
                            ErrorEvent( this, err );
                    }
                    break;
                // These three codes are accepted and ignored on purpose, with no event.
                case SM_ERROR_COMM:
                case SM_EVENT:
                case SM_REPLY:
                    break;
                case SM_DATAREADY:
                    {
                        // The buffer and the length passed on are two bytes larger than the
                        // reported data. For example, a reported 10 gives a 12-byte buffer, and 12
                        // is given to USI_GetData and to MultiByteToWideChar.
                        uint length = USI_GetDataLength();
                        length += 2;
                        byte[] pbuf = new byte[length];
                        uint type;
                        if( USI_GetData( pbuf, length, out type ) != 0 )
                        {
                            // The read is acknowledged to the library before any handler runs, so
                            // an exception in a handler does not hold back the acknowledgement.
                            USI_ReadOK();

                            // The StringBuilder capacity equals the byte count, so one char is
                            // allowed per byte.
                            StringBuilder sb = new StringBuilder((int)length);
                            MultiByteToWideChar( CP_ACP, 0, pbuf, (int)length, sb, sb.Capacity );
                            StringBuilder sbBarcodeName = new StringBuilder(64);
                            // The type code reported by USI_GetData is looked up as a name of at
                            // most 64 chars.
                            USI_GetBarcodeName( type, sbBarcodeName, (uint)sbBarcodeName.Capacity );
                            if( DataReady != null )
                            {
                                USIEventArgs e = new USIEventArgs( sb.ToString(), type, sbBarcodeName.ToString() );
                                // The raw buffer, including its two extra bytes, is attached for
                                // handlers that need the bytes rather than the converted text.
                                e.SetPrimalData(pbuf);
                                DataReady( this, e );
                            }
                        }
                        else
                            USI_ResetData();
                    }
                    break;
                case SM_TRIGGER:
                    if( ImageTrigger != null )
                    {
                        EventArgs e = new EventArgs();
                        ImageTrigger( this, e );
                    }
                    break;
                case SM_PROGRESS_IMAGE:
                    if( ImageProgress != null )
                    {
                        ImageProgressEventArgs e = new ImageProgressEventArgs(lParam.ToInt32());
                        ImageProgress( this, e );
                    }
                    break;
                case SM_IMAGEREADY:
                    {
                        IntPtr hbmp = IntPtr.Zero,
                               hbmpNew = IntPtr.Zero;
                        Size sz;
                        
                        // When no bitmap comes back, a collection is forced and the method returns
                        // at once, with no ImageReady event.
                        hbmp = USI_GetImageBitmap( out sz );
                        if( hbmp == IntPtr.Zero )
                        {
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            return;
                        }
                        
                        // The image is shrunk when either side exceeds the preview size. For
                        // example, a 640x480 bitmap with a 320x240 preview is resized with ratio
                        // kept. m_sizePreview is 0 by 0 until SetPreview runs, so before then any
                        // bitmap with a positive side is resized.
                        if( sz.Width > m_sizePreview.Width 
                         || sz.Height > m_sizePreview.Height )
                        {
                            hbmpNew = USI_ResizeBitmap (hbmp, m_sizePreview.Width, m_sizePreview.Height, 1);
                        }
                        else
                        {
                            hbmpNew = hbmp;
                        }
                        if( ImageReady != null )
                        {
                            ImageReadyEventArgs e = new ImageReadyEventArgs( hbmpNew );
                            ImageReady( this, e );
                        }
                        // The original handle is always freed, and the resized handle too when it
                        // differs, so handlers must be done with the bitmap by now.
                        DeleteObject( hbmp );
                        if( hbmpNew != hbmp )
                            DeleteObject( hbmpNew );
                    }
                    break;
                case SM_IMAGEPREVIEW:
                    {
                        IntPtr hbmp = IntPtr.Zero,
                               hbmpNew = IntPtr.Zero;
                        Size sz;
                        
                        hbmp = USI_GetImageBitmap( out sz );
                        if( hbmp == IntPtr.Zero )
                        {
                            // Unlike SM_IMAGEREADY, a missing preview bitmap throws out of OnUSI.
                            throw new ArgumentNullException ("Handle of Image.", "USI_GetImageBitmap return NULL.");
                        }
                        
                        // Same size test and resize as for SM_IMAGEREADY.
                        if( sz.Width > m_sizePreview.Width 
                         || sz.Height > m_sizePreview.Height )
                        {
                            hbmpNew = USI_ResizeBitmap (hbmp, m_sizePreview.Width, m_sizePreview.Height, 1);
                        }
                        else
                        {
						    hbmpNew = hbmp;
                        }
                        if( ImagePreview != null )
                        {
                            ImagePreviewEventArgs e = new ImagePreviewEventArgs( hbmpNew );
                                            ImagePreview( this, e );
                        }
                        DeleteObject( hbmp );
                        if( hbmpNew != hbmp )
                            DeleteObject( hbmpNew );
                    }
                    break;
            }
        }

        #region USI Function
        /// <summary>
        /// Returns true when USI_EnableScan returns nonzero for the requested state.
        /// </summary>
        public bool EnableScanner( bool enable )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( enable )
            {
                if( USI_EnableScan(1) == 0 )
                    return false;
                else
                    return true;
            }
            else
            {
                if( USI_EnableScan(0) == 0 )
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// The text in the 32-char buffer is cut at its first '.'. For example, "100603.2" followed
        /// by zeros yields "100603". Text with no '.' makes IndexOf return -1, and Substring then
        /// throws.
        /// </summary>
        public void USIGetVersion(ref uint major, ref uint minor, out string build)
        {
            char[] pBuild = new char[32];
            USI_GetVersion(ref major, ref minor, pBuild);
            build = new string(pBuild);
            build = build.Substring(0, build.IndexOf("."));
        }

        /// <summary>
        /// interval is passed unchanged to the library. The result is true when it returns nonzero.
        /// </summary>
        public bool StartAutoScan( uint interval )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_StartAutoScan( interval ) != 0 )
                return true;
            else
                return false;
        }

        public void StopAutoScan()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            USI_StopAutoScan();
        }

        /// <summary>
        /// Asks the library on each read, and nothing is cached.
        /// </summary>
        public bool IsAutoScanning
        {
            get
            {
                if( myUSI == null )
                {
                    throw new Exception("USIClass has been disposed.");
                }
                if( USI_IsAutoScanning() != 0 )
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// The enum value is passed as its int, so SWM_IMAGE sends 1.
        /// </summary>
        public bool SetWorkingMode( WorkingMode mode )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_SetWorkingMode( (int)mode ) != 0 )
                return true;
            else
                return false;
        }

        /// <summary>
        /// The extension check is case-sensitive. "a.BMP" returns false without calling the
        /// library, and any other extension also returns false.
        /// </summary>
        public bool SaveImage( string fileName, int compressionRatio )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( fileName.EndsWith(".bmp") 
                    || fileName.EndsWith(".jpg") 
                    || fileName.EndsWith(".jpeg") 
                    || fileName.EndsWith(".tif") 
                    || fileName.EndsWith(".tiff") )
            if( USI_SaveImageToFile( fileName, compressionRatio ) != 0 )
                return true;
            else
                return false;
            else    
                return false;                
        }

        /// <summary>
        /// Static and write-only, with no disposal check, so it works without a live instance.
        /// </summary>
        public static bool PromptMessage
        {
            set
            {
                USI_EnablePromptMessage( value?1:0 );
            }
        }

        public static bool ErrorMessage
        {
            set
            {
                USI_EnableErrorMessage( value?1:0 );
            }
        }

        /// <summary>
        /// Only OP_SETNEW is sent, by SetHamster.
        /// </summary>
        enum OPCode : byte
        {
            OP_SETNEW = 0,
            OP_SETDEFAULT = 1,
            OP_READCURRENT = 2,
            OP_SPECIAL = 3
        }
        /// <summary>
        /// Timeout passed with every HAM_SendCommand_Set call.
        /// </summary>
        const uint hamsterCmdTimeout = 3000;

        /// <summary>
        /// Returns true when the command call returns nonzero.
        /// </summary>
        public bool SetHamster( byte cmdID, byte setting )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            // The length is 4 and the opcode is OP_SETNEW. The timeout is hamsterCmdTimeout.
            if( HAM_SendCommand_Set( 4, cmdID, (byte)OPCode.OP_SETNEW, setting, hamsterCmdTimeout ) != 0 )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Numbered to match the ints exchanged with USI_GetTerminator and USI_SetTerminator.
        /// </summary>
        public enum TerminatorType
        {
            TERMINATOR_ENTER = 0,
            TERMINATOR_RETURN = 1,
            TERMINATOR_LINEFEED = 2,
            TERMINATOR_NONE = 3,
            TERMINATOR_ENTERENTER = 4,
        }

        public TerminatorType GetTerminator()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            // The raw int is cast as it is, so a value outside 0 to 4 becomes an unnamed
            // TerminatorType.
            return (TerminatorType)USI_GetTerminator();
        }

        public bool SetTerminator( TerminatorType terminator )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_SetTerminator( (int)terminator ) != 0 )
                return true;
            else
                return false;
        }

        public bool Reset()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_Reset() != 0 )
                return true;
            else
                return false;
        }

        public bool SaveCurrentSettings()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_SaveCurrentSettings() != 0 )
                return true;
            else
                return false;
        }

        public bool SaveSettingsToFile( string fileName )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_SaveSettingsToFile( fileName ) != 0 )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same as the two-argument overload with formulaOnly false, which passes 0.
        /// </summary>
        public bool LoadSettingsFromFile( string fileName)
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_LoadSettingsFromFile( fileName, 0 ) != 0 )
                return true;
            else
                return false;
        }

        public bool LoadSettingsFromFile( string fileName, bool formulaOnly )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_LoadSettingsFromFile( fileName, formulaOnly?1:0 ) != 0 )
                return true;
            else
                return false;
        }        

        /// <summary>
        /// Numbered to match the int mode used by the good-read echo calls.
        /// </summary>
        public enum EchoMode
        {
            GRE_PLAYSOUND = 0,
            GRE_BEEP = 1,
            GRE_NONE = 2
        }

        public EchoMode GetGoodReadEcho(out string soundFileName)
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            // The sound file name is limited to the 64-char capacity, and the returned int is cast
            // straight to EchoMode.
            StringBuilder sb = new StringBuilder(64);
            int echo = USI_GetGoodReadEcho( sb, (uint)sb.Capacity );
            soundFileName = sb.ToString();
            return (EchoMode)echo;
        }

        public bool SetGoodReadEcho( EchoMode mode, string soundFileName )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            if( USI_SetGoodReadEcho( (int)mode, soundFileName ) != 0 )
                return true;
            else
                return false;
        }

        /// <summary>
        /// On the profile path, ret is true only when the profile read succeeds, and bcdctl is then
        /// overwritten from the BCRCTL block inside it. On failure bcdctl keeps its prior value.
        /// </summary>
        public bool TohkenGetCurrentSettings( ref BCRCTL bcdctl )
        {
            bool ret = false;
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }

            try
            {
                // Versions are compared as numbers, as a Version. Below "5.17.90313" the old struct
                // export is used, and from "5.25.100603" on the profile export is used. Any
                // version in between throws, the throw is caught, and the call returns false after
                // the message box. Other failures are not caught.
                if( new Version(strVersion).CompareTo(new Version("5.17.90313")) < 0 )
                {
                    // A zero result from the old export falls through to return ret, which is
                    // still false.
                    if( Tohken_GetCurrentSettings( ref bcdctl ) != 0 )
                        return true;
                }
                else if( new Version(strVersion).CompareTo(new Version("5.25.100603")) >= 0 )
                {
                    // The buffer size comes from the library so that it holds a whole profile.
                    int len = Tohken_GetSettingProfileSize();
                    IntPtr settings = IntPtr.Zero;                    
                    try
                    {
                        settings = Marshal.AllocHGlobal( len );
                        ret = Tohken_GetCurrentSettings( settings, len );
                        if( ret )
                        {
                            IntPtr bcdctlPtr = Tohken_GetBCRCTLFromSettingProfile( settings, len );
                            bcdctl = (BCRCTL)Marshal.PtrToStructure( bcdctlPtr, typeof(BCRCTL) );
                        }
                    }
                    finally
                    {
                        // The buffer is freed in finally, after bcdctl has been copied out of it,
                        // so the struct never points into freed memory.
                        Marshal.FreeHGlobal( settings );
                        settings = IntPtr.Zero;
                    }
                }
                else
                {
                    throw new NotSupportedException("This function has been abolished.");
                }
            }
            catch( NotSupportedException )
            {
                MessageBox.Show("bool TohkenGetCurrentSettings(ref BCRCTL bcdctl) has been replaced by \r\nbool TohkenGetCurrentSettings(byte[] profile)");
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Same version split as TohkenGetCurrentSettings. On the profile path the whole current
        /// profile is read, only its BCRCTL block is replaced, and the full profile is applied, so
        /// settings outside BCRCTL keep their current values.
        /// </summary>
        public bool TohkenApplySettings( ref BCRCTL bcdctl )
        {
            bool ret = false;
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }

            try
            {
                if( new Version(strVersion).CompareTo(new Version("5.17.90313")) < 0 )
                {
                    if( Tohken_ApplySettings( ref bcdctl ) != 0 )
                        return true;
                }
                else if( new Version(strVersion).CompareTo(new Version("5.25.100603")) >= 0 )
                {
                    int len = Tohken_GetSettingProfileSize();
                    IntPtr settings = IntPtr.Zero;                    
                    try
                    {
                        settings = Marshal.AllocHGlobal( len );
                        // The current profile is read first to fill in every part that bcdctl does
                        // not cover.
                        ret = Tohken_GetCurrentSettings( settings, len );
                        if( ret )
                        {
                            IntPtr bcdctlPtr = Tohken_GetBCRCTLFromSettingProfile( settings, len );
                            // When no BCRCTL block is found, nothing is applied, and ret keeps the
                            // result of the profile read.
                            if( bcdctlPtr != IntPtr.Zero )
                            {
                                // bcdctl is marshalled into a temporary unmanaged buffer and
                                // copied out as bytes. Those bytes are then written over the block
                                // inside the profile, for Marshal.SizeOf(BCRCTL) bytes.
                                int bcdctlLen = Marshal.SizeOf(typeof(BCRCTL));
                                IntPtr bcdctlTemp = Marshal.AllocHGlobal( bcdctlLen );
                                Marshal.StructureToPtr( bcdctl, bcdctlTemp, false );
                                byte[] bcdctlBytes = new byte[bcdctlLen];
                                Marshal.Copy( bcdctlTemp, bcdctlBytes, 0, bcdctlLen );
                                Marshal.FreeHGlobal( bcdctlTemp );
                                Marshal.Copy( bcdctlBytes, 0, bcdctlPtr, bcdctlLen );
                                ret = Tohken_ApplySettings( settings, len );
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal( settings );
                        settings = IntPtr.Zero;
                    }
                }
                else
                {
                    throw new NotSupportedException("This function has been abolished.");
                }
            }
            catch( NotSupportedException )
            {
                MessageBox.Show("bool TohkenApplySettings(ref BCRCTL bcdctl) has been replaced by \r\nbool TohkenApplySettings(byte[] profile)");
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Any exception from the native call becomes a message box and a result of 0.
        /// </summary>
        public int TohkenGetSettingProfileSize()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            try
            {
                return Tohken_GetSettingProfileSize();
            }
            catch
            {
                MessageBox.Show("Need USI.dll V5.24.10042 and above.");
                return 0;
            }
        }

        /// <summary>
        /// profile is replaced with a new buffer only on success, so on false the caller's array is
        /// left as it was.
        /// </summary>
        public bool TohkenGetCurrentSettings( ref byte[] profile )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            int len = 0;
            bool ret = false;
            try
            {
                // A failing size call falls back to a 1024-byte buffer.
                len = Tohken_GetSettingProfileSize();
            }
            catch
            {
                len = 1024;
            }
            IntPtr pProfile = IntPtr.Zero;
            byte[] buffer = new byte[len];
            try
            {
                pProfile = Marshal.AllocHGlobal( len );
                ret = Tohken_GetCurrentSettings( pProfile, len );
                if( ret )
                {
                    // The whole buffer is copied, len bytes, only when the library reports
                    // success.
                    Marshal.Copy( pProfile, buffer, 0, len );
                }
            }
            finally
            {
                Marshal.FreeHGlobal( pProfile );
                pProfile = IntPtr.Zero;
            }
            if( ret )
            {
                profile = buffer;
            }
            return ret;
        }

        /// <summary>
        /// The profile must be exactly the profile size. For example, with a size of 1024, a
        /// 1000-byte array or null returns false without calling the library.
        /// </summary>
        public bool TohkenApplySettings( byte[] profile )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            int len = 0;
            bool ret = false;
            try
            {
                len = Tohken_GetSettingProfileSize();
            }
            catch
            {
                len = 1024;
            }
            if( profile == null || profile.Length != len )
            {
                return false;
            }
            IntPtr pProfile = IntPtr.Zero;
            try
            {
                pProfile = Marshal.AllocHGlobal( len );
                // Sends a copy of the caller's array, so the library never holds managed memory.
                Marshal.Copy( profile, 0, pProfile, len );
                ret = Tohken_ApplySettings( pProfile, len );
            }
            finally
            {
                Marshal.FreeHGlobal( pProfile );
                pProfile = IntPtr.Zero;
            }
            return ret;
        }

        /// <summary>
        /// Get Scanner ID.
        /// </summary>
        public uint GetScannerID()
        {
            // Same disposal check as the other members. The ID comes straight from the library.
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            return USI_GetScannerID();
        }

        /// <summary>
        /// Set the preview picture size with params.
        /// </summary>
        public void SetPreview( Control preview, uint timeout )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            // The control's size is stored and used by OnUSI to decide whether to resize bitmaps.
            // It is also passed by reference to the library.
            m_sizePreview = preview.Size;
            USI_SetPreviewSize( ref m_sizePreview );
            USI_SetPreviewTimeout( timeout );
        }

        /// <summary>
        /// Sends the same acknowledgement that OnUSI sends after a successful USI_GetData.
        /// </summary>
        public void ReadOK()
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            USI_ReadOK();
        }

        /// <summary>
        /// Any exception from the native call becomes a message box and false.
        /// </summary>
        public bool SetReplaceDataChar( bool enable, byte oldChr, byte newChr )
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            try
            {
                return USI_SetReplaceDataChar( enable, oldChr, newChr );
            }
            catch
            {
                MessageBox.Show("Need USI.dll V5.22.91230 and above.");
                return false;
            }
        }

        /// <summary>
        /// On success the two bytes are filled by the library through the ref parameters.
        /// </summary>
        public bool GetReplaceDataChar( ref byte p_oldChr, ref byte p_newChr)
        {
            if( myUSI == null )
            {
                throw new Exception("USIClass has been disposed.");
            }
            try
            {
                return USI_GetReplaceDataChar( ref p_oldChr, ref p_newChr );
            }
            catch
            {
                MessageBox.Show("Need USI.dll V5.22.91230 and above.");
                return false;
            }
        }
        #endregion

        #region Paramters
        /// <summary>
        /// Nested inside BCRCTL. Its field order and types set the marshalled bytes.
        /// </summary>
        public struct BCRCMN
        {
            public ushort bMirrorImage;
            public ushort bAddSymbolInfo;
            public ushort bConvAscii;
            public ushort nLabelNum;
            public ushort nReserved;
            public ushort nAddPosMode;
            public ushort nDecodeLimit;
        }

        public struct BCRCNTR
        {
            public ushort fMode;
            public ushort nBottom;
            public ushort nTop;
            public ushort nLeft;
            public ushort nRight;
        }

        public struct BCRPRM
        {
            public ushort fMode;
            public ushort nMin;
            public ushort nMax;
            public ushort nStart;
            public ushort nEnd;
        }

        /// <summary>
        /// Unlike BCRPRM, nMin and nMax are uint, which changes the size and offsets of this block.
        /// </summary>
        public struct BCRPRM_PHRM
        {
            public ushort fMode;
            public uint nMin;
            public uint nMax;
            public ushort nMinBars;
            public ushort nMaxBars;
            public ushort nStart;
            public ushort nEnd;
        }
    
        /// <summary>
        /// Parameter
        /// </summary>
        public struct BCRCTL
        {
            public BCRCMN bcrCommon;
            public BCRPRM bcrCODABAR;
            public BCRPRM bcrCODE39;
            public BCRPRM bcrITF;
            public BCRPRM bcrUPCEAN;
            public BCRPRM bcrCODE128;
            public BCRPRM bcrEAN128;
            public BCRPRM bcrCODE93;
            public BCRPRM bcrPDF417;
            public BCRPRM bcrQRCode;
            public BCRPRM bcrDataMatrix;
            public BCRPRM bcrMaxiCode;
            public BCRPRM bcrPostalCode;
            public BCRPRM bcrRSSCode;
            public BCRPRM bcrComposite;
            public BCRPRM bcrReserved16;
            public BCRPRM bcrAztec;
            public BCRPRM_PHRM bcrPharma;
            public BCRCNTR bcrCenterReadMode;
        }

        /// <summary>
        /// Cast to int in SetWorkingMode.
        /// </summary>
        public enum WorkingMode
        {
            // 条码模式。读条码（暗、强光弱光状况下的读取能力）比图像模式更好，通常情况下用这个模式。
            SWM_BARCODE = 0,

            // 图像模式。读条码（暗、强光弱光状况下的读取能力）比条码模式差。
            SWM_IMAGE = 1,

            // 视频模式。用以查看扫描仪现场图像。
            SWM_VIDEO = 2,

            // 此选项应设定为参数设置模式。
            SWM_SETTING = 3,

            // 预览模式，机器不阅读
            SWM_IMAGE_PREVIEW = 4,
        }

        /// <summary>
        /// Single-bit masks meant to be combined with |. For example, BCR_CODABAR_READ_ENABLE |
        /// BCR_CODABAR_ENABLE_CD is 0x0003.
        /// </summary>
        public const ushort BCR_CODABAR_READ_ENABLE  = 0x0001;
        public const ushort BCR_CODABAR_ENABLE_CD    = 0x0002;
        public const ushort BCR_CODABAR_ADD_CD	     = 0x0004;
        public const ushort BCR_CODABAR_STSP_CAPS    = 0x0008;
        public const ushort BCR_CODABAR_ADD_STSP     = 0x0010;

        public const ushort BCR_CODE39_READ_ENABLE   = 0x0001;
        public const ushort BCR_CODE39_ENABLE_CD     = 0x0002;
        public const ushort BCR_CODE39_ADD_CD        = 0x0004;
        public const ushort BCR_CODE39_FULL_ASCII    = 0x0008;
        public const ushort BCR_CODE39_ADD_STSP	     = 0x0010;

        public const ushort BCR_ITF_READ_ENABLE      = 0x0001;
        public const ushort BCR_ITF_ENABLE_CD        = 0x0002;
        public const ushort BCR_ITF_ADD_CD	             = 0x0004;

        public const ushort BCR_UPCEAN_READ_ENABLE   = 0x0001;
        /// <summary>
        /// Bit 0x0002 has no UPC/EAN constant here, and the masks go up to 0x0200.
        /// </summary>
        public const ushort BCR_UPCEAN_ADD_NORMAL_CD = 0x0004;
        public const ushort BCR_UPCEAN_ADD_SHORT_CD  = 0x0008;
        public const ushort BCR_UPCEAN_ADD_UPCA_CD   = 0x0010;
        public const ushort BCR_UPCEAN_ADD_UPCE_CD   = 0x0020;
        public const ushort BCR_UPCEAN_ADD_UPCA_NUM  = 0x0040;
        public const ushort BCR_UPCEAN_ADD_UPCE_NUM  = 0x0080;
        public const ushort BCR_UPCEAN_UPCE_TO_UPCA  = 0x0100;
        public const ushort BCR_UPCEAN_UPC_TXLEN13   = 0x0200;

        public const ushort BCR_CODE128_READ_ENABLE  = 0x0001;
                            
        public const ushort BCR_EAN128_READ_ENABLE   = 0x0001;
        /// <summary>
        /// 0x0100 stands apart from READ_ENABLE at 0x0001, so both can be set together as 0x0101.
        /// </summary>
        public const ushort BCR_EAN128_SEND_GS       = 0x0100;
                            
        public const ushort BCR_CODE93_READ_ENABLE   = 0x0001;
                            
        public const ushort BCR_PDF417_READ_ENABLE   = 0x0001;

        public const ushort BCR_QR_READ_ENABLE       = 0x0001;
        public const ushort BCR_QR_NEGA_ENABLE       = 0x0002;

        public const ushort BCR_DM_READ_ENABLE       = 0x0001;
        public const ushort BCR_DM_NEGA_ENABLE       = 0x0002;
        public const ushort BCR_DM_RECT_ENABLE       = 0x0004;

        public const ushort BCR_MC_MODE0_ENABLE      = 0x0001;
        public const ushort BCR_MC_MODE1_ENABLE      = 0x0002;
        public const ushort BCR_MC_MODE2_ENABLE      = 0x0004;
        public const ushort BCR_MC_MODE3_ENABLE      = 0x0008;
        public const ushort BCR_MC_MODE4_ENABLE      = 0x0010;
        public const ushort BCR_MC_MODE5_ENABLE      = 0x0020;
        /// <summary>
        /// Equals the OR of the six mode bits: 0x01+0x02+0x04+0x08+0x10+0x20 = 0x3F.
        /// </summary>
        public const ushort BCR_MC_READ_ALL_MODE     = 0x003F;
        public const ushort BCR_MC_NOT_ONLY_PRIMARY  = 0x0040;

        /// <summary>
        /// Plain numbers rather than bits. TK_SYM_POSTAL_NUMBER has the same value, 8, as
        /// TK_SYM_POSTAL_USPS4CB.
        /// </summary>
        public const ushort TK_SYM_POSTAL_NONE = 0;
        public const ushort TK_SYM_POSTAL_AUSTRALIAN_POST = 1;
        public const ushort TK_SYM_POSTAL_JAPAN_POST = 2;
        public const ushort TK_SYM_POSTAL_KIX = 3;
        public const ushort TK_SYM_POSTAL_PLANET = 4;
        public const ushort TK_SYM_POSTAL_POSTNET = 5;
        public const ushort TK_SYM_POSTAL_ROYAL_MAIL = 6;
        public const ushort TK_SYM_POSTAL_UPU = 7;
        public const ushort TK_SYM_POSTAL_USPS4CB = 8;
        public const ushort TK_SYM_POSTAL_NUMBER = 8;
        
        /// <summary>
        /// The combined values are numbers of their own and not ORs of the singles. For example,
        /// PLANET is 4 and POSTNET is 5, but PLANET_AND_POSTNET is 17.
        /// </summary>
        public const ushort TK_SYM_POSTAL_PLANET_AND_POSTNET = 17;
        public const ushort TK_SYM_POSTAL_PLANET_AND_POSTNET_AND_UPU = 18;
        public const ushort TK_SYM_POSTAL_PLANET_AND_POSTNET_AND_UPU_AND_USPS4CB = 19;
        public const ushort TK_SYM_POSTAL_PLANET_AND_POSTNET_AND_USPS4CB = 20;
        public const ushort TK_SYM_POSTAL_PLANET_AND_UPU = 21;
        public const ushort TK_SYM_POSTAL_PLANET_AND_UPU_AND_USPS4CB = 22;
        public const ushort TK_SYM_POSTAL_PLANET_AND_USPS4CB = 23;
        public const ushort TK_SYM_POSTAL_POSTNET_AND_UPU = 24;
        public const ushort TK_SYM_POSTAL_POSTNET_AND_UPU_AND_USPS4CB = 25;
        public const ushort TK_SYM_POSTAL_POSTNET_AND_USPS4CB = 26;
        public const ushort TK_SYM_POSTAL_UPU_AND_USPS4CB = 27;

        /// <summary>
        /// Each property pair is a 0 for disabled and 1 for enabled switch.
        /// </summary>
        public const ushort TK_SYM_PROP_POSTNET_BFIELD_DISABLED = 0;
        public const ushort TK_SYM_PROP_POSTNET_BFIELD_ENABLED = 1;
        public const ushort TK_SYM_PROP_AUSTRALIA_POST_ZEROFCC_DISABLED = 0;
        public const ushort TK_SYM_PROP_AUSTRALIA_POST_ZEROFCC_ENABLED = 1;

        /// <summary>
        /// Bit masks combined with |. For example, EXPANDED with RSS14 gives 0x0009.
        /// </summary>
        public const ushort BCR_RSS_EXPANDED_ENABLE    = 0x0001;
        public const ushort BCR_RSS_STACKED_ENABLE     = 0x0002;
        public const ushort BCR_RSS_LIMITED_ENABLE     = 0x0004;
        public const ushort BCR_RSS14_ENABLE           = 0x0008;
        public const ushort BCR_RSS14_STACKED_ENABLE   = 0x0010;

        /// <summary>
        /// 0x0008 is not used, and the masks skip from 0x0004 to 0x0010.
        /// </summary>
        public const ushort BCR_CC_UPC_ENABLE          = 0x0001;
        public const ushort BCR_CC_RSS_ENABLE          = 0x0002;
        public const ushort BCR_CC_C128_ENABLE         = 0x0004;
        public const ushort BCR_CC_ONLY_LINEAR         = 0x0010;
        public const ushort BCR_CC_EAN128_EM_MODE      = 0x0020;

        public const ushort BCR_AZ_READ_ENABLE         = 0x0001;
        public const ushort BCR_AZ_NEGA_ENABLE         = 0x0002;
        public const ushort BCR_AZ_ONLY_COMPACT        = 0x0004;
        public const ushort BCR_AZ_ONLY_FULLSIZE       = 0x0008;

        public const ushort BCR_PHARMA_READ_ENABLE     = 0x0001;
        public const ushort BCR_PHARMA_ORIENTATION     = 0x0002;
        public const ushort BCR_PHARMA_REVERSE         = 0x0004;
        #endregion

        #region Paramters
        // USI DLL version
        private uint major;
        /// <summary>
        /// major and minor are filled once by the constructor and are used only to build
        /// strVersion.
        /// </summary>
        private uint minor;

        // my class
		private USIClass myUSI;

        // Preview
        Size m_sizePreview;
        #endregion

        /// <summary>
        /// Holds the text before the first '.' of the library's build string, as the third part of
        /// strVersion.
        /// </summary>
        private string build = string.Empty;
        /// <summary>
        /// Parsed with new Version(...) in both struct-based settings methods, so it must have two
        /// to four numeric parts.
        /// </summary>
        private string strVersion = string.Empty;
    }
}
