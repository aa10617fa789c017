using System;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	/// <summary>Bit flags used to describe the supported platforms</summary>
	[Flags]
	public enum PlatformType
	{
		None		= 0,
		PC			= (1<<0),
		PCServer	= (1<<1),
		Xbox360		= (1<<2),
		PS3			= (1<<3),
		/// <summary>
		/// Bit values do not follow declaration order; Linux holds bit 4 and is left out of All.
		/// </summary>
		MacOSX		= (1<<5),
		PCConsole	= (1<<6),
		IPhone		= (1<<7),
		NGP			= (1<<8),
		Android		= (1<<9),
		Linux		= (1<<4),

		// This is used to denote all Mobile features
		Mobile		= IPhone | NGP | Android,

		// This is used to denote all possible platforms to be used when enumerating what to load.
		All			= PC | PCServer | PCConsole | Xbox360 | PS3 | MacOSX | IPhone | NGP | Android,
	}
    
    /// <summary>Describe the profile type.</summary>
	public enum EProfileType
	{
		PT_Invalid,
		
		PT_Script,

		PT_GameTick,

		PT_RenderTick,
	}

	/// <summary>
	/// Allows enumerating to see what types of support we have.
	/// </summary>
	public enum TargetType
	{
		Unknown,

		Remote,

		TestKit,

		DevKit,

		ReviewerKit,

		iOS32,
		
		iOS3x,
		
		iOS40,
		
		iOS41,
	}

	/// <summary>
	/// Enumerates target state.
	/// </summary>
	public enum TargetState
	{
		NotRunning,

		Rebooting,

		Running,

		Crashed,

		Asserted,
		
		RIP,
	}

    /// <summary>Callback to send notifications for Crash occurences.</summary>
	public delegate void CrashCallbackDelegate(IntPtr GameNamePtr, IntPtr CallStackPtr, IntPtr MiniDumpLocationPtr);
    
	/// <summary>
	/// The native side passes the color as a packed ARGB value, which WriteLine(UInt32, String)
	/// turns into a Color.
	/// </summary>
	public delegate void WriteLineNativeDelegate( UInt32 TxtColor, [MarshalAs(UnmanagedType.LPWStr)] string Message );

	public delegate void TTYOutputDelegate(IntPtr Txt);
	
    /// <summary>The criteria to filter crash notifications.</summary>
	[Flags]
	public enum CrashReportFilter
	{
		None				= 0x00,		
		
		Debug				= 0x01,	
		
		Release				= 0x02,
		
		Shipping			= 0x04,	
		
		Test				= 0x08,	
		
		/// <summary>
		/// All is exactly the four build filters combined.
		/// </summary>
		All					= 0x0F,
	}
    
	public enum DumpType
	{
		Normal				= 0x00,		
		
		WithFullMemory		= 0x01,
	}
}
