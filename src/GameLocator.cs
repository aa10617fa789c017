using System;
using System.Collections.Generic;
using System.IO;

namespace UnrealControls
{
	/// <summary>
	/// Finds the game folders in the tree root, the parent of the working folder.
	/// </summary>
	public static class GameLocator
	{
		/// <summary>
		/// Returns each game by its bare name: the folder "FooGame" gives "Foo".
		/// </summary>
		public static List<String> LocateGames()
		{
			List<String> Games = new List<String>();
			foreach (DirectoryInfo GameFolder in new DirectoryInfo(Path.GetFullPath("..")).GetDirectories("*Game"))
			{
				Games.Add(GameFolder.Name.Substring(0, GameFolder.Name.Length - "Game".Length));
			}
			return Games;
		}
	}
}
