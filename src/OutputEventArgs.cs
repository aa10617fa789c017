using System;
using System.Drawing;

namespace ConsoleInterface
{
    /// <summary>Stores the parameters of a console output event.</summary>
	public class OutputEventArgs : EventArgs
	{
		private String	mMessage;
		private Color	mTxtColor;

		/// <summary>
		/// Returns the output message.
		/// </summary>
		public String Message
		{
			get
			{
				return mMessage;
			}
		}

		/// <summary>
		/// Returns the text color.
		/// </summary>
		public Color TextColor
		{
			get
			{
				return mTxtColor;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public OutputEventArgs( Color	TxtColor, String Msg )
		{
			// Null is rejected so handlers can always use Message without checking; an empty
			// string is allowed.
			if (Msg == null)
			{
				throw new ArgumentNullException("Msg");
			}

			mMessage	= Msg;
			mTxtColor	= TxtColor;
		}
	}

	public delegate void OutputHandlerDelegate( object sender, OutputEventArgs e ); 
}
