using System.Runtime.InteropServices;

namespace RalraLor
{
	class NativeMethods
	{
		// "kernel32", not "kernel32.dll": Windows loads kernel32.dll for it all the same, while
		// Mono maps "kernel32.dll" to the runtime itself and so never reaches the stand-in.
		[DllImport( "kernel32", CharSet = CharSet.Unicode, SetLastError = true )]
		static extern unsafe int SetComputerNameExW( int nameType, char* lpBuffer );

		// Sets the host name the machine takes at its next start; returns the Win32 BOOL.
		public static unsafe int SetComputerNameExHelper( char* lpBuffer )
		{
			// 5 is COMPUTER_NAME_FORMAT ComputerNamePhysicalDnsHostname.
			return SetComputerNameExW( 5, lpBuffer );
		}
	}
}
