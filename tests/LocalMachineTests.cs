/*
 * Runs the library against this machine's real adapters, files and Application event log rather
 * than in-memory instances. The assembly attribute below turns off parallel runs, so the logging
 * test's newest entry is its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using RalraLor;
using Xunit;

// The tests share the WMI stand-in's instances, the event log and the environment.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace RalraLor.Tests
{
	public class LocalMachineTests
	{
		[Fact]
		public void PrivateMacFileLinesAreTrimmedUpperCasedAndAppended( )
		{
			string file = Path.GetTempFileName( );
			// The lines are padded lower case, then blank, then a repeat. The test expects two
			// equal upper-case entries after the existing one, so blank lines are skipped and
			// duplicates kept.
			File.WriteAllText( file, " 02:00:5e:00:00:0a \n\n02:00:5E:00:00:0A\n" );
			List<string> macAddresses = new List<string> { "00:01:83" };

			Assert.True( ManagedNetworkUtility.AddPrivateMacFromFile( macAddresses, file ) );
			File.Delete( file );
			Assert.Equal( new[] { "00:01:83", "02:00:5E:00:00:0A", "02:00:5E:00:00:0A" }, macAddresses );
		}

		[Fact]
		public void MissingPrivateMacFileLeavesTheListAsItWas( )
		{
			List<string> macAddresses = new List<string> { "00:01:83" };

			// A fresh GUID names a file that does not exist, so the call returns false and adds
			// nothing.
			Assert.False( ManagedNetworkUtility.AddPrivateMacFromFile( macAddresses, Path.Combine( Path.GetTempPath( ), Guid.NewGuid( ).ToString( ) ) ) );
			Assert.Equal( new[] { "00:01:83" }, macAddresses );
		}

		[Fact]
		public void AutoIpOfAnAdapterIsItsOwnSetting( )
		{
			// First throws if no IPv4 adapter has a MAC. PhysicalAddress.ToString gives hex digits
			// without separators, which is the form passed below.
			NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces( )
				.First( n => n.Supports( NetworkInterfaceComponent.IPv4 ) && n.GetPhysicalAddress( ).ToString( ).Length > 0 );

			Assert.Equal( nic.GetIPProperties( ).GetIPv4Properties( ).IsAutomaticPrivateAddressingEnabled,
				ManagedNetworkUtility.GetAutoIpEnabled( nic.GetPhysicalAddress( ).ToString( ) ) );
		}

		[Fact]
		public void AutoIpIsFalseForNoMacAndTrueForAnUnknownOne( )
		{
			Assert.False( ManagedNetworkUtility.GetAutoIpEnabled( "" ) );
			// An unknown MAC is expected to give true, while an empty one gives false.
			Assert.True( ManagedNetworkUtility.GetAutoIpEnabled( "FEFFFFFFFFFF" ) );
		}

		[Fact]
		public void LoggedEntryHasTheProgramAsSourceAndTimeAndVersionBeforeTheMessage( )
		{
			ManagedNetworkUtility.GetAutoIpEnabled( "" );

			EventLogEntryCollection entries = new EventLog( "Application" ).Entries;
			// The newest entry is taken to be the one the empty-MAC call just logged.
			EventLogEntry entry = entries[entries.Count - 1];
			string suffix = " (version = " + typeof( ManagedNetworkUtility ).Assembly.GetName( ).Version + ")"
				+ Environment.NewLine + Environment.NewLine + "Cannot find AutoIpEnabled when the MacAddress has zero length";
			Assert.Equal( "testhost.net48", entry.Source );
			Assert.Equal( EventLogEntryType.Error, entry.EntryType );
			Assert.EndsWith( suffix, entry.Message );
			// The text before the version suffix must parse as a time within the last minute.
			DateTime logged = DateTime.Parse( entry.Message.Substring( 0, entry.Message.Length - suffix.Length ) );
			Assert.InRange( logged, DateTime.Now.AddMinutes( -1 ), DateTime.Now );
		}
	}
}
