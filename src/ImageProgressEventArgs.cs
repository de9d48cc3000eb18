/*
 * Carries a decode preview progress percentage as event data, set in the constructor and read-only
 * afterwards.
 */
using System;

namespace VALDEMEX
{
	public class ImageProgressEventArgs : EventArgs
	{
		private int _nPercentage;

		public ImageProgressEventArgs( int nPercentage)
		{
			_nPercentage = nPercentage;
		}

		/// <summary>
		/// Percentage of decode preview.
		/// </summary>
		public int Percentage
		{
			get { return this._nPercentage; }
		}
	}
}
