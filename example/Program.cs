using System;
using System.IO;
using ConsoleInterface;

namespace Example
{
	/// <summary>
	/// Run from a working folder holding CookerSync.xml: Example.exe DestinationFolder [TargetHost...]
	/// Loads the platforms, lists their targets, then builds the PC TOC with CRCs and syncs it to
	/// the destination folder and the target hosts.
	/// </summary>
	class Program
	{
		static int Main( string[] Args )
		{
			DLLInterface.LoadCookerSyncManifest();
			Console.WriteLine( "Loaded platforms: {0}", DLLInterface.LoadPlatforms( PlatformType.All ) );
			foreach (Platform CurrentPlatform in DLLInterface.Platforms)
			{
				Console.WriteLine( "{0} targets:", CurrentPlatform.Name );
				foreach (PlatformTarget Target in CurrentPlatform.Targets)
				{
					Console.WriteLine( "    {0}{1}", Target.Name, Target.IsDefault ? " (default)" : "" );
				}
			}

			Platform PC = null;
			if (DLLInterface.TryGetPlatform( PlatformType.PC, ref PC ) == false || Args.Length == 0)
			{
				return 1;
			}

			TOCSettings Settings = new TOCSettings( (Sender, Output) => Console.Write( Output.Message ) );
			Settings.Languages = new string[] { "INT" };
			Settings.ComputeCRC = true;
			Settings.DestinationPaths.Add( Args[0] );
			for (int ArgIndex = 1; ArgIndex < Args.Length; ArgIndex++)
			{
				Settings.TargetsToSync.Add( Args[ArgIndex] );
			}

			bool bSynced = PC.TargetSync( Settings );

			Console.WriteLine( "TOC lines:" );
			foreach (string Line in File.ReadAllLines( Path.Combine( "..", Settings.GameName, "PCTOC.txt" ) ))
			{
				Console.WriteLine( "    " + Line );
			}
			Console.WriteLine( "Result: {0}", bSynced );
			return bSynced ? 0 : 1;
		}
	}
}
