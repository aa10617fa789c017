using System;

namespace ConsoleInterface
{
	/// <summary>
	/// A target that a platform's tools module reports.
	/// </summary>
	public class PlatformTarget
	{
		private String	mName;
		private bool	mIsDefault;

		public String Name
		{
			get
			{
				return mName;
			}
		}

		public bool IsDefault
		{
			get
			{
				return mIsDefault;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		internal PlatformTarget( String Name, bool IsDefault )
		{
			mName		= Name;
			mIsDefault	= IsDefault;
		}
	}
}
