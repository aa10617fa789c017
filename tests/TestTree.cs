/*
 * Builds a throwaway game tree in the temp folder, points the process at it and provides helpers
 * that the tests share. PC loads the manifest and platforms as a caller would and returns the PC
 * platform. Settings routes a TOCSettings's messages into a StringBuilder, and WriteFile creates
 * or replaces a game file. Everything depends on the static constructor, which runs on first use
 * of any member.
 */
using System;
using System.IO;
using System.Text;

namespace ConsoleInterface.Tests
{
	/// <summary>
	/// The tree every test runs in, made once per process as the library reads CookerSync.xml
	/// once: the working folder Binaries with CookerSync.xml and Win32\WindowsTools.dll, and the
	/// game folder ExampleGame beside it.
	/// </summary>
	static class TestTree
	{
		/// <summary>
		/// A new GUID for each run keeps this tree from colliding with trees left by other runs.
		/// </summary>
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "Tree" + Guid.NewGuid().ToString("N"));
		public static readonly string Game = Path.Combine(Root, "ExampleGame");
		public static readonly string[] TargetNames = { "devkit1", "devkit2" };

		/// <summary>
		/// There are three groups: text files under Content for every platform, with three filters;
		/// PS3Only for PS3 alone; and Extra for platforms matching pc*, which goes into the TOC but
		/// is not synced.
		/// </summary>
		const string CookerSync = @"<SharedSettings>
	<KnownPlatforms>
		<PlatformDescription><Name>PC</Name></PlatformDescription>
		<PlatformDescription><Name>PS3</Name></PlatformDescription>
	</KnownPlatforms>
	<KnownLanguages>
		<LanguageDescription><ThreeLetterCode>INT</ThreeLetterCode></LanguageDescription>
		<LanguageDescription><ThreeLetterCode>DEU</ThreeLetterCode></LanguageDescription>
	</KnownLanguages>
	<FileGroups>
		<FileGroup>
			<Platform>*</Platform><Tag>Base</Tag><bIsForSync>true</bIsForSync><bIsForTOC>true</bIsForTOC>
			<Files><FileSet><Path>%GAME%\Content\*.txt</Path><bIsRecursive>true</bIsRecursive>
				<FileFilters>
					<FileFilter><Name>Skip*</Name><bIsForFilename>true</bIsForFilename></FileFilter>
					<FileFilter><Name>Private</Name><bIsForDirectory>true</bIsForDirectory></FileFilter>
					<FileFilter><Name>*_%NOTPLATFORM%.txt</Name><bIsForFilename>true</bIsForFilename></FileFilter>
				</FileFilters>
			</FileSet></Files>
		</FileGroup>
		<FileGroup>
			<Platform>PS3</Platform><Tag>Base</Tag><bIsForSync>true</bIsForSync><bIsForTOC>true</bIsForTOC>
			<Files><FileSet><Path>%GAME%\PS3Only\*</Path></FileSet></Files>
		</FileGroup>
		<FileGroup>
			<Platform>pc*</Platform><Tag>Extra</Tag><bIsForSync>false</bIsForSync><bIsForTOC>true</bIsForTOC>
			<Files><FileSet><Path>%GAME%\Extra\*</Path></FileSet></Files>
		</FileGroup>
	</FileGroups>
	<TagSets>
		<TagSet><Name>BaseOnly</Name><Tags><Tag><Name>Base</Name></Tag></Tags></TagSet>
	</TagSets>
</SharedSettings>";

		static TestTree()
		{
			string Working = Path.Combine(Root, "Binaries");
			Directory.CreateDirectory(Path.Combine(Working, "Win32"));
			// WindowsTools.dll is taken from the test assembly's folder and placed in Win32 under
			// the working folder.
			File.Copy(Path.Combine(Path.GetDirectoryName(typeof(TestTree).Assembly.Location), "WindowsTools.dll"), Path.Combine(Working, "Win32", "WindowsTools.dll"));
			File.WriteAllText(Path.Combine(Working, "CookerSync.xml"), CookerSync);

			WriteFile("Content/a.txt", "hello");
			// This file gives a.txt the uncompressed size that appears in its TOC line.
			WriteFile("Content/a.txt.uncompressed_size", "1234");
			WriteFile("Content/Tex_PC.txt", "pc");
			WriteFile("Content/Tex_PS3.txt", "ps3");
			WriteFile("Content/SkipMe.txt", "skip");
			WriteFile("Content/Private/Secret.txt", "secret");
			WriteFile("PS3Only/ps3.bin", "ps3");
			WriteFile("Extra/extra.bin", "extra");

			// The platforms' targets are expected to be named by this comma-separated list.
			Environment.SetEnvironmentVariable("PLATFORM_TOOLS_TARGETS", string.Join(",", TargetNames));
			// With Binaries as the working folder, relative ..\ExampleGame paths resolve into
			// Game.
			Directory.SetCurrentDirectory(Working);
			// The whole tree is deleted once, at process exit, rather than after each test.
			AppDomain.CurrentDomain.ProcessExit += (Sender, Args) => Directory.Delete(Root, true);
		}

		public static void WriteFile(string Name, string Text)
		{
			string FullName = Path.Combine(Game, Name);
			Directory.CreateDirectory(Path.GetDirectoryName(FullName));
			File.WriteAllText(FullName, Text);
		}

		/// <summary>
		/// Reads CookerSync.xml and loads the platforms as a caller does, then returns PC.
		/// </summary>
		public static Platform PC()
		{
			Platform PCPlatform = null;
			DLLInterface.LoadCookerSyncManifest();
			// Loading only when PC is missing keeps each call from enumerating the platforms again
			// and showing the window.
			if (DLLInterface.HasPlatform(PlatformType.PC) == false)
			{
				DLLInterface.LoadPlatforms(PlatformType.All | PlatformType.Linux);
			}
			DLLInterface.TryGetPlatform(PlatformType.PC, ref PCPlatform);
			return PCPlatform;
		}

		/// <summary>
		/// Settings whose output is written to Output.
		/// </summary>
		public static TOCSettings Settings(StringBuilder Output)
		{
			return new TOCSettings((Sender, Args) => Output.Append(Args.Message));
		}
	}
}
