using System;
using System.Collections.Generic;
using System.Drawing;
using UnrealControls;

namespace ConsoleInterface
{
	/// <summary>
	/// Copy, sync and build options for one run, plus the sink that routes colored text to the host
	/// tool.
	/// </summary>
	public class TOCSettings
	{
		private OutputHandlerDelegate		mOutputHandler;

		// build options
		public String[]						Languages					= null;
		public String						GameName					= "ExampleGame";
		/// <summary>
		/// Replaced in the constructor by the default target directory, so this initializer only
		/// shows when the object is built another way.
		/// </summary>
		public String						TargetBaseDirectory			= "UE3-" + Environment.MachineName;
		public String[]						TextureExtensions			= null;
		public Dictionary<String, String>	GenericVars					= new Dictionary<string, string>();
		
		/// <summary>
		/// Encapsulate platform-specific game options in GameSettings for communication with DLL
		/// </summary>
		public GameSettings					GameOptions					= new GameSettings();
		
		public List<String>					DestinationPaths			= new List<String> { };
		
		public List<String>					ZipFiles					= new List<String> { };

		public List<String>					IsoFiles					= new List<String> {};
		public List<String>					TargetsToSync				= new List<String> { };

		public bool							MergeExistingCRC			= false;
		public bool							ComputeCRC					= false;
		public bool							bCaseSensitiveFileSystem	= false;
		public bool							NoSync						= false;
		public bool							NoDest						= false;
		public bool							bInvertedCopy				= false;
		public bool							VerifyCopy					= false;
		public bool							Force						= false;
		public bool							GenerateTOC					= true;
		public bool							CoderMode					= false;
		public bool							VerboseOutput				= false;
		public bool							bRebootBeforeCopy			= false;
		public bool							bNonInteractive				= false;
		public Int32						SleepDelay					= 0;

		/// <summary>
		/// Constructor. Set default vars.
		/// </summary>
		public TOCSettings( OutputHandlerDelegate OutputHandler )
		{
			mOutputHandler		= OutputHandler;

			TargetBaseDirectory = DefaultTargetDirectory.GetDefaultTargetDirectory();
		}

		/// <summary>
		/// Returns the path to use for a file, synced or not. No setting points the source
		/// elsewhere, so the path comes back as given.
		/// </summary>
		public String UpdateDirectoryWithCurrentSource( String Path, bool bIsForSync )
		{
			return Path;
		}

        /// <summary>
        /// Writes formatted output with color settings.
        /// </summary>
		public void Write( Color TxtColor, String Message, params object[] Parms )
		{
			// With no output handler, all writes are dropped silently.
			if (mOutputHandler != null)
			{
				// Message is a composite format string, so literal braces in it must be doubled or
				// String.Format throws.
				mOutputHandler( this, new OutputEventArgs( TxtColor, String.Format(Message, Parms) ) );
			}
		}

        /// <summary>
        /// Writes a string with color settings.
        /// </summary>
        public void WriteLine( UInt32 TxtColor, String Message )
		{
			if (mOutputHandler != null)
			{
				// The native color is treated as packed ARGB, for example 0xFFFF0000 gives opaque
				// red.
				Color clr = Color.FromArgb((int)TxtColor);
				mOutputHandler( this, new OutputEventArgs( clr, Message + Environment.NewLine ) );
			}
		}

        /// <summary>
        /// Writes a string with color settings.
        /// </summary>
        public void WriteLine( Color TxtColor, String Message )
		{
			if (mOutputHandler != null)
			{
				mOutputHandler( this, new OutputEventArgs( TxtColor, Message + Environment.NewLine ) );
			}
		}

        /// <summary>
        /// Writes formatted output with color settings.
        /// </summary>
        public void WriteLine(Color TxtColor, String Message, params object[] Parms)
        {
            if (mOutputHandler != null)
            {
                mOutputHandler(this, new OutputEventArgs(TxtColor, String.Format(Message, Parms) + Environment.NewLine));
            }
        }
	}
}
