using System;

namespace ConsoleInterface
{
	/// <summary>
	/// One file listed in a TOC. An entry with no file group is the TOC file itself.
	/// </summary>
	public class TOCInfo
	{
		public String		FileName;
		/// <summary>
		/// "0" until the CRC is computed or merged from an older TOC.
		/// </summary>
		public String		CRC;
		public DateTime		LastWriteTime;
		public int			Size;
		public int			CompressedSize;
		public bool			bIsForSync		= true;
		public bool			bIsForTOC		= true;
		public bool			bIsTOC			= false;

		/// <summary>
		/// Constructor.
		/// </summary>
		public TOCInfo( String InFileName, String InCRC, DateTime InLastWriteTime, int InSize, int InCompressedSize, FileGroup Group )
		{
			FileName		= InFileName;
			CRC				= InCRC;
			LastWriteTime	= InLastWriteTime;
			Size			= InSize;
			CompressedSize	= InCompressedSize;

			if (Group != null)
			{
				bIsForSync	= Group.bIsForSync;
				bIsForTOC	= Group.bIsForTOC;
			}
			else
			{
				bIsTOC		= true;
			}
		}
	}
}
