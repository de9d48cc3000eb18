using System;

namespace VALDEMEX
{
	/// <summary>
	/// Arguments for a scanner error, carrying the numeric code with its text description exactly
	/// as passed in, without checking or translating either value.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
        uint errNum;
        string description;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errNum">Error number.</param>
        /// <param name="description">Description of error.</param>
        public ErrorEventArgs( uint errNum, string description)
        {
            this.errNum = errNum;
            this.description = description;
        }

        /// <summary>
        /// Description of error.
        /// </summary>
        public string ErrorInfo
        {
            get { return description; }
        }

        /// <summary>
        /// Error code.
        /// </summary>
        public uint ErrorCode
        {
            get { return errNum; }
        }
	}
}
