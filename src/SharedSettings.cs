using System;

namespace ConsoleInterface
{
	/// <summary>
	/// The contents of CookerSync.xml, read by DLLInterface.LoadCookerSyncManifest and shared by
	/// every platform.
	/// </summary>
	public class SharedSettings
	{
		public PlatformDescription[]	KnownPlatforms;
		public LanguageDescription[]	KnownLanguages;
		public FileGroup[]				FileGroups;
		public TagSet[]					TagSets;
	}

	/// <summary>
	/// Platform-specific file groups of one game, handled like the shared ones.
	/// </summary>
	public class GameSettings
	{
		public FileGroup[]				FileGroups;
	}

	public class PlatformDescription
	{
		public String					Name;
	}

	public class LanguageDescription
	{
		public String					ThreeLetterCode;
	}

	public class TagSet
	{
		public String					Name;
		public Tag[]					Tags;
	}

	public class Tag
	{
		public String					Name;
	}

	/// <summary>
	/// A set of files for the platforms that Platform names ("*", "pc*", "console", "mobile" or
	/// one platform), synced and listed in the TOC as its flags say.
	/// </summary>
	public class FileGroup
	{
		public String					Platform;
		public String					Tag;
		public bool						bIsForSync;
		public bool						bIsForTOC;
		public FileSet[]				Files;
	}

	/// <summary>
	/// Path is a folder relative to the tree root followed by a file pattern, for example
	/// "%GAME%\CookedPC\*.upk".
	/// </summary>
	public class FileSet
	{
		public String					Path;
		public bool						bIsRecursive;
		public FileFilter[]				FileFilters;
	}

	/// <summary>
	/// Excludes matching file names, directory names, or both when neither flag is set.
	/// </summary>
	public class FileFilter
	{
		public String					Name;
		public bool						bIsForFilename;
		public bool						bIsForDirectory;
	}
}
