/*
 * Checks GenerateTOC on the PC platform: the lines it writes to PCTOC.txt, how MergeExistingCRC
 * carries CRCs over from the previous TOC, and how platform wildcards, file filters and tag sets
 * in CookerSync.xml select the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class TOCTests
	{
		static string[] Names(string TagSetName)
		{
			return TestTree.PC().GenerateTOC(TagSetName, TestTree.Settings(new StringBuilder()), "INT").Select(Info => Info.FileName).ToArray();
		}

		[Fact]
		public void GenerateTOCWritesSizesNamesAndMergedCRCs()
		{
			Platform PC = TestTree.PC();
			TOCSettings Settings = TestTree.Settings(new StringBuilder());
			Settings.ComputeCRC = true;
			PC.GenerateTOC(null, Settings, "INT");

			string TOCPath = Path.Combine(TestTree.Game, "PCTOC.txt");
			string[] Lines = File.ReadAllLines(TOCPath);
			// The fields are size, uncompressed size, name and CRC: 5 is the length of "hello",
			// and 1234 comes from a.txt.uncompressed_size.
			Assert.Contains(@"5 1234 ..\ExampleGame\Content\a.txt 5d41402abc4b2a76b9719d911017c592", Lines);
			// The TOC lists itself as its last line.
			Assert.Equal(@"..\ExampleGame\PCTOC.txt", Lines.Last().Split(' ')[2]);

			TestTree.WriteFile("Content/Tex_PC.txt", "pc, changed");
			try
			{
				Settings.ComputeCRC = false;
				Settings.MergeExistingCRC = true;
				PC.GenerateTOC(null, Settings, "INT");
				Lines = File.ReadAllLines(TOCPath);
				Assert.Contains(@"5 1234 ..\ExampleGame\Content\a.txt 5d41402abc4b2a76b9719d911017c592", Lines);
				// The changed file now has size 11, no uncompressed size file and CRC 0, while the
				// unchanged a.txt keeps the CRC from the earlier run.
				Assert.Contains(@"11 0 ..\ExampleGame\Content\Tex_PC.txt 0", Lines);
			}
			finally
			{
				// The original content is restored so that later tests see "pc" again.
				TestTree.WriteFile("Content/Tex_PC.txt", "pc");
			}
		}

		[Fact]
		public void FiltersPlatformsAndTagSetsChooseTheFiles()
		{
			string[] AllTags = Names(null);
			Assert.Contains(@"..\ExampleGame\Content\a.txt", AllTags);
			Assert.Contains(@"..\ExampleGame\Content\Tex_PC.txt", AllTags);
			Assert.Contains(@"..\ExampleGame\Extra\extra.bin", AllTags);
			// Filters exclude these: SkipMe by Skip*, Private by the directory filter, and Tex_PS3
			// by *_%NOTPLATFORM%.txt; ps3.bin is excluded because its group is for PS3 alone.
			Assert.DoesNotContain(@"..\ExampleGame\Content\SkipMe.txt", AllTags);
			Assert.DoesNotContain(@"..\ExampleGame\Content\Private\Secret.txt", AllTags);
			Assert.DoesNotContain(@"..\ExampleGame\Content\Tex_PS3.txt", AllTags);
			Assert.DoesNotContain(@"..\ExampleGame\PS3Only\ps3.bin", AllTags);

			string[] BaseOnly = Names("BaseOnly");
			Assert.Contains(@"..\ExampleGame\Content\a.txt", BaseOnly);
			// extra.bin belongs to the tag Extra, which the BaseOnly set does not include.
			Assert.DoesNotContain(@"..\ExampleGame\Extra\extra.bin", BaseOnly);
		}
	}
}
