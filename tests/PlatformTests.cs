/*
 * Checks two startup steps of DLLInterface against the tree TestTree builds. Reading
 * CookerSync.xml should fill SharedSettings with its platforms, languages, tag sets, file groups
 * and filters. LoadPlatforms should show its enumeration window while it runs, close it afterwards
 * and expose PC platforms whose targets are the names set in the environment.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class PlatformTests
	{
		[Fact]
		public void CookerSyncFillsTheSettings()
		{
			TestTree.PC();

			Assert.True(DLLInterface.LoadCookerSyncManifest());
			SharedSettings Settings = DLLInterface.Settings;
			Assert.Equal(new[] { "PC", "PS3" }, Settings.KnownPlatforms.Select(Description => Description.Name));
			Assert.Equal(new[] { "INT", "DEU" }, Settings.KnownLanguages.Select(Description => Description.ThreeLetterCode));
			Assert.Equal("BaseOnly", Settings.TagSets[0].Name);
			Assert.Equal("Base", Settings.TagSets[0].Tags[0].Name);

			FileGroup Group = Settings.FileGroups[2];
			Assert.Equal(3, Settings.FileGroups.Length);
			Assert.Equal("pc*", Group.Platform);
			Assert.Equal("Extra", Group.Tag);
			Assert.False(Group.bIsForSync);
			Assert.True(Group.bIsForTOC);

			FileSet Set = Settings.FileGroups[0].Files[0];
			Assert.Equal(@"%GAME%\Content\*.txt", Set.Path);
			Assert.True(Set.bIsRecursive);
			Assert.Equal("Private", Set.FileFilters[1].Name);
			// FileFilters[1] is the Private filter, whose XML sets only bIsForDirectory, so the
			// absent bIsForFilename is expected to read as false.
			Assert.False(Set.FileFilters[1].bIsForFilename);
			Assert.True(Set.FileFilters[1].bIsForDirectory);
		}

		[Fact]
		public void LoadPlatformsListsTargetsWhileTheWindowShows()
		{
			TestTree.PC();
			bool bWindowShown = false;
			bool bLoading = true;
			// LoadPlatforms blocks this thread until loading ends, so a second thread polls every
			// 10 ms; the flag is OR-ed so one sighting of a visible form stays recorded.
			Thread Watcher = new Thread(() =>
			{
				while (Volatile.Read(ref bLoading))
				{
					bWindowShown |= Application.OpenForms.OfType<EnumeratingPlatformsForm>().Any(Form => Form.Visible);
					Thread.Sleep(10);
				}
			});
			Watcher.Start();

			PlatformType Loaded = DLLInterface.LoadPlatforms(PlatformType.All | PlatformType.Linux);
			Volatile.Write(ref bLoading, false);
			// Join makes the watcher's last write to bWindowShown visible here before it is
			// asserted.
			Watcher.Join();

			Assert.Equal(PlatformType.PC | PlatformType.PCServer | PlatformType.PCConsole | PlatformType.Linux, Loaded);
			Assert.Equal(3, DLLInterface.NumberOfPlatforms);
			Assert.False(DLLInterface.HasPlatform(PlatformType.PS3));
			Assert.True(bWindowShown);
			Assert.Empty(Application.OpenForms.OfType<EnumeratingPlatformsForm>());

			Platform Server = null;
			Assert.True(DLLInterface.TryGetPlatform(PlatformType.PCServer, ref Server));
			// Target names come from PLATFORM_TOOLS_TARGETS, set by TestTree, and are sorted
			// before comparing since their order is not asserted.
			Assert.Equal(TestTree.TargetNames, Server.Targets.Select(Target => Target.Name).OrderBy(Name => Name));
			Assert.Equal(TestTree.TargetNames[0], Server.DefaultTarget.Name);
			Assert.Equal(TestTree.TargetNames.Length, Server.TargetEnumerationCount);

			Server.Dispose();
			// After Dispose the platform is expected to refuse DefaultTarget with
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => Server.DefaultTarget);
		}
	}
}
