/*
 * Drives ManagedNetworkUtility.Update against one in-memory adapter and checks which WMI
 * properties it changed. xUnit builds a new instance for each test, so the constructor gives every
 * test a fresh adapter as the only instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using RalraLor;
using Xunit;

namespace RalraLor.Tests
{
	public class UpdateTests
	{
		readonly ManagementObject adapter = FirstPublicNicTests.Adapter( "02:00:5E:00:00:0A", "192.0.2.1" );

		public UpdateTests( )
		{
			ManagementObjectSearcher.Instances = new List<ManagementObject> { adapter };
		}

		[Fact]
		public void StaticAddressGatewayDnsAndWinsAreSet( )
		{
			// The null second DNS and WINS servers are expected to be stored as empty strings, and
			// the gateway gets cost metric 1.
			Assert.True( ManagedNetworkUtility.Update( false, "192.0.2.7", "255.255.255.0", "192.0.2.254", "192.0.2.53", null, "192.0.2.44", null, null ) );

			Assert.Equal( new[] { "192.0.2.7" }, adapter["IPAddress"] );
			Assert.Equal( new[] { "255.255.255.0" }, adapter["IPSubnet"] );
			Assert.Equal( false, adapter["DHCPEnabled"] );
			Assert.Equal( new[] { "192.0.2.254" }, adapter["DefaultIPGateway"] );
			Assert.Equal( new ushort[] { 1 }, adapter["GatewayCostMetric"] );
			Assert.Equal( new[] { "192.0.2.53", "" }, adapter["DNSServerSearchOrder"] );
			Assert.Equal( "192.0.2.44", adapter["WINSPrimaryServer"] );
			Assert.Equal( "", adapter["WINSSecondaryServer"] );
		}

		[Fact]
		public void StaticWithoutGatewayFailsAndChangesNothing( )
		{
			// A static address without a gateway is refused before any method runs, so the address
			// stays as built and DHCPEnabled stays absent.
			Assert.False( ManagedNetworkUtility.Update( false, "192.0.2.7", "255.255.255.0", null, "192.0.2.53", null, null, null, null ) );

			Assert.Equal( new[] { "192.0.2.1" }, adapter["IPAddress"] );
			Assert.Null( adapter["DHCPEnabled"] );
			Assert.Null( adapter["DNSServerSearchOrder"] );
		}

		[Fact]
		public void StaticAddressWmiRefusesFails( )
		{
			// An octet of 300 fails IPAddress.TryParse, so EnableStatic returns 70. Update is
			// expected to stop there, without setting the gateway or DNS.
			Assert.False( ManagedNetworkUtility.Update( false, "192.0.2.300", "255.255.255.0", "192.0.2.254", "192.0.2.53", null, null, null, null ) );

			Assert.Null( adapter["DefaultIPGateway"] );
			Assert.Null( adapter["DNSServerSearchOrder"] );
		}

		[Fact]
		public void DhcpWithNoDnsServerClearsTheSearchOrder( )
		{
			Assert.True( ManagedNetworkUtility.Update( false, "192.0.2.7", "255.255.255.0", "192.0.2.254", "192.0.2.53", null, null, null, null ) );
			// Switching to DHCP with an empty DNS server is expected to clear the search order
			// that the static call set.
			Assert.True( ManagedNetworkUtility.Update( true, null, null, null, "", null, null, null, null ) );

			Assert.Equal( true, adapter["DHCPEnabled"] );
			Assert.Null( adapter["DNSServerSearchOrder"] );
		}

		[Fact]
		public void HostNameBecomesThePendingName( )
		{
			string pendingFile = Environment.GetEnvironmentVariable( "PENDING_HOSTNAME_FILE" );
			Directory.CreateDirectory( Path.GetDirectoryName( pendingFile ) );
			// The file named by PENDING_HOSTNAME_FILE is removed first, so the read below sees
			// only this call's write.
			File.Delete( pendingFile );

			Assert.True( ManagedNetworkUtility.Update( true, null, null, null, null, null, null, null, "lab-07" ) );
			Assert.Equal( "lab-07", File.ReadAllText( pendingFile ) );
		}

		[Fact]
		public void InvalidHostNameFails( )
		{
			// A name with a space and an exclamation mark is expected to be refused.
			Assert.False( ManagedNetworkUtility.Update( true, null, null, null, null, null, null, null, "lab 07!" ) );
		}
	}
}
