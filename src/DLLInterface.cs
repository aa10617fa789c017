/*
 * Loads native tools modules for each platform and keeps the resulting Platform objects in a
 * static map keyed by platform flag, next to settings parsed once from CookerSync.xml.
 * LoadPlatforms shows a progress window on a separate thread and tries each known platform through
 * LoadPlatform. LoadPlatform loads the module, calls its GetConsoleSupport export and wraps the
 * returned pointer. Every loaded platform then enumerates its targets before the window is
 * signalled to close. Platforms receive the shared settings as they stand at that moment, so
 * reading the manifest first gives them parsed values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	public partial class DLLInterface
	{
		/// <summary>
		/// Holds at most one Platform per flag; LoadPlatform checks for the key first, so a
		/// platform already present is not loaded again.
		/// </summary>
		private static Dictionary<PlatformType, Platform> mPlatforms = new Dictionary<PlatformType, Platform>();
		private static SharedSettings	mSharedSettings;

		[DllImport("kernel32")]
		private static extern IntPtr LoadLibrary( String FileName );

		[DllImport("kernel32")]
		private static extern IntPtr GetProcAddress( IntPtr Module, String ProcName );

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate IntPtr GetConsoleSupportDelegate();

		static void EnumeratingPlatformsUIThread( object State )
		{
			ManualResetEvent AliveEvent = (ManualResetEvent)State;
			// A null state starts no window, and the thread ends at once.
			if (AliveEvent != null)
			{
				Application.Run( new EnumeratingPlatformsForm(AliveEvent) );
			}
		}

		/// <summary>
		/// Returns the collection of loaded platforms.
		/// </summary>
		public static ICollection<Platform> Platforms
		{
			get
			{
				return mPlatforms.Values;
			}
		}

		/// <summary>
		/// Returns the number of loaded platforms.
		/// </summary>
		public static int NumberOfPlatforms
		{
			get
			{
				return mPlatforms.Count;
			}
		}

		/// <summary>
		/// Returns the shared settings (reading CookerSync.xml)
		/// </summary>
		public static SharedSettings Settings
		{
			get
			{
				return mSharedSettings;
			}
		}

		/// <summary>
		/// Returns true if the specified platform is loaded.
		/// </summary>
		public static bool HasPlatform( PlatformType PlatformToCheck )
		{
			return mPlatforms.ContainsKey(PlatformToCheck);
		}

		public static bool LoadCookerSyncManifest()
		{
			// Parses only on the first call. Once set, including to the empty fallback after a
			// failure, later calls return true without reading the file again.
			if (mSharedSettings == null)
			{
				XmlReader Reader = null;
				XmlSerializer Serializer = null;
				String Ex = null;
				
				try
				{
					Reader = XmlReader.Create("CookerSync.xml");
					Serializer = new XmlSerializer(typeof(SharedSettings));
					mSharedSettings = (SharedSettings) Serializer.Deserialize(Reader);
					IDisposable DisposableSerializer = Serializer as IDisposable;
					if (DisposableSerializer != null)
					{
						DisposableSerializer.Dispose();
					}
					Reader.Dispose();
				}
				catch(Exception x)
				{
					Ex = x.ToString();
					System.Console.WriteLine(Ex);
					Debug.WriteLine( Ex );
					if (Reader != null)
					{
						Reader.Dispose();
					}

					// Empty settings keep Settings non-null for later Platform constructors after
					// a failed parse.
					mSharedSettings = new SharedSettings();		// keep empty
					MessageBox.Show(	"CookerSync.xml failed to load; UnrealFrontEnd will not function correctly.\r\n\r\n"
									+	Ex,
									"CookerSync.xml Load Error!", 
									MessageBoxButtons.OK, 
									MessageBoxIcon.Hand );
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Loads a platform's tools module and returns the console support its GetConsoleSupport
		/// entry point hands back, or null when the module or the entry point is missing.
		/// </summary>
		private static unsafe FConsoleSupport* LoadPlatformDLL( String DllPath )
		{
			IntPtr Module = LoadLibrary( DllPath );
			// A zero handle means the module could not be loaded; null tells LoadPlatform to clear
			// the flag.
			if (Module == IntPtr.Zero)
			{
				return null;
			}

			IntPtr EntryPoint = GetProcAddress( Module, "GetConsoleSupport" );
			if (EntryPoint == IntPtr.Zero)
			{
				return null;
			}
			// The export takes no arguments, uses cdecl, and returns a raw pointer that is cast to
			// FConsoleSupport*.
			return (FConsoleSupport*)Marshal.GetDelegateForFunctionPointer<GetConsoleSupportDelegate>( EntryPoint )();
		}

		/// <summary>
		/// Loads a platform if it's supported.
		/// </summary>
		public static unsafe PlatformType LoadPlatform( PlatformType PlatformsToLoad, PlatformType CurrentType, String ToolFolder, String ToolPrefix )
		{
			// Example: with PlatformsToLoad = PC | PS3 and CurrentType = Xbox360, the mask test
			// fails and the flags come back unchanged. With CurrentType = PS3, PS3\PS3Tools.dll is
			// tried, and if it fails the result is PC alone.
			if( (PlatformsToLoad & CurrentType) == CurrentType && !mPlatforms.ContainsKey(CurrentType) )
			{
				FConsoleSupport* ConsSupPtr = LoadPlatformDLL( ToolFolder + "\\" + ToolPrefix + "Tools.dll" );
				if( ConsSupPtr != null )
				{
					mPlatforms.Add( CurrentType, new Platform( CurrentType, ConsSupPtr, mSharedSettings ) );
				}
				else
				{
					PlatformsToLoad &= ~CurrentType;
				}
			}
			return PlatformsToLoad;
		}

		public static PlatformType LoadPlatforms( PlatformType PlatformsToLoad )
		{
			// The progress window runs on a thread of its own until the event is set.
			ManualResetEvent AliveEvent = new ManualResetEvent( false );
			Thread UIThread = new Thread( EnumeratingPlatformsUIThread );
			UIThread.Start( AliveEvent );

			// The three PC flags share Win32\WindowsTools.dll, and each gets its own Platform from
			// a separate GetConsoleSupport call. Linux is never attempted, so its bit passes
			// through unchanged.
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.PC, "Win32", "Windows" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.PCServer, "Win32", "Windows" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.PCConsole, "Win32", "Windows" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.Xbox360, "Xbox360", "Xbox360" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.PS3, "PS3", "PS3" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.MacOSX, "Mac", "Mac" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.IPhone, "IPhone", "IPhone" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.Android, "Android", "Android" );
			PlatformsToLoad = LoadPlatform( PlatformsToLoad, PlatformType.NGP, "NGP", "NGP" );

			// Target enumeration runs on this thread while the window thread keeps the marquee
			// animating.
			foreach (Platform CurrentPlatform in mPlatforms.Values)
			{
				CurrentPlatform.EnumerateAvailableTargets();
			}

			// Setting the event lets the form's timer close it within about half a second. Join
			// then waits for the window thread to finish before returning.
			AliveEvent.Set();
			UIThread.Join();
			return PlatformsToLoad;
		}

		/// <summary>
		/// Attempts to retrieve the type for a given platform.
		/// </summary>
		/// <returns>True if successful.</returns>
		public static bool TryGetPlatform( PlatformType PlatformToGet, ref Platform OutPlatform )
		{
			return mPlatforms.TryGetValue( PlatformToGet, out OutPlatform );
		}

	}
}
