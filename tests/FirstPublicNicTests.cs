/*
 * Checks how the library picks the first public network adapter from the
 * Win32_NetworkAdapterConfiguration instances in ManagementObjectSearcher.Instances. That list is
 * static and outlives each test, so every test replaces it before calling. The cases cover passing
 * over private MACs from a list or a file, preferring an adapter with a real address, and
 * returning every instance that shares the chosen MAC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using RalraLor;
using Xunit;

namespace RalraLor.Tests
{
	public class FirstPublicNicTests
	{
		// An IP-enabled adapter as the WMI stand-in holds it; no addresses leave IPAddress null.
		internal static ManagementObject Adapter( string macAddress, params string[] ipAddresses )
		{
			return new ManagementObject( "Win32_NetworkAdapterConfiguration", new Dictionary<string, object>
			{
				{ "MacAddress", macAddress },
				{ "IPEnabled", true },
				{ "IPAddress", ( ipAddresses.Length == 0 ) ? null : ipAddresses }
			} );
		}

		[Fact]
		public void BuiltInPrivateAdaptersArePassedOver( )
		{
			// Only the third adapter is expected to count as public, and its MAC comes back
			// without colons: 02:11:22:33:44:55 gives 021122334455.
			ManagementObjectSearcher.Instances = new List<ManagementObject> { Adapter( "00:30:D3:04:0F:72", "192.0.2.1" ), Adapter( "00:01:83:AA:BB:CC", "192.0.2.2" ), Adapter( "02:11:22:33:44:55", "192.0.2.3" ) };

			Assert.Equal( "021122334455", ManagedNetworkUtility.GetMacAddressForFirstPublicNic( ) );
		}

		[Fact]
		public void PublicAdapterWithAnAddressWinsOverOnesWithout( )
		{
			ManagementObjectSearcher.Instances = new List<ManagementObject> { Adapter( "02:00:5E:00:00:0A" ), Adapter( "02:00:5E:00:00:0B", "0.0.0.0" ), Adapter( "02:00:5E:00:00:0C", "192.0.2.3" ) };

			Assert.Equal( "02005E00000C", ManagedNetworkUtility.GetMacAddressForFirstPublicNic( ) );
		}

		[Fact]
		public void PublicAdapterWithoutAnAddressIsChosenWhenNoneHasOne( )
		{
			// The addressed adapter is expected to be private, so the adapter with no address is
			// the fallback.
			ManagementObjectSearcher.Instances = new List<ManagementObject> { Adapter( "00:01:83:00:00:01", "192.0.2.1" ), Adapter( "02:00:5E:00:00:0A" ) };

			Assert.Equal( "02005E00000A", ManagedNetworkUtility.GetMacAddressForFirstPublicNic( ) );
		}

		[Fact]
		public void NoPublicAdapterGivesNone( )
		{
			ManagementObjectSearcher.Instances = new List<ManagementObject> { Adapter( "00:00:00:00:00:00", "192.0.2.1" ) };

			// With no public adapter the call gives an empty instance list and an empty string,
			// not null.
			Assert.Empty( ManagedNetworkUtility.GetManagementObjectsForFirstPublicNic( ) );
			Assert.Equal( "", ManagedNetworkUtility.GetMacAddressForFirstPublicNic( ) );
		}

		[Fact]
		public void EveryInstanceWithTheChosenMacComesBack( )
		{
			ManagementObject first = Adapter( "02:00:5E:00:00:0A", "192.0.2.1" ), second = Adapter( "02:00:5E:00:00:0A", "192.0.2.2" );
			ManagementObjectSearcher.Instances = new List<ManagementObject> { first, Adapter( "02:00:5E:00:00:0B", "192.0.2.3" ), second };

			// Both instances with the chosen MAC come back in list order, and the one with another
			// MAC between them is left out.
			Assert.Equal( new[] { first, second }, ManagedNetworkUtility.GetManagementObjectsForFirstPublicNic( ) );
		}

		[Fact]
		public void AdapterInTheDefaultPrivateMacFileIsPassedOver( )
		{
			// Where AddPrivateMacFromFile(list) looks, its backslashes read as folders (MONO_IOMAP=all).
			string folder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "Agilent" );
			string subFolder = Path.Combine( folder, "Application Services" ), file = Path.Combine( subFolder, "privateMAC.txt" );
			// Afterwards only folders this test created are deleted, so existing ones stay.
			bool folderExisted = Directory.Exists( folder ), subFolderExisted = Directory.Exists( subFolder );
			Directory.CreateDirectory( subFolder );
			// The MAC is written in lower case, yet it is expected to match the adapter's
			// upper-case MAC.
			File.WriteAllText( file, "02:00:5e:00:00:0a\n" );
			try
			{
				ManagementObjectSearcher.Instances = new List<ManagementObject> { Adapter( "02:00:5E:00:00:0A", "192.0.2.1" ), Adapter( "02:00:5E:00:00:0B", "192.0.2.2" ) };

				Assert.Equal( "02005E00000B", ManagedNetworkUtility.GetMacAddressForFirstPublicNic( ) );
			}
			finally
			{
				File.Delete( file );
				if ( !subFolderExisted ) Directory.Delete( subFolder );
				if ( !folderExisted ) Directory.Delete( folder );
			}
		}
	}
}
