/*
 * Runs TargetSync from the PC platform into folders under the tree's root instead of devkits. It
 * checks where copies land, that the zip and ISO builders get the TOC lists, and that NoSync
 * copies nothing. It also checks that VerifyCopy reports a copy whose content changed and that
 * bInvertedCopy copies from the destination back into the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SyncTests
	{
		static TOCSettings Settings(StringBuilder Output, string Destination)
		{
			TOCSettings BuildSettings = TestTree.Settings(Output);
			BuildSettings.Languages = new[] { "INT" };
			BuildSettings.DestinationPaths.Add(Path.Combine(TestTree.Root, Destination));
			return BuildSettings;
		}

		static string Copy(TOCSettings BuildSettings, int Destination, string Name)
		{
			// Copies land under the destination, then TargetBaseDirectory (filled in by
			// TargetSync), then ExampleGame, then the file's relative name.
			return Path.Combine(BuildSettings.DestinationPaths[Destination], BuildSettings.TargetBaseDirectory, "ExampleGame", Name);
		}

		[Fact]
		public void TargetSyncCopiesToEachDestinationAndCallsTheBuilders()
		{
			StringBuilder Output = new StringBuilder();
			TOCSettings BuildSettings = Settings(Output, "CopyA");
			BuildSettings.DestinationPaths.Add(Path.Combine(TestTree.Root, "CopyB"));
			BuildSettings.VerboseOutput = true;
			BuildSettings.ZipFiles.Add("Game.zip");
			BuildSettings.IsoFiles.Add("Game.iso");
			List<List<TOCInfo>> Zipped = null;
			List<List<TOCInfo>> Imaged = null;

			// The third argument is null; the fourth records its list into Imaged and the fifth
			// into Zipped, and each returns true once given a list.
			Assert.True(TestTree.PC().TargetSync(BuildSettings, null, (TOCList, Parms) => (Imaged = TOCList) != null, (TOCList, Parms) => (Zipped = TOCList) != null));

			// TargetSync sets TargetBaseDirectory to the root folder's name, a dash and the
			// machine name.
			Assert.Equal(Path.GetFileName(TestTree.Root) + "-" + Environment.MachineName, BuildSettings.TargetBaseDirectory);
			Assert.Equal("hello", File.ReadAllText(Copy(BuildSettings, 0, "Content/a.txt")));
			Assert.Equal("pc", File.ReadAllText(Copy(BuildSettings, 1, "Content/Tex_PC.txt")));
			// Same asserts that both builders got the very same list object.
			Assert.Same(Zipped, Imaged);
			Assert.Contains(@"..\ExampleGame\Content\a.txt", Zipped.Single().Select(Info => Info.FileName));
			// The factor 2 comes from the two destinations, each of which receives every file of
			// the single TOC list.
			Assert.Contains("[PERFCOUNTER] ExampleGamePCSyncBytes " + 2 * Zipped.Single().Sum(Info => Info.Size), Output.ToString());
		}

		[Fact]
		public void NoSyncCopiesNoneAndVerifyFindsADifferingCopy()
		{
			StringBuilder Output = new StringBuilder();
			TOCSettings BuildSettings = Settings(Output, "NoSync");
			BuildSettings.NoSync = true;
			Assert.True(TestTree.PC().TargetSync(BuildSettings));
			Assert.False(Directory.Exists(BuildSettings.DestinationPaths[0]));

			BuildSettings = Settings(Output, "Verify");
			BuildSettings.ComputeCRC = true;
			Assert.True(TestTree.PC().TargetSync(BuildSettings));
			// "HELLO" has the same length as "hello", so only a CRC comparison can tell that this
			// copy differs.
			File.WriteAllText(Copy(BuildSettings, 0, "Content/a.txt"), "HELLO");

			BuildSettings.NoSync = true;
			BuildSettings.Force = true;
			BuildSettings.VerifyCopy = true;
			Assert.False(TestTree.PC().TargetSync(BuildSettings));
			// Output holds every run of this test, so Single also checks that the earlier syncs
			// logged no mismatch.
			Assert.Single(Output.ToString().Split('\n'), Line => Line.StartsWith("Error: CRC Mismatch") && Line.TrimEnd().EndsWith(@"Content\a.txt'"));
		}

		[Fact]
		public void InvertedCopyBringsFilesBack()
		{
			TOCSettings BuildSettings = Settings(new StringBuilder(), "Inverted");
			BuildSettings.bInvertedCopy = true;
			string Source = Copy(BuildSettings, 0, "Content/Back.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(Source));
			File.WriteAllText(Source, "back");
			string Local = Path.Combine(TestTree.Game, "Content", "Back.txt");
			try
			{
				Assert.True(TestTree.PC().TargetSync(BuildSettings));
				Assert.Equal("back", File.ReadAllText(Local));
			}
			finally
			{
				// Back.txt is removed so that later TOC and sync tests see the tree as TestTree
				// built it.
				File.Delete(Local);
			}
		}
	}
}
