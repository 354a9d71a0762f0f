using System;
using RalraLor;

namespace Example
{
	// Prints the first public adapter's MAC and whether automatic private addressing is on for it.
	class Program
	{
		static void Main( )
		{
			string macAddress = ManagedNetworkUtility.GetMacAddressForFirstPublicNic( );
			Console.WriteLine( "First public adapter: {0}", macAddress );
			Console.WriteLine( "Automatic private addressing enabled: {0}", ManagedNetworkUtility.GetAutoIpEnabled( macAddress ) );
		}
	}
}
