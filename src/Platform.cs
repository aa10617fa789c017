/*
 * Builds per-language table-of-contents (TOC) file lists for one platform and distributes the
 * listed files. GenerateTOC picks the TOC name and tag set and calls TocBuild, which runs the
 * shared and game file groups through ProcessFileGroups and TocIncludeFiles; these expand %VAR%
 * tokens, apply the exclusion filters and pass each surviving file to TocAddFile. Before the list
 * is returned, CRCs can be merged from the previous TOC file, computed as MD5 hex strings, and
 * written back. TargetSync then builds one list per language and hands them in turn to socket
 * hosts, folder copies, and zip and iso delegates, returning false if any step failed. The native
 * console-support pointer and the target dictionary are the shared state; Cleanup nulls the
 * pointer, after which DefaultTarget and ConsoleSupport throw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using UnrealControls;

namespace ConsoleInterface
{
    public partial class Platform : IDisposable
    {
        /// <summary>
        /// Suffix added to a source path to find a side file whose first line holds the file's
        /// uncompressed size. TocAddFile parses that line with int.Parse, so a missing side file
        /// leaves the size at 0 and a non-numeric first line throws.
        /// </summary>
        private const string MANIFEST_EXTENSION = ".uncompressed_size";

		/// <summary>
		/// Signature of ship to iso function.  This needs to be seaparate so we can support the iso builder command line version.
		/// </summary>
		/// <param name="TOCList">List of all the TOCS that were generated.</param>
		/// <param name="BuildSettings">Build settings to make this iso with</param>
		/// <returns>True if successful</returns>
		public delegate bool SaveIsoDelegate( List<List<TOCInfo>> TOCList, TOCSettings BuildSettings );

		/// <summary>
		/// Signature of ship to zip function.  This needs to be seaparate so we can support the iso builder command line version.
		/// </summary>
		/// <param name="TOCList">List of all the TOCS that were generated.</param>
		/// <param name="BuildSettings">Build settings to make this zip with</param>
		/// <returns>True if successful</returns>
		public delegate bool SaveZipDelegate( List<List<TOCInfo>> TOCList, TOCSettings BuildSettings );

		/// <summary>
		/// This class helps with manged to unmanged calls.  UE uses unmanaged and C# uses managed.
		/// </summary>
		class HwndWrapper : System.Windows.Forms.IWin32Window
		{
			IntPtr mHandle;

			public virtual IntPtr Handle
			{
				get
				{
					return mHandle;
				}
			}

			/// <summary>
			/// Stores the raw handle unchanged, so it can be passed wherever an IWin32Window is
			/// expected.
			/// </summary>
			public HwndWrapper(IntPtr hWnd)
			{
				mHandle = hWnd;
			}
		}

        /// <summary>
        /// Non-null from construction until Cleanup sets it to null; ConsoleSupport and
        /// DefaultTarget check it and throw InvalidOperationException once it is null.
        /// </summary>
        private unsafe FConsoleSupport* mConsoleSupport;
        /// <summary>
        /// Keyed by the name the native module reports. EnumerateAvailableTargets only adds names
        /// not yet present, so a target keeps the PlatformTarget, and the default flag, from the
        /// first enumeration that reported it.
        /// </summary>
        private Dictionary<string, PlatformTarget> mTargets;
		private SharedSettings mSharedSettings;
        private PlatformType mType;
        /// <summary>
        /// Count the module reported at the latest enumeration, not mTargets.Count; the dictionary
        /// can hold more entries if names changed between enumerations.
        /// </summary>
        private int mTargetEnumerationCount = 0;

        public PlatformTarget[] Targets
        {
            get
            {
                // Copies the values into a new array, so callers can't change the dictionary
                // through the result; the order is the dictionary's enumeration order.
                PlatformTarget[] PlatTargets = new PlatformTarget[mTargets.Count];
                mTargets.Values.CopyTo(PlatTargets, 0);

                return PlatTargets;
            }
        }

        public string Name
        {
            get
            {
                return mType.ToString();
            }
        }

        public PlatformType Type
        {
            get
            {
                return mType;
            }
        }

        public unsafe PlatformTarget DefaultTarget
        {
            get
            {
                PlatformTarget DefaultTargetReturn = null;

                // Checked first, so a cleaned-up platform throws instead of quietly returning
                // null.
                if ( mConsoleSupport == null )
                {
                    throw new InvalidOperationException("Invalid platform!");
                }

                // Returns the first target flagged as default, or null when none is flagged.
                foreach ( PlatformTarget CurrentTarget in mTargets.Values )
                {                   
                    if ( CurrentTarget.IsDefault )
                    {
                        DefaultTargetReturn = CurrentTarget;
                        break;
                    }
                }

                return DefaultTargetReturn;
            }
        }

        public int TargetEnumerationCount
        {
            get
            {
                return mTargetEnumerationCount;
            }
        }

        internal unsafe FConsoleSupport* ConsoleSupport
        {
            get
            {
                if (mConsoleSupport == null)
                {
                    throw new InvalidOperationException("Invalid platform!");
                }

                return mConsoleSupport;
            }
        }

        /// <summary>
        /// TocIncludeFiles relies on this order: the index of the token found selects its switch
        /// case, 0 for %GAME% through 7 for %TEXEXTENSION%, so inserting or reordering entries
        /// shifts those cases. No token contains another as a substring (for example, "%NOTGAME%"
        /// does not contain "%GAME%"), so a filter holding %NOTGAME% counts as exactly one token.
        /// </summary>
        private static string[]  ValidExpansions = 
        {
            "%GAME%",
            "%NOTGAME%",
			"%NOTROOTGAME%",
			"%LANGUAGE%",
            "%NOTLANGUAGE%",
            "%PLATFORM%",
            "%NOTPLATFORM%",
            "%TEXEXTENSION%"
        };

        /// <summary>
        /// Only Support is checked here. TocBuild and GenerateTOC read the known platforms,
        /// languages, tag sets and file groups from Shared, so a platform that builds TOCs needs a
        /// non-null Shared.
        /// </summary>
        internal unsafe Platform(PlatformType PlatType, FConsoleSupport* Support, SharedSettings Shared)
        { 
	        if ( Support == null )
	        {
                throw new ArgumentNullException("Support");
	        }

            mSharedSettings = Shared;
            mType = PlatType;
	        mConsoleSupport = Support;

            // Starts with no targets; they are filled only by EnumerateAvailableTargets.
            mTargets = new Dictionary<string, PlatformTarget>();
        }

		/// <summary>
		/// Asks the module for its targets and adds each one not yet known by name.
		/// </summary>
		internal unsafe void EnumerateAvailableTargets()
		{
			// The count and default index are queried once; each name is then fetched by index,
			// and the target whose index equals the default index gets the default flag.
			int NumTargets = ConsoleSupport->GetNumTargets();
			int DefaultTargetIndex = ConsoleSupport->GetDefaultTarget();

			for (int TargetIndex = 0; TargetIndex < NumTargets; TargetIndex++)
			{
				string TargetName = ConsoleSupport->GetTargetName(TargetIndex);
				// Names already known are skipped, so their PlatformTarget objects, and any state
				// on them, survive re-enumeration.
				if (mTargets.ContainsKey(TargetName) == false)
				{
					mTargets.Add(TargetName, new PlatformTarget(TargetName, TargetIndex == DefaultTargetIndex));
				}
			}

			// Records the reported count even when every name was already known.
			mTargetEnumerationCount = NumTargets;
		}

        /// <summary>
        /// Splits at the last '/' or '\\'. For example, "Content\\Maps\\*.umap" gives Path
        /// "Content\\Maps\\" (the separator is kept) and Pattern "*.umap". A name without a
        /// separator sets only Pattern and leaves Path as the caller passed it.
        /// </summary>
        private void GetPathAndPattern(string FullName, ref string Path, ref string Pattern)
        {
            char[] PathMarkers = { '/', '\\' };

            int SplitPoint = FullName.LastIndexOfAny(PathMarkers);
            if (SplitPoint == -1)
            {
                Pattern = FullName;
            }
            else
            {
                Path = FullName.Substring(0, SplitPoint+1);
                Pattern = FullName.Substring(SplitPoint+1);
            }
        }

        /// <summary>
        /// Builds three exclusion lists: every known platform but this one, every known language
        /// but Language, and every located game whose name plus "Game" isn't GameName. It then runs
        /// the shared and game file groups once per texture extension and finally adds the TOC file
        /// itself. The returned list is in discovery order, with duplicates dropped by TocAddFile.
        /// </summary>
        private List<TOCInfo> TocBuild(string TOCName, TOCSettings BuildSettings, Tag[] SyncTags, string Language)
        {
            string[]                    TextureExts = null;
            List<TOCInfo>               TOCInfoList = null;
            List<string>                ExtraPlatforms;
            List<string>                ExtraLanguagesNeeded = null;
            List<string>                ExtraGamesNeeded = null;
            string                      ErrorString = null;
            PlatformDescription[]       Platforms = null;
            List<string>                Games = null;
            string                      TOCPath = null;
            string                      CurrentRoot = null;
            string                      LibraryFullPath = null;

            if ( null == BuildSettings )
            {
		        throw new ArgumentNullException("BuildSettings");
	        }

            BuildSettings.WriteLine(Color.Black, "Generating {0}...", TOCName);

	        TOCInfoList = new List<TOCInfo>();

	        // Build the list of platforms we don't want to sync
            ExtraPlatforms = new List<string>();
            ExtraLanguagesNeeded = new List<string>();
            ExtraGamesNeeded = new List<string>();

                // Platforms are matched by comparing the enum name with each description's Name,
                // ignoring case.
                string TargetPlatformString = mType.ToString();
                int StartTime = Environment.TickCount;
                int ExtraPlatformCount = 0;
                int ExtraLanguageCount = 0;

                // Reads mSharedSettings before the null check further down, so a null shared
                // settings object fails here.
                Platforms = mSharedSettings.KnownPlatforms;
                for (ExtraPlatformCount = 0; ExtraPlatformCount < Platforms.Length; ExtraPlatformCount++)
                {
                    PlatformDescription CurrentPlatformSetting = Platforms[ExtraPlatformCount];
                    if (CurrentPlatformSetting.Name.Equals(TargetPlatformString, StringComparison.OrdinalIgnoreCase) == false)
                    {
                        ExtraPlatforms.Add(CurrentPlatformSetting.Name);
                    }
                }

                // Languages are matched on ThreeLetterCode, ignoring case; GenerateTOC has already
                // uppercased Language.
                LanguageDescription[] Languages = mSharedSettings.KnownLanguages;
                for (ExtraLanguageCount = 0; ExtraLanguageCount < Languages.Length; ExtraLanguageCount++)
                {
                    LanguageDescription CurrentLanguageSetting = Languages[ExtraLanguageCount];
                    if (CurrentLanguageSetting.ThreeLetterCode.Equals(Language, StringComparison.OrdinalIgnoreCase) == false)
                    {
                        ExtraLanguagesNeeded.Add(CurrentLanguageSetting.ThreeLetterCode);
                    }
                }
	        
            // Get list of known root folders
            Games = GameLocator.LocateGames();
            // For example, a located game "Example" with GameName "ExampleGame" compares equal and
            // is left out; every other game goes into ExtraGamesNeeded. %NOTGAME% later appends
            // "Game" again, while %NOTROOTGAME% uses the bare name.
            foreach (string CurrentGameName in Games)
            {
                if (string.Compare(CurrentGameName + "Game", BuildSettings.GameName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    ExtraGamesNeeded.Add(CurrentGameName);
                }
            }

	        // Set up the texture extensions
	        TextureExts = BuildSettings.TextureExtensions;

	        if ( null == TextureExts )
	        {
                // A single empty extension makes the group loops run once with %TEXEXTENSION%
                // removed, instead of skipping them.
                TextureExts = new string[1] { "" };
	        }

			// Go through and build components for this console 
			if (mSharedSettings != null)
			{
				if (mSharedSettings.FileGroups != null)
				{
					// With several extensions, every group is walked once per extension. A file
					// matched on more than one pass is dropped as a duplicate by TocAddFile, which
					// logs a warning for it except on Android.
					foreach (string CurrentTextureExt in TextureExts)
					{
						ProcessFileGroups(TOCInfoList, mSharedSettings.FileGroups, BuildSettings, SyncTags, ExtraPlatforms, ExtraLanguagesNeeded, ExtraGamesNeeded, Language, CurrentTextureExt);
					}
				}
			}

			// process the game options
			if (BuildSettings.GameOptions != null)
			{
				if (BuildSettings.GameOptions.FileGroups != null)
				{
					foreach (string CurrentTextureExt in TextureExts)
					{
						// Game-option groups run after the shared ones, so a file listed in both
						// keeps the group, and the sync flag, of the shared entry.
						ProcessFileGroups(TOCInfoList, BuildSettings.GameOptions.FileGroups, BuildSettings, SyncTags, ExtraPlatforms, ExtraLanguagesNeeded, ExtraGamesNeeded, Language, CurrentTextureExt);
					}
				}
			}

            // Add TOC file to list so it copies
            CurrentRoot = string.Format("{0}\\", BuildSettings.GameName);
            // The TOC entry's path is <parent of working directory>\<GameName>\<TOCName>.
            // LibraryFullPath is also the root stripped from paths, which gives names like
            // "..\\ExampleGame\\PCTOC.txt".
            LibraryFullPath = Path.GetFullPath("..");
			TOCPath = Path.Combine(LibraryFullPath, CurrentRoot);

			try
			{
				// An empty TOCName adds no entry. The TOC file need not exist yet; if it doesn't,
				// TocAddFile records it with size 0 and the current time.
				if (TOCName.Length > 0)
				{
					string FullTOCPath = Path.Combine(TOCPath, TOCName);

					TocAddFile(TOCInfoList, BuildSettings, new FileInfo(FullTOCPath), LibraryFullPath.Replace('/', '\\'), null);
				}
			}
			catch (Exception ex)
			{
				// Failures while adding the TOC entry are only logged; the list built so far is
				// still returned.
				ErrorString = ex.ToString();
				Debug.WriteLine(ErrorString);
				Console.WriteLine(ErrorString);
			}

            // TickCount is in milliseconds, so 2500 ticks are logged as 2.5 seconds.
            int TimeNeeded = Environment.TickCount - StartTime;            
            float SecondsNeeded = TimeNeeded / 1000.0f;

            BuildSettings.WriteLine( Color.Black, "Generating {0} took {1} seconds.", TOCName, SecondsNeeded );

            return TOCInfoList;
        }

		/// <summary>
		/// Lists the files of each group meant for this platform and, when a tag set is chosen,
		/// tagged with one of its tags. A file set's path without a folder is under the tree root.
		/// </summary>
		private void ProcessFileGroups(List<TOCInfo> TOC, FileGroup[] FileGroups, TOCSettings BuildSettings, Tag[] SyncTags, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, string Language, string TexExtension)
		{
			foreach (FileGroup Group in FileGroups)
			{
				// With no tag set (null), every group passes this check. Otherwise a group passes
				// only if its Tag equals one of the tags' names, ignoring case, so an empty tag
				// array lets no group through. The platform check below applies in both cases.
				bool bIsTagged = (SyncTags == null);
				if (SyncTags != null)
				{
					foreach (Tag SyncTag in SyncTags)
					{
						if (string.Compare(SyncTag.Name, Group.Tag, true) == 0)
						{
							bIsTagged = true;
						}
					}
				}

				// Both conditions must hold; IsMatchingPlatform decides the platform side.
				if (IsMatchingPlatform(Group) && bIsTagged)
				{
					foreach (FileSet CurrentSet in Group.Files)
					{
						string SourceFolder = "";
						string SourcePattern = null;

						// SourceFolder starts empty, so a set path without a folder resolves
						// relative to the library root that TocIncludeFiles prepends.
						GetPathAndPattern(CurrentSet.Path, ref SourceFolder, ref SourcePattern);
						TocIncludeFiles(TOC, BuildSettings, SourceFolder, SourcePattern, CurrentSet, Group, NotPlatforms, NotLanguages, NotGames, Language, TexExtension);
					}
				}
			}
		}

        /// <summary>
        /// Adds a single file to the TOC, unless it is already listed
        /// </summary>
        /// <param name="TOC">List of all the files in the TOC</param>
        /// <param name="BuildSettings">The general build settings</param>
        /// <param name="SrcFile">The file to add</param>
        /// <param name="RootFolder">The folder the TOC paths are relative to</param>
        /// <param name="Group">The file group the file came from, if any</param>
        private void TocAddFile(List<TOCInfo> TOC, TOCSettings BuildSettings, FileInfo SrcFile, string RootFolder, FileGroup Group)
        {
            // A file's name in the TOC is its full path with the library root removed and ".." put
            // in front; the side manifest supplies the uncompressed size.
            string ConsoleName = null;
            string SourceName = null;
            string ManifestName = null;
            int UncompressedSize = 0;
            bool bIsForSync = true;

            if (RootFolder == null)
            {
                throw new ArgumentNullException("CurrentDir");
            }

            // Both this path and RootFolder use backslashes, so the Replace below finds the root.
            SourceName = SrcFile.FullName.Replace('/', '\\');
            // For example, "C:\\Build\\ExampleGame\\Content\\A.upk" with root "C:\\Build" becomes
            // "..\\ExampleGame\\Content\\A.upk". Replace removes every occurrence of the root
            // text, not only the leading one.
            ConsoleName = ".." + SourceName.Replace(RootFolder, "");

            // Skip files that are already in the TOC
            foreach (TOCInfo CurrentInfo in TOC)
            {
                // A linear scan over the names already added, ignoring case, so a TOC of n files
                // costs on the order of n² comparisons. The first entry for a name wins, along
                // with its group and sync flag.
                if (string.Compare(CurrentInfo.FileName, ConsoleName, true) == 0)
                {
                    // Duplicates on Android are skipped silently; on other platforms each one logs
                    // a warning.
                    if (mType != PlatformType.Android)
                    {
                        BuildSettings.WriteLine(Color.Orange, "WARNING: Attempted to add duplicate file to TOC '" + ConsoleName + "'");
                    }
                    return;
                }
            }

            // Read the size stored in the manifest next to the file, if there is one
            ManifestName = SourceName + MANIFEST_EXTENSION;
            // Only the first line of the side file is read; any further lines are ignored.
            if (File.Exists(ManifestName))
            {
                using (StreamReader ManifestReader = File.OpenText(ManifestName))
                {
                    string SizeLine = ManifestReader.ReadLine();
                    UncompressedSize = int.Parse(SizeLine);
                }
            }

            // Files without a group, such as the TOC file itself, always count as for sync.
            if (Group != null)
            {
                bIsForSync = Group.bIsForSync;
            }
            else
            {
                bIsForSync = true;
            }

            // The stored name is whatever UpdateDirectoryWithCurrentSource returns for this sync
            // flag, so the name in the TOC can differ from the one checked for duplicates above.
            ConsoleName = BuildSettings.UpdateDirectoryWithCurrentSource(ConsoleName, bIsForSync);

            // The CRC "0" means not computed yet: TocMerge may fill it in, and TocGenerateCRC
            // hashes only entries still at "0". The length is cast to int. A missing file gets
            // size 0 and the current UTC time, which TocMerge treats as newer than any older TOC.
            if (SrcFile.Exists)
            {
                TOC.Add(new TOCInfo(ConsoleName, "0", SrcFile.LastWriteTimeUtc, (int)SrcFile.Length, UncompressedSize, Group));
            }
            else
            {
                TOC.Add(new TOCInfo(ConsoleName, "0", DateTime.UtcNow, 0, UncompressedSize, Group));
            }
        }

        /// <param name="SourceFolder">The source folder to sync</param>
        /// <param name="SourcePattern">The source file name sync pattern</param>
        /// <param name="NotPlatforms">List of platforms to exclude from the folder ( %NOTPLATFORM% in FileFilters )</param>
        /// <param name="NotLanguages">List of languages to exclude from the folder ( %NOTLANGUAGE% in FileFilters )</param>
        private void TocIncludeFiles(List<TOCInfo> TOC, TOCSettings BuildSettings, string SourceFolder, string SourcePattern, FileSet CurSet, FileGroup Group, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, string Language, string TexExtension)
        {
            // Resolves one file set to a folder and a pattern, builds the filename and directory
            // exclusion lists from its filters, and adds every matching file that no filter
            // excludes. Only DirectoryNotFoundException is caught, so other IO or format errors
            // propagate to the caller.
            DirectoryInfo CurrentDir = null;
            List<string> FileNameFilters = null;
            List<string> DirectoryNameFilters = null;
            List<string> CurrentFilterList = null;
            string ErrorString = null;
            string FormatString = null;
            string DynamicFilter = null;
            string LibraryFullPath = null;

            int DynamicFilterCount;
            int FilterToUse;
            bool bFoundDynamicVar;
			
			// If it contains the code, check the mode
			const bool bInCoderMode = true;
			// Only SourceFolder is checked for %CODERMODE%. For example,
			// "%GAME%\\Cooked%CODERMODE%" becomes "...\\Cooked_Coder" in coder mode and
			// "...\\Cooked" otherwise.
			if (SourceFolder.Contains("%CODERMODE%") == true)
			{
				// Remove it
				if (BuildSettings.CoderMode == bInCoderMode)
				{
					SourceFolder = SourceFolder.Replace("%CODERMODE%", "_Coder");
				}
				else
				{
					SourceFolder = SourceFolder.Replace("%CODERMODE%", "");
				}
			}

            // Expands %GAME%, %PLATFORM%, %LANGUAGE%, %TEXEXTENSION% and the generic variables in
            // both the folder and the pattern; the %NOT...% tokens are expanded only in filters.
            FixString(ref SourceFolder, BuildSettings, Language, TexExtension);
            FixString(ref SourcePattern, BuildSettings, Language, TexExtension);
            
            // Inverted copy reads from the first destination path under TargetBaseDirectory
            // instead of the parent of the working directory. LibraryFullPath is the root
            // TocAddFile strips from names, so the TOC names stay relative in both modes.
            if ( BuildSettings.bInvertedCopy )
            {
                LibraryFullPath = Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory);
                SourceFolder = Path.Combine(LibraryFullPath, SourceFolder);
            }
            else
            {
                LibraryFullPath = Path.GetFullPath("..");
                SourceFolder = Path.Combine(LibraryFullPath, SourceFolder);
            }

            LibraryFullPath = LibraryFullPath.Replace('/', '\\');
            SourceFolder = SourceFolder.Replace('/', '\\');

            try
            {
                // A folder that doesn't exist is skipped without a message.
                CurrentDir = new DirectoryInfo(SourceFolder);

                if (CurrentDir.Exists)
                {
                    SearchOption SearchScope;
                    
                    if (CurSet.bIsRecursive == false)
                    {
                        SearchScope = SearchOption.TopDirectoryOnly;
                    }
                    else
                    {
                        SearchScope = SearchOption.AllDirectories;
                    }

                    // GetFiles applies the .NET wildcard rules to the pattern; the filters below
                    // can only remove files from this result.
                    FileInfo[] ListOfFiles = CurrentDir.GetFiles(SourcePattern, SearchScope);

                    // Run through all the filters
					if (CurSet.FileFilters != null)
					{
						foreach (FileFilter CurrentFilterObj in CurSet.FileFilters)
						{
							// Each filter is considered for two lists: pass 0 is the filename list
							// and pass 1 is the directory list.
							for (int FilterType = 0; FilterType < 2; ++FilterType)
							{
								// Truth table: with only bIsForFilename set, the filter goes to
								// the filename list; with only bIsForDirectory set, it goes to the
								// directory list; with neither set, it goes to both; with both
								// set, it goes to neither.
								if ( !( ( CurrentFilterObj.bIsForFilename && FilterType != 0 ) || ( CurrentFilterObj.bIsForDirectory && FilterType != 1 ) ) )
								{
									if (FilterType == 0)
									{
										// The lists are created on first use; a null list later
										// means there are no filters of that kind.
										if (FileNameFilters == null)
										{
											FileNameFilters = new List<string>();
										}

										CurrentFilterList = FileNameFilters;
									}
									else
									{
										if (DirectoryNameFilters == null)
										{
											DirectoryNameFilters = new List<string>();
										}

										CurrentFilterList = DirectoryNameFilters;
									}

									DynamicFilter = CurrentFilterObj.Name;
									FilterToUse = 0;
									bFoundDynamicVar = false;

									// Each token is tested once with Contains, so "%GAME%_%GAME%"
									// counts as one token and Replace fills both places. Two
									// different tokens set FilterToUse to -1.
									for (DynamicFilterCount = 0; DynamicFilterCount < ValidExpansions.Length; DynamicFilterCount++)
									{
										if ( DynamicFilter.Contains(ValidExpansions[DynamicFilterCount]) == true )
										{
											if (bFoundDynamicVar == false)
											{
												FilterToUse = DynamicFilterCount;
												bFoundDynamicVar = true;
											}
											else
											{
												FilterToUse = -1;
											}
										}
									}

									// The continue skips only the current pass, so a filter used
									// for both lists logs this error twice.
									if (FilterToUse < 0)
									{
										ErrorString = string.Format("Only one %var% is currently allowed in FileFilters in [{0}]", CurrentFilterObj.Name);
										Debug.WriteLine(ErrorString);
										Console.WriteLine(ErrorString);

										// Don't process it
										continue;
									}

									// A filter without a token is added as written.
									if (bFoundDynamicVar == false)
									{
										CurrentFilterList.Add(CurrentFilterObj.Name);
									}
									else
									{
										// Each case turns the token into a format placeholder and
										// formats it. The "NOT" cases add one filter per excluded
										// value, and the positive cases add a single filter.
										switch (FilterToUse)
										{
											case 0: // GAME
												FormatString = CurrentFilterObj.Name.Replace("%GAME%", "{0}");
												CurrentFilterList.Add(string.Format(FormatString, BuildSettings.GameName));
												break;
											case 1: // NOTGAME
												// For example, "%NOTGAME%" with other games "Alpha"
												// and "Beta" adds "AlphaGame" and "BetaGame", while
												// %NOTROOTGAME% would add "Alpha" and "Beta".
												FormatString = CurrentFilterObj.Name.Replace("%NOTGAME%", "{0}Game");
												foreach (string CurrentGame in NotGames)
												{
													CurrentFilterList.Add(string.Format(FormatString, CurrentGame));
												}
												break;
											case 2: // NOTROOTGAME
												FormatString = CurrentFilterObj.Name.Replace("%NOTROOTGAME%", "{0}");
												foreach (string CurrentGame in NotGames)
												{
													CurrentFilterList.Add(string.Format(FormatString, CurrentGame));
												}
												break;

											case 3: // LANGUAGE
												FormatString = CurrentFilterObj.Name.Replace("%LANGUAGE%", "{0}");
												CurrentFilterList.Add(string.Format(FormatString, Language));
												break;
											case 4: // NOTLANGUAGE
												// For example, "*_%NOTLANGUAGE%.*" with the other
												// codes DEU and FRA adds "*_DEU.*" and "*_FRA.*".
												FormatString = CurrentFilterObj.Name.Replace("%NOTLANGUAGE%", "{0}");
												foreach (string CurrentLanguage in NotLanguages)
												{
													CurrentFilterList.Add(string.Format(FormatString, CurrentLanguage));
												}
												break;

											case 5: // PLATFORM
												FormatString = CurrentFilterObj.Name.Replace("%PLATFORM%", "{0}");
												CurrentFilterList.Add(string.Format(FormatString, mType.ToString()));
												break;
											case 6: // NOTPLATFORM
												FormatString = CurrentFilterObj.Name.Replace("%NOTPLATFORM%", "{0}");
												foreach (string CurrentPlatform in NotPlatforms)
												{
													CurrentFilterList.Add(string.Format(FormatString, CurrentPlatform));
												}
												break;

											case 7: // TEXEXTENSION
												if ((TexExtension != null) && (TexExtension != ""))
												{
													// The extension gets an underscore in front:
													// "*%TEXEXTENSION%.tfc" becomes "*_ABC.tfc" for
													// "ABC", and "*.tfc" when the extension is empty.
													FormatString = CurrentFilterObj.Name.Replace("%TEXEXTENSION%", "_{0}");
													CurrentFilterList.Add(string.Format(FormatString, TexExtension));
												}
												else
												{
													CurrentFilterList.Add(CurrentFilterObj.Name.Replace("%TEXEXTENSION%", ""));
												}
												break;

											default:
												break;
										}
									}
								}
							}
						}
					}

					// A file is dropped when its name matches any filename filter or any folder on
					// its full path matches any directory filter; filters only exclude files.
					foreach (FileInfo CurrentFile in ListOfFiles)
					{
						bool IncludeFile = true;

						// Check the filename first
						if (FileNameFilters != null)
						{
							foreach (string CurrentFilter in FileNameFilters)
							{
								if (FilterFileName(CurrentFile.Name, CurrentFilter) == true)
								{
									IncludeFile = false;
									break;
								}
							}
						}

						// Check directory next
						if (DirectoryNameFilters != null)
						{
							foreach (string CurrentFilter in DirectoryNameFilters)
							{
								// Gets the full path, so every folder above SourceFolder is tested
								// too, including the drive and the library root.
								if (FilterDirectory(CurrentFile.FullName, CurrentFilter) == true)
								{
									IncludeFile = false;
									break;
								}
							}
						}

						// Now what do we do
						if (IncludeFile == true)
						{
							// The group is passed along so its sync flag reaches the TOC entry;
							// the stripped root is LibraryFullPath.
							TocAddFile(TOC, BuildSettings, CurrentFile, LibraryFullPath, Group);

							if (BuildSettings.VerboseOutput)
							{
								BuildSettings.WriteLine(Color.Green, "    Added:     " + CurrentFile.ToString());
							}
						}
						else if (BuildSettings.VerboseOutput)
						{
							BuildSettings.WriteLine(Color.Red, "    Filtered: " + CurrentFile.ToString());
						}
					}
                }
            }
            catch (DirectoryNotFoundException)
            {
                // We don't care
            }
        }

        /// <summary>
        /// Compares the lowercased group platform with the platform type. Null or "*" matches every
        /// platform. "pc*" matches PC, PCConsole and PCServer. "console" matches every type except
        /// PC and PCServer, so PCConsole counts. "mobile" matches any type that shares a bit with
        /// Mobile. Anything else must equal the enum name, ignoring case.
        /// </summary>
        private bool IsMatchingPlatform(FileGroup Group)
        {
            // Wildcard
            if(Group.Platform == null)
                return true;

            string Platform = Group.Platform.ToLower();
            string CurrentPlat = mType.ToString().ToLower();

            if(Platform.Equals("*"))
                return true;

            // For a type that isn't one of the three PC types, this falls through to the
            // exact-name test, which fails because no enum name contains '*'.
            if(Platform.Equals("pc*"))
            {
                    switch(mType)
                    {
                    case PlatformType.PC:
                    case PlatformType.PCConsole:
                    case PlatformType.PCServer:
                        return true;
                    }
            }
            if(Platform.Equals("console"))
            {
                switch(mType)
                {
                    case PlatformType.PC:
                    case PlatformType.PCServer:
                    return false;
                }
                return true;
            }
            if(Platform.Equals("mobile"))
            {
                // Mobile is tested as a bit mask, so any type that includes one of its bits
                // matches.
                if( ( mType & PlatformType.Mobile ) != 0 )
                    return true;
            }
            if(Platform.Equals(CurrentPlat))
                return true;

            return false;
        }

        /// <summary>
        /// Replaces the tokens in this order: GAME, PLATFORM, LANGUAGE, TEXEXTENSION, then each
        /// generic variable. Unlike filters, a string may hold any number of tokens. A null string
        /// is left null.
        /// </summary>
        private void FixString(ref string Str, TOCSettings BuildSettings, string Language, string TexExtension)
        {
            if (Str != null)
            {
                Str = Str.Replace("%GAME%", BuildSettings.GameName);

                Str = Str.Replace("%PLATFORM%", mType.ToString());

                Str = Str.Replace("%LANGUAGE%", Language);

                if ((TexExtension != null) && (TexExtension != ""))
                {
                    // The whole string goes through string.Format, so "Textures%TEXEXTENSION%"
                    // with "ABC" gives "Textures_ABC".
                    string FormatString = Str.Replace("%TEXEXTENSION%", "_{0}");

                    Str = string.Format(FormatString, TexExtension);
                }
                else
                {
                    Str = Str.Replace("%TEXEXTENSION%", "");
                }

				if (BuildSettings.GenericVars != null)
				{
					string ReplaceKey;
					foreach (KeyValuePair<string, string> Var in BuildSettings.GenericVars)
					{
						// Keys are uppercased and wrapped in percent signs; for example, key "Mod"
						// replaces "%MOD%". Lowercase tokens in the string are not matched.
						ReplaceKey = string.Format("%{0}%", Var.Key.ToUpper());
						Str = Str.Replace(ReplaceKey, Var.Value);
					}
				}
            }
        }

        /// <param name="CurrentTOC">The new TOC geenrated by this build</param>
        /// <param name="OldTOC">The previous TOC</param>
        /// <param name="TocLastWriteTime">The timestamp of the previous TOC</param>
        private void TocMerge(List<TOCInfo> CurrentTOC, List<TOCInfo> OldTOC, DateTime TocLastWriteTime)
        {
            // Carries CRCs over from the old TOC to new entries of the same name (ignoring case).
            // An entry written after the old TOC file keeps its current CRC, normally "0", so it
            // gets hashed again. Otherwise the old CRC is copied only when both sizes match.
            // Entries absent from the old TOC are left alone. Each lookup is linear.
            TOCInfo OldInfo = null;

            foreach (TOCInfo CurrentInfo in CurrentTOC)
            {
                OldInfo = TocFindInfoFromConsoleName(OldTOC, CurrentInfo.FileName);
                if (OldInfo != null)
                {
                    // Do a quick check to see if the file type and times match, and therefore
                    // the old CRC is fine
                    if (DateTime.Compare(TocLastWriteTime, CurrentInfo.LastWriteTime) < 0)
                    {
                        // If the file is newer than the TOC then keep the old CRC out of it
                        continue;
                    }
                    else if ((CurrentInfo.Size == OldInfo.Size) &&
                            (CurrentInfo.CompressedSize == OldInfo.CompressedSize))
                    {
                        // If we got here then we have a match
                        CurrentInfo.CRC = OldInfo.CRC;
                    }
                }
            }
        }

        /// <summary>
        /// Parses lines of the form "size compressed name [crc]" split on spaces. Lines with fewer
        /// than three tokens are skipped, a missing CRC becomes "0", the write time is DateTime
        /// tick 0 and the group is null. Any exception, such as an unreadable file or a non-numeric
        /// size, discards everything read and returns an empty list, so the merge then reuses no
        /// CRC.
        /// </summary>
        private List<TOCInfo> TocRead(string TOCPath)
        {
            string[] TOCFileLines = null;
            List<TOCInfo> OldTOC = null;
            string[] TOCLine = null;
            string TOCCRC = null;
            string UnrealPath = null;

            try
            {
                OldTOC = new List<TOCInfo>();

                TOCFileLines = File.ReadAllLines(TOCPath);

                foreach (string Line in TOCFileLines)
                {
                    if (Line.Length == 0)
                    {
                        continue;
                    }

                    char[] SplitToken = { ' ' };

                    TOCLine = Line.Split(SplitToken, StringSplitOptions.RemoveEmptyEntries);
                    if (TOCLine.Length < 3)
                    {
                        // Just a blank line
                        continue;
                    }

                        // Tokenized, create a new info chunk
                        int TOCSize = Convert.ToInt32(TOCLine[0]);
                        int TOCCompressedSize = Convert.ToInt32(TOCLine[1]);
                        UnrealPath = TOCLine[2];
                        if (TOCLine.Length > 3)
                        {
                            TOCCRC = TOCLine[3];
                        }
                        else
                        {
                            TOCCRC = "0";
                        }
                        DateTime WriteTime = new DateTime(0);

                        OldTOC.Add(new TOCInfo(UnrealPath, TOCCRC, WriteTime, TOCSize, TOCCompressedSize, null));
                    }
                }
            catch (Exception)
            {
                OldTOC = new List<TOCInfo>();
            }

            return OldTOC;
        }

        /// <summary>
        /// Hashes only entries that are in the TOC and still have CRC "0", so CRCs merged earlier
        /// skip the costly hashing. Entries that are missing on disk keep "0".
        /// </summary>
        private void TocGenerateCRC(List<TOCInfo> TOC, string TOCFilename, TOCSettings BuildSettings)
        {
            string FullPath = null;
            FileInfo SourceFile = null;

            BuildSettings.WriteLine( Color.Green, "[GENERATING CRC STARTED]" );

            DateTime StartTime = DateTime.UtcNow;

            foreach (TOCInfo Info in TOC)
            {
                if (Info.bIsForTOC == false)
                {
                    continue;
                }

                if (Info.CRC != "0")
                {
                    continue;
                }

                // Names start with "..\\", so in normal mode FileInfo resolves them against the
                // working directory, which lands under the library root TocAddFile stripped.
                FullPath = Info.FileName;
                if ( BuildSettings.bInvertedCopy )
                {
                    string LibraryFullPath = Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory);

                    // Substring(3) drops the leading "..\\" and rebases the name under the first
                    // destination and TargetBaseDirectory.
                    FullPath = Path.Combine(LibraryFullPath, FullPath.Substring(3));
                }

                SourceFile = new FileInfo(FullPath);

                // The TOC file itself, matched by exact case-sensitive name, keeps "0" because it
                // is rewritten after hashing.
                if (SourceFile.Name.Equals(TOCFilename))
                {
                    Info.CRC = "0";
                }
                else
                {
                    BuildSettings.WriteLine( Color.Black, FullPath );

                    if (SourceFile.Exists)
                    {
                        Info.CRC = CreateCRC(SourceFile);
                    }
                    else
                    {
                        Info.CRC = "0";
                    }
                    BuildSettings.WriteLine( Color.Black, "\t... {0}", Info.CRC );
                }
            }

            DateTime EndTime = DateTime.UtcNow;
            TimeSpan CRCGenTime = EndTime.Subtract(StartTime);

            // Prints the minutes and two-digit seconds components of the TimeSpan; for example,
            // 125 seconds prints "2:05".
            BuildSettings.WriteLine( Color.Green, "Operation took {0}:{1}", 
                                         CRCGenTime.Minutes.ToString(), CRCGenTime.Seconds.ToString("D2"));
            BuildSettings.WriteLine( Color.Green, "[GENERATING CRC FINISHED]" );
        }


        /// <summary>
        /// Resets the attributes of an existing file to Normal, deletes it and writes one line per
        /// entry marked for the TOC, in list order. A null CRC is written as 0. Errors are logged
        /// and swallowed, so GenerateTOC still returns its list when the write fails.
        /// </summary>
        private void TocWrite(List<TOCInfo> TOC, string TOCPath)
        {
			FileInfo TOCFile = null;

            string ErrorString = null;
            try
            {
				TOCFile = new FileInfo(TOCPath);
				if (TOCFile.Exists == true)
				{
					TOCFile.Attributes = FileAttributes.Normal;
				}

                File.Delete(TOCPath);
                using (StreamWriter TOCOutputStream = new StreamWriter(TOCPath, false))
                {
                    foreach (TOCInfo Info in TOC)
                    {
                        if (Info.bIsForTOC == false)
                            continue;

                        if (Info.CRC != null)
                        {
                            TOCOutputStream.WriteLine("{0} {1} {2} {3}", Info.Size, Info.CompressedSize, Info.FileName, Info.CRC);
                        }
                        else
                        {
                            TOCOutputStream.WriteLine("{0} {1} {2} 0", Info.Size, Info.CompressedSize, Info.FileName);
                        }
                    }

                    TOCOutputStream.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                Console.WriteLine(ErrorString);
                Debug.WriteLine(ErrorString);
            }
        }

        /// <summary>
        /// A linear, case-insensitive search that returns the first entry with the name, or null.
        /// </summary>
        private TOCInfo TocFindInfoFromConsoleName(List<TOCInfo> TOC, string ConsoleName)
        {
            foreach (TOCInfo CurrentInfo in TOC)
            {
                if (CurrentInfo.FileName.Equals(ConsoleName, StringComparison.OrdinalIgnoreCase))
                {
                    // Match
                    return CurrentInfo;
                }
            }

            // If we got here there is no match
            return null;
        }

        /// <summary>
        /// Fills TargetPaths from DestinationPaths and creates missing folders unless NoSync is
        /// set. Under NoSync, a missing folder is still listed because it would be created. A
        /// failed creation is logged, and the folder is listed only if it exists after Refresh.
        /// Each listed path ends in a backslash. Returns false when no path remains.
        /// </summary>
        private bool PcInit(TOCSettings BuildSettings, List<string> TargetPaths)
        {
            DirectoryInfo TargetFolder = null;
            string FullTargetPath = null;
            bool IsReturnSuccess = false;
            bool IsCreationNeeded = false;

            TargetPaths.Clear();

            foreach (string CurrentTarget in BuildSettings.DestinationPaths)
            {
                TargetFolder = new DirectoryInfo(CurrentTarget);
                if (TargetFolder.Exists == false)
                {
                    if (BuildSettings.NoSync)
                    {
                        BuildSettings.WriteLine( Color.Black, "Would create directory: '{0}'", CurrentTarget );
                        IsCreationNeeded = true;
                    }
                    else
                    {
                        BuildSettings.WriteLine( Color.Black, "Creating directory: '{0}'", CurrentTarget );
                        try
                        {
                            TargetFolder.Create();
                        }
                        catch(Exception ex)
                        {
                            BuildSettings.WriteLine(Color.Red, string.Format("Error: {0}", ex.Message));
                        }
                        TargetFolder.Refresh();
                    }
                }
                if ((TargetFolder.Exists == true) || (IsCreationNeeded == true))
                {
                    FullTargetPath = CurrentTarget;
                    if (FullTargetPath.EndsWith("\\") == false)
                    {
                        FullTargetPath += "\\";
                    }

                    TargetPaths.Add(FullTargetPath);
                }
            }

            if (TargetPaths.Count > 0)
            {
                IsReturnSuccess = true;
            }
            else
            {
                BuildSettings.WriteLine(Color.Red, "Error: Failed to find any valid target paths.");
                IsReturnSuccess = false;
            }

            return IsReturnSuccess;
        }
        
		private bool PcSync(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings)
		{
			// PcInit clears this list and fills it; PcSync stops if no destination is usable.
			List<string> TargetPaths = new List<string>();
			bool IsReturnSuccess = true;
			
			// Set up the destination paths first
			if (PcInit(BuildSettings, TargetPaths) == false)
			{
				return false;
			}

			// Now process all the syncable files first
			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS STARTED]");
			DateTime StartTime = DateTime.UtcNow;

			long NumBytesPublished = 0;
			// The syncable files (not the TOC, marked for sync) go first, then everything else, so
			// the TOC files are written after the content. The single & lets the second pass run
			// even when the first failed.
			IsReturnSuccess = IsReturnSuccess & PcCopyFiles(BuildSettings, TargetPaths, TOCList, true, ref NumBytesPublished);
			IsReturnSuccess = IsReturnSuccess & PcCopyFiles(BuildSettings, TargetPaths, TOCList, false, ref NumBytesPublished);

            // NumBytesPublished already sums over all targets.
            double SizeInGB = NumBytesPublished / (double)(1024 * 1024 * 1024);

			DateTime EndTime = DateTime.UtcNow;
			TimeSpan SyncTime = EndTime.Subtract(StartTime);
            // 1024³ bytes count as a GB; for example, 2147483648 bytes prints "2.00".
            BuildSettings.WriteLine(Color.Black, "\r\nOperation synced {0} GB taking {1}:{2}", SizeInGB.ToString("0.00"), SyncTime.Minutes.ToString(), SyncTime.Seconds.ToString("D2"));
            if (BuildSettings.VerboseOutput)
            {
                BuildSettings.WriteLine(Color.Black, "[PERFCOUNTER] {0}PCSyncBytes {1}", BuildSettings.GameName, NumBytesPublished.ToString());
            }

			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS FINISHED]");

			return IsReturnSuccess;
		}

        /// <summary>
        /// This determines if a src needs to be copied to the destination
        /// </summary>
        /// <param name="SrcFile">The source file</param>
        /// <param name="DstFile">The destionation file</param>
        /// <returns>True if it needs to be copied over.</returns>
        private bool PcRequireCopy(TOCSettings BuildSettings, FileInfo SrcFile, FileInfo DstFile)
        {
            // Decides in this order: a missing source is never copied; Force always copies; a
            // missing destination is copied; a different length is copied; a destination older
            // than the source by UTC write time is copied. Otherwise the file is skipped,
            // including a destination that is newer but the same length.
            bool bReturnValue = false;

            DateTime SrcWriteTime;

            if (SrcFile.Exists == false)
            {
				if (BuildSettings.VerboseOutput == true)
				{
                    BuildSettings.WriteLine(Color.Green, "Source file: '" + SrcFile.ToString() + "' does not exist (do not copy)");
				}

                bReturnValue = false;
            }
            else if (BuildSettings.Force == true)
            {
				if (BuildSettings.VerboseOutput == true)
				{
                    BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' force copying (copy)");
				}

                bReturnValue = true;
            }
            else if (DstFile.Exists == false)
            {
				if (BuildSettings.VerboseOutput == true)
				{
                    BuildSettings.WriteLine(Color.Green, "Dest file: '" + DstFile.ToString() + " does not exist (copy)");
				}

                bReturnValue = true;
            }
            else if (DstFile.Length != SrcFile.Length)
            {
				if (BuildSettings.VerboseOutput == true)
				{
                    BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is a different size (copy)");
				}

				bReturnValue = true;
            }
            else
            {
                SrcWriteTime = SrcFile.LastWriteTimeUtc;
                // For example, with equal lengths, a destination written at 10:00 and a source
                // written at 10:05 gives a negative compare, so the file is copied.
                if (DateTime.Compare(DstFile.LastWriteTimeUtc, SrcWriteTime) < 0)
                {
					if (BuildSettings.VerboseOutput == true)
					{
                        BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is older (copy)");
					}

					bReturnValue = true;
                }
                else
                {
					if (BuildSettings.VerboseOutput == true)
					{
                        BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' == '" + SrcFile.ToString() + "' (do not copy)");
					}

                    bReturnValue = false;
                }
            }

            return bReturnValue;
        }

        private bool PcCopyFiles(TOCSettings BuildSettings, List<string> TargetPaths, List<List<TOCInfo>> TOCList, bool bDoSyncableFiles, ref long NumBytesPublished)
        {
            // Holds destinations already handled in this pass, so a file listed in several
            // language TOCs is copied once per target per pass.
            Dictionary<string, string> FilesWritten      = new Dictionary<string, string>();
            string                     AdjustedUnrealPath  = null;
            List<string>               CRCMismatchedFiles  = new List<string>();
            string                     DestinationPath     = null;

            foreach (string CurrentTarget in TargetPaths)
            {
                foreach (List<TOCInfo> CurrentOuterTOC in TOCList)
                {
                    foreach (TOCInfo CurrentInfo in CurrentOuterTOC)
                    {
                        bool bSyncableType = false;

                        // Only sync files marked for sync that aren't the TOC
                        if (CurrentInfo.bIsTOC == false && CurrentInfo.bIsForSync)
                        {
                            bSyncableType = true;
                        }

                        // Only entries whose syncable flag equals this pass's flag are handled
                        // here; the other pass takes the rest.
                        if (bSyncableType == bDoSyncableFiles)
                        {
                            AdjustedUnrealPath = CurrentInfo.FileName;

                            // For example, "..\\ExampleGame\\A.upk" with target "D:\\Out\\" and
                            // base "Game" gives "D:\\Out\\Game\\ExampleGame\\A.upk".
                            if (AdjustedUnrealPath.StartsWith("..\\"))
                            {
                                AdjustedUnrealPath = AdjustedUnrealPath.Substring(3);
                            }

                            DestinationPath = Path.Combine(CurrentTarget, Path.Combine(BuildSettings.TargetBaseDirectory, AdjustedUnrealPath));

                            // NB: This can get called more than once since all files will be iterating through multiple times, one for each platform
                            if (FilesWritten.ContainsKey(DestinationPath) == false)
                            {
                                FilesWritten[DestinationPath] = DestinationPath;

                                // Inverted copy swaps the roles: the destination path is the
                                // source, and the TOC name, resolved against the working
                                // directory, is the target.
                                if ( BuildSettings.bInvertedCopy )
                                {
                                    if (PcCopyFile(BuildSettings, CRCMismatchedFiles, DestinationPath, CurrentInfo.FileName, CurrentInfo.CRC) == false)
                                    {
                                        // The first failed file ends the pass and skips the
                                        // mismatch report below.
                                        return false;
                                    }
                                }
                                else
                                {
                                    if (PcCopyFile(BuildSettings, CRCMismatchedFiles, CurrentInfo.FileName, DestinationPath, CurrentInfo.CRC) == false)
                                    {
                                        return false;
                                    }
                                }
                            }

                            // Adds the entry's TOC size for every matching entry, whether or not
                            // it was copied.
                            NumBytesPublished += CurrentInfo.Size;
                        }
                    }
                }
            }

            if (CRCMismatchedFiles.Count > 0)
            {
				BuildSettings.WriteLine(Color.Red, "[CRC MISMATCHED FILES]");
				foreach (string Filename in CRCMismatchedFiles)
				{
					BuildSettings.WriteLine( Color.Red, Filename );
				}
			}

			// Returns true only when verification found no mismatched or missing files; copy
			// failures have already returned false above.
			return CRCMismatchedFiles.Count == 0;
		}

		/// <summary>
		/// Copies one file that PcRequireCopy selects, or only logs when NoSync is set. When
		/// VerifyCopy is set, it then checks that the destination exists and compares its MD5 with
		/// SrcCRC, unless that is "0". Mismatches and missing files go into CRCMismatchedFiles
		/// rather than the return value.
		/// </summary>
		private bool PcCopyFile(TOCSettings BuildSettings, List<string> CRCMismatchedFiles, string SourcePath, string DestPath, string SrcCRC)
		{
			FileInfo                 SrcFile = null;
			FileInfo                 DstFile = null;
			bool                     ReturnSuccess = true;
			int                      RetryCount = 0;
			bool                     SucceededCopying = false;
			string                   ExceptionString = null;
			string                   DstCRC = null;

			// Are we copying? First make sure the file exists at all
			SrcFile = new FileInfo(SourcePath);
			DstFile = new FileInfo(DestPath);

			if (PcRequireCopy(BuildSettings, SrcFile, DstFile) == true)
			{
				// copy it
				if (BuildSettings.NoSync == false)
				{
                    BuildSettings.WriteLine( Color.Black, "Copying {0} to {1}", SourcePath, DestPath );

					// Up to 10 attempts, 60 seconds apart, so a persistent failure blocks for
					// about ten minutes.
					RetryCount = 0;
					SucceededCopying = false;

					// Make sure the target directory exists
                    while ((SucceededCopying == false) && (RetryCount < 10))
					{
						try
						{
							// Check if dest folder exists. Create it if not
							if (DstFile.Directory.Exists == false)
							{
								// Refresh makes the cached Exists value on the DirectoryInfo
								// current after Create.
								DstFile.Directory.Create();
								DstFile.Directory.Refresh();
							}

							// Check if dest file exists, remove read only if it does
							if (DstFile.Exists == true)
							{
								// Resets read-only and other attributes so the overwrite below
								// isn't refused.
								DstFile.Attributes = FileAttributes.Normal;
								DstFile.Refresh();
							}

							// Overwrites any existing file at the destination.
							SrcFile.CopyTo(DestPath, true);
							SucceededCopying = true;
						}
						catch (Exception ex)
						{
							ReturnSuccess = false;
							RetryCount++;

							ExceptionString = "Unspecified";
							try
							{
								if (ex.Message != null)
								{
                                    ExceptionString = ex.Message;
								}
							}
							catch (Exception)
							{
							
							}

                            BuildSettings.WriteLine( Color.Orange, "=> NETWORK WRITE ERROR: {0}", ExceptionString );
                            Thread.Sleep( 60 * 1000 ); // 60 seconds
						}
					}

                    if (SucceededCopying == false)
                    {
                        BuildSettings.WriteLine( Color.Red, "==> NETWORK WRITE ERROR: Failed to copy '{0}' after {1} retries 60 seconds apart.", SrcFile.Name, RetryCount.ToString() );
                    }

					// Pauses SleepDelay after every file that needed copying, whether or not the
					// copy succeeded.
					Thread.Sleep(BuildSettings.SleepDelay);
				}
				else
				{
					if (BuildSettings.VerifyCopy == false)
					{
						BuildSettings.WriteLine(Color.Black, "Would copy {0} to {1}", SourcePath, DestPath);
					}
					else
					{
                        BuildSettings.WriteLine( Color.Black, "Verifying {0}", DestPath );
					}
				}

				// Verification also runs under NoSync, where it checks whatever destination file
				// already exists.
				if ((BuildSettings.VerifyCopy) && (ReturnSuccess == true) )
				{
					DstFile.Refresh();

					SucceededCopying = false;
                    RetryCount = 0;
                    while ((SucceededCopying == false) && (RetryCount < 10))
					{
						if (DstFile.Exists == true)
						{
							// "0" means no CRC was computed for the source, so only presence is
							// checked.
							if (SrcCRC.Equals("0") == false)
							{
								DstCRC = CreateCRC(DstFile);
								if (SrcCRC.Equals(DstCRC) == false)
								{
									BuildSettings.WriteLine( Color.Red, "==> ERROR: CRC Mismatch" );
									CRCMismatchedFiles.Add(string.Format("Error: CRC Mismatch for '{0}'", DestPath));
								}
							}
							else
							{
								BuildSettings.WriteLine( Color.Red, "Note: No CRC available for '{0}'", DestPath );
							}

							SucceededCopying = true;
						}
						else
						{
							// Waits up to 10 times, 60 seconds apart, for the destination to
							// appear.
							RetryCount++;
							if (BuildSettings.NoSync == true)
							{
                                BuildSettings.WriteLine( Color.Orange, "=> NETWORK READ ERROR\r\n" );
							}
							Thread.Sleep( 60 * 1000 ); // 60 seconds
							DstFile.Refresh();
						}
					}

					if (SucceededCopying == false)
					{
						CRCMismatchedFiles.Add(string.Format("Error: Missing file '{0}'", DestPath));
                        BuildSettings.WriteLine( Color.Red, "==> NETWORK READ ERROR: Failed to read '{0}' after {1} retries 60 seconds apart.", DstFile.Name, RetryCount.ToString() );
					}

					Thread.Sleep(BuildSettings.SleepDelay);
				}
			}

			return ReturnSuccess;
		}

        /// <summary>
        /// Despite the name, this is the MD5 of the whole file as 32 lowercase hex digits. The file
        /// is opened for reading with read sharing.
        /// </summary>
        private string CreateCRC(FileInfo SrcFile)
        {
            byte[] Hash = null;
            using (MD5CryptoServiceProvider Hasher = new MD5CryptoServiceProvider())
            using (FileStream SourceStream = SrcFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Hash = Hasher.ComputeHash(SourceStream);
            }

            StringBuilder ResultStringBuilder = new StringBuilder(Hash.Length * 2);

            for (int Index = 0; Index < Hash.Length; Index++)
            {
                // "x2" gives two lowercase digits per byte; for example, byte 10 becomes "0a".
                ResultStringBuilder.Append(Hash[Index].ToString("x2"));
            }

            return  ResultStringBuilder.ToString();
        }

        /// <summary>
        /// Case-insensitive match in which '*' is the only wildcard. Without a star, the whole name
        /// must equal the filter. Otherwise the chunks between stars are found left to right, each
        /// at the earliest place it fits after the previous one. The name passes when all chunks
        /// are found and either the filter ends with '*' or the last chunk ends exactly at the end
        /// of the name.
        /// </summary>
        private bool FilterFileName(string FileName, string Filter)
        {
            char[] FilterTokens = { '*' };
            string[] ChunkFilters = null;

            if (Filter.Contains("*") == false)
            {
                return FileName.Equals(Filter, StringComparison.OrdinalIgnoreCase);
            }

            // For example, "*.tmp" splits into "" and ".tmp"; the empty first chunk marks a
            // leading star.
            ChunkFilters = Filter.Split(FilterTokens);

            int FileCharIndex = 0;

            bool bStartsWith = (ChunkFilters[0].Length == 0); // "*" at start

            bool bEndsWith = (ChunkFilters[ChunkFilters.Length - 1].Length == 0); // "*" at the end

            int NumFilterChunks;
            // A trailing empty chunk only records a trailing star and is not searched for. A lone
            // "*" gives NumFilterChunks 1 and starts at chunk 1, so it passes every name.
            if (ChunkFilters[ChunkFilters.Length - 1].Length == 0)
            {
                NumFilterChunks = ChunkFilters.Length - 1;
            }
            else
            {
                NumFilterChunks = ChunkFilters.Length;
            }

            int CurrentFilterChunk;
            if (bStartsWith)
            {
                CurrentFilterChunk = 1;
            }
            else
            {
                CurrentFilterChunk = 0;
            }

            // Same amount of parsing as ::MatchesWildcard() in Core
            for (FileCharIndex = 0; FileCharIndex < FileName.Length && CurrentFilterChunk < NumFilterChunks; FileCharIndex++)
            {
                // We need to match at least ChunkFilters[0], the last chunk, and any middle chunk used
                if (char.ToLowerInvariant(FileName[FileCharIndex]) == char.ToLowerInvariant(ChunkFilters[CurrentFilterChunk][0]))
                {
                    // Trace of "*.tmp" on "a.tmp": at index 1, ".tmp" is found at 1; the index
                    // jumps to 4 and then to 5, the chunk becomes 2 and equals NumFilterChunks,
                    // and 5 is the length, so the name passes. On "a.tmp.bak", the loop also ends
                    // at 5, which isn't the length of 9, and there is no trailing star, so the
                    // name fails.
                    if (FileName.IndexOf(ChunkFilters[CurrentFilterChunk], FileCharIndex, StringComparison.OrdinalIgnoreCase) == FileCharIndex)
                    {
                        // This is where we need to start matching with the next chunk
                        FileCharIndex += (ChunkFilters[CurrentFilterChunk].Length - 1);
                        // Subtracting one above offsets the loop's own increment, so the next
                        // chunk is searched right after this one.
                        CurrentFilterChunk++;
                    }
                }
            }

            // If we've matched all of the Filter chunks, then the name will pass
            if (CurrentFilterChunk == NumFilterChunks
                && (bEndsWith || FileCharIndex == FileName.Length))
            {
                return true;
            }
            else // Otherwise it won't pass
            {
                return false;
            }
        }

        /// <summary>
        /// Splits on both separators and tests each folder segment with FilterFileName. For
        /// example, "C:\\Build\\Content\\Maps\\A.umap" with filter "Maps" returns true, and a
        /// filter of "C:" would match the drive segment.
        /// </summary>
        private bool FilterDirectory( string FullPath, string Filter )
        {
            char[] PathSplitter = { '/', '\\' };
            string[] DirList = FullPath.Split(PathSplitter);

            // We deliberatley don't process the last entry in the array so as to not match the file name itself
            // to filters.
            for( int DirIndex = 0; DirIndex < DirList.Length - 1; DirIndex++ )
            {
                if (FilterFileName(DirList[DirIndex], Filter) == true)
                {
                    return true;
                }
            }

            return false;
        }

        #region IDisposable Members

		/// <summary>
		/// Drops the targets and the module's console support; the platform is invalid after.
		/// </summary>
		private unsafe void Cleanup()
		{
			// Clearing an empty dictionary and nulling a null pointer are harmless, so this can
			// run more than once.
			mTargets.Clear();
			mConsoleSupport = null;
		}

        private void ReleaseResources()
        {
	        Cleanup();
	        GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Both branches drop the targets and the native pointer; only the true branch goes through
        /// ReleaseResources, which also suppresses finalization.
        /// </summary>
        protected virtual void Dispose(bool bDispose)
        {
	        if( bDispose )
	        {
		        ReleaseResources();
	        }
	        else
	        {
		        // Perform early cleanup.
		        Cleanup();
	        }
        }

        /// <summary>
        /// Can be called more than once without error.
        /// </summary>
        public void Dispose()
        {
	        Dispose( true );
	        GC.SuppressFinalize( this );
        }

        #endregion
        
        public override string ToString()
        {
            return mType.ToString();
        }

        /// <summary>
        /// Validates the arguments, names the TOC, resolves the tag set, builds the list, and then,
        /// as the settings ask, merges old CRCs, computes new ones and writes the file. The list is
        /// returned whether or not it was written.
        /// </summary>
        public List<TOCInfo> GenerateTOC(string TagSetName, TOCSettings BuildSettings, string Language)
        {
            string LanguageTOCName = null;
            string TOCFilenameWithPath = null;
            List<TOCInfo> ManifestTOC = null;
            List<TOCInfo> TOC = null;
            FileInfo TOCFile = null;
            Tag[] SyncTags = null;

            TagSet[] TagSetArray = null;
            TagSet CurrentTagSet = null;

            if (null == BuildSettings)
            {
                throw new ArgumentNullException("BuildSettings");
            }
            if (null == Language )
            {
                throw new ArgumentNullException("Language");
            }

            // Force this if it has no languages
            if ( ( BuildSettings.Languages == null ) || ( BuildSettings.Languages.Length == 0 ) )
            {
                // Writes the default back into BuildSettings, so later readers of Languages see
                // "INT".
                BuildSettings.Languages = new string[1] { "INT" };
            }

            // Check to see if it's valid to build a TOC for this language
            if (Language.Length != 3)
            {
                // The length is checked before uppercasing, so "deu" passes and becomes "DEU".
                throw new ArgumentException("Languages must be 3 characters long i.e. \"INT\".", "Language");
            }
            // For a PC type: INT gives "PCTOC.txt", or "PCTOC_CC.txt" in coder mode; DEU gives
            // "PCTOC_DEU.txt", or "PCTOC_CC_DEU.txt" in coder mode.
            Language = Language.ToUpper();

            // Figure out what to call the generated TOCs
            if (Language.Equals("INT"))
            {
                if( BuildSettings.CoderMode == false )
                {
                    LanguageTOCName = mType.ToString() + "TOC" + ".txt";
                }
                else
                {
                    LanguageTOCName = mType.ToString() + "TOC_CC" + ".txt";
                }
            }
            else
            {
                if( BuildSettings.CoderMode == false )
                {
                    LanguageTOCName = mType.ToString() + "TOC" + "_" + Language + ".txt";
                }
                else
                {
                    LanguageTOCName = mType.ToString() + "TOC" + "_CC_" + Language + ".txt";
                }
            }

            // Generate TOC name with path and store
            TOCFilenameWithPath = Path.Combine(Directory.GetCurrentDirectory(), string.Format("..\\{0}\\{1}", BuildSettings.GameName, LanguageTOCName));

            // Update path so it knows about how source is unified across platforms
            TOCFilenameWithPath = BuildSettings.UpdateDirectoryWithCurrentSource(TOCFilenameWithPath, true);

            // The path is the working directory's "..\\<GameName>\\<name>", the same file TocBuild
            // lists, after UpdateDirectoryWithCurrentSource with the sync flag set.
            BuildSettings.WriteLine( Color.Black, "Using TOC: {0}", TOCFilenameWithPath );
            
            // Find tag set requested to sync
            // A tag set name that matches nothing only logs a note; the build goes on with null
            // tags.
            if (TagSetName != null)
            {
                // The first tag set whose name matches, ignoring case, wins.
                TagSetArray = mSharedSettings.TagSets;
                for (int TagSetCount = 0; TagSetCount < TagSetArray.Length; TagSetCount++)
                {
                    CurrentTagSet = TagSetArray[TagSetCount];
                    if (TagSetName.Equals(CurrentTagSet.Name, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        SyncTags = CurrentTagSet.Tags;
                        BuildSettings.WriteLine( Color.Black, "Using tagset: {0}", CurrentTagSet.Name );
                        break;
                    }
                }

                // We didn't find it
                if (SyncTags == null)
                {
                    BuildSettings.WriteLine( Color.Black, "No tagset found matching: {0}", TagSetName );
                }
            }

            // load runtime files list and add to TOC
            TOC = TocBuild(LanguageTOCName, BuildSettings, SyncTags, Language);

            if (BuildSettings.MergeExistingCRC == true)
            {
                TOCFile = new FileInfo(TOCFilenameWithPath);
                if (TOCFile.Exists)
                {
                    // The old file's UTC write time is the cutoff TocMerge uses to decide which
                    // entries are still unchanged.
                    ManifestTOC = TocRead(TOCFilenameWithPath);
                    DateTime TocModifiedTime = TOCFile.LastWriteTimeUtc;

                    // Runs only when MergeExistingCRC is set and the old TOC file exists;
                    // otherwise every entry keeps CRC "0" until hashed.
                    TocMerge(TOC, ManifestTOC, TocModifiedTime);
                }
            }

            // do we want to calculate CRCs?
            if (BuildSettings.ComputeCRC == true)
            {
                // compute the CRCs of the TOC entries
                TocGenerateCRC(TOC, LanguageTOCName, BuildSettings);
            }

            // Write out the file if requested
            if (BuildSettings.GenerateTOC == true)
            {
                // write out console TOC to FileSystem
                TocWrite(TOC, TOCFilenameWithPath);
            }

            // The CRCs here are the merged or computed ones, or "0" when neither step ran.
            return TOC;
        }

		/// <summary>
		/// Sends the files of every TOC to each host in TargetsToSync. A host that can't be reached
		/// is left out.
		/// </summary>
		/// <returns>True if every host connected.</returns>
		public bool TargetSync(TOCSettings BuildSettings, List<List<TOCInfo>> TOCList)
		{
			// Hosts that fail to connect are only left out. SyncFiles still runs for every TOC
			// with the hosts that did connect, even when none did, and the result depends only on
			// the connections.
			List<SyncFileSocket> Connections = new List<SyncFileSocket>();
			bool IsReturnSuccess = true;

			foreach (string CurrentTarget in BuildSettings.TargetsToSync)
			{
				SyncFileSocket Connection = new SyncFileSocket();
				if (Connection.Connect(CurrentTarget, BuildSettings))
				{
					Connections.Add(Connection);
				}
				else
				{
					IsReturnSuccess = false;
				}
			}

			foreach (List<TOCInfo> CurrentTOC in TOCList)
			{
				// Each language's TOC is sent separately, in the order of TOCList.
				SyncFileSocket.SyncFiles(CurrentTOC, Connections.ToArray());
			}

			return IsReturnSuccess;
		}

        public bool TargetSync(TOCSettings BuildSettings)
        {
            // A null tag set lets every file group pass the tag check, and without delegates the
            // zip and iso steps are skipped.
            return TargetSync(BuildSettings, null, null, null);
        }
        /// <summary>
        /// Sync this target with the requisite build configurations
        /// </summary>
        /// <param name="BuildSettings">The general build settings</param>
        /// <param name="TagSetName">The tag set needed to build</param>
        /// <param name="SaveIso">A function to build an Iso</param>
        /// <param name="SaveZip">A function to build a zip</param>
        public bool TargetSync(TOCSettings BuildSettings, string TagSetName,
                                SaveIsoDelegate SaveIso, SaveZipDelegate SaveZip)
        {
            // GenerateTOC runs once per entry in Languages, in order, and each run may write its
            // TOC file. Languages is enumerated here, before GenerateTOC's default, so it must not
            // be null.
            List<List<TOCInfo>>        TOCList                     = new List<List<TOCInfo>>();
            bool                       IsReturnSuccess             = true;

            foreach (string Language in BuildSettings.Languages)
            {
                TOCList.Add(GenerateTOC(TagSetName, BuildSettings, Language));
            }

            // NB: whether or not to actually sync is BuildSettings.NoSync, it is still worth it, instead of duplicating all the
            // TOC logic in Iso builder, to walk the directories, but just not do the copy for real


			if (BuildSettings.TargetsToSync.Count > 0)
			{
                // The steps run in order (socket hosts, folders, zip, iso), and each runs whatever
                // the earlier ones returned; TargetsToSync, DestinationPaths, ZipFiles and
                // IsoFiles must be non-null because their Count is read.
                if (!TargetSync( BuildSettings, TOCList ))
                {
                    IsReturnSuccess = false;
                }
			}

            // Figure out what to do with the ToCs that were generated
            if (BuildSettings.DestinationPaths.Count > 0)
            {
                // Folder copies use every generated TOC and remove duplicates per destination
                // path.
                if (!PcSync(TOCList, BuildSettings))
                {
                    IsReturnSuccess = false;
                }
            }

            // Zip and iso run only when there are both outputs listed and a delegate to build
            // them.
            if ((BuildSettings.ZipFiles.Count > 0) && (SaveZip != null))
            {
                if (SaveZip(TOCList, BuildSettings) == false)
                {
                    IsReturnSuccess = false;
                }
            }
            if ((BuildSettings.IsoFiles.Count > 0) && (SaveIso != null))
            {
                if (SaveIso(TOCList, BuildSettings) == false)
                {
                    IsReturnSuccess = false;
                }
            }

            // False if any step that ran failed.
            return IsReturnSuccess;
        }
    }
}
