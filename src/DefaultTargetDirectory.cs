using System;
using System.IO;

namespace UnrealControls
{
	public static class DefaultTargetDirectory
	{
		/// <summary>
		/// The folder used under each destination when the caller sets none: the tree root
		/// folder's name, "-" and the machine name.
		/// </summary>
		public static String GetDefaultTargetDirectory()
		{
			return new DirectoryInfo(Path.GetFullPath("..")).Name + "-" + Environment.MachineName;
		}
	}
}
