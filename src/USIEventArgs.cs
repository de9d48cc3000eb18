using System;

namespace VALDEMEX
{
    /// <summary>
    /// Arguments for a scanned barcode; the primal bytes are absent until SetPrimalData is given a
    /// non-empty array.
    /// </summary>
    public class USIEventArgs: EventArgs
    {
        private string barcodeData;
        private string barcodeName;
        private uint barcodeType;
        private uint barcodeLength;
        private uint primalDataLength;
        private byte [] primalData;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sBarcodeData">The coded data of the barcode.</param>
        /// <param name="nBarcodeType">The type of the barcode.</param>
        /// <param name="sBarcodeName">The name of the barcode.</param>
        public USIEventArgs(string sBarcodeData, uint nBarcodeType, string sBarcodeName )
        {
            barcodeData = sBarcodeData;
            barcodeType = nBarcodeType;
            barcodeName = sBarcodeName;
            // Throws NullReferenceException when sBarcodeData is null, and counts UTF-16 chars,
            // not bytes, so "ABC" gives 3.
            barcodeLength = (uint)barcodeData.Length;
        }

        /// <summary>
        /// The coded data of the barcode.
        /// </summary>
        public string BarcodeData
        {
            get { return barcodeData; }
        }
        /// <summary>
        /// The type of the barcode.
        /// </summary>
        public uint BarcodeType
        {
            get { return barcodeType; }
        }
        /// <summary>
        /// The name of the barcode.
        /// </summary>
        public string BarcodeName
        {
            get { return barcodeName; }
        }
        /// <summary>
        /// The length of the barcode.
        /// </summary>
        public uint BarcodeLength
        {
            get { return barcodeLength; }
        }

        /// <summary>
        /// The primal data of the barcode.
        /// </summary>
        public byte[] PrimalData
        {
            get { return primalData; }
        }

        /// <summary>
        /// The length of the primal data of the barcode.
        /// </summary>
        public uint PrimalDataLength
        {
            get { return primalDataLength; }
        }

        /// <summary>
        /// Keeps a private copy so later changes to the caller's buffer do not reach the event. An
        /// empty array leaves PrimalData null and PrimalDataLength 0; a null array throws.
        /// </summary>
        internal void SetPrimalData(byte[] primalBytes)
        {
            int nLength = primalBytes.Length;
            if (nLength > 0)
            {
                primalData = new byte[nLength];
                Array.Copy(primalBytes, primalData, nLength);
                primalDataLength = (uint)nLength;
            }
        }
    }
}
