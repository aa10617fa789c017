using System;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	/// <summary>
	/// The calls that a platform tools module hands back from its GetConsoleSupport entry point,
	/// as a table of C function pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FConsoleSupport
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int GetInt32Delegate();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate IntPtr GetTargetNameDelegate( int TargetIndex );

		private IntPtr	mGetNumTargets;
		private IntPtr	mGetTargetName;
		private IntPtr	mGetDefaultTarget;

		/// <summary>
		/// Returns how many targets the module sees.
		/// </summary>
		public int GetNumTargets()
		{
			return Marshal.GetDelegateForFunctionPointer<GetInt32Delegate>( mGetNumTargets )();
		}

		/// <summary>
		/// Returns the name of the target at an index.
		/// </summary>
		public String GetTargetName( int TargetIndex )
		{
			return Marshal.PtrToStringAnsi( Marshal.GetDelegateForFunctionPointer<GetTargetNameDelegate>( mGetTargetName )( TargetIndex ) );
		}

		/// <summary>
		/// Returns the index of the default target.
		/// </summary>
		public int GetDefaultTarget()
		{
			return Marshal.GetDelegateForFunctionPointer<GetInt32Delegate>( mGetDefaultTarget )();
		}
	}
}
