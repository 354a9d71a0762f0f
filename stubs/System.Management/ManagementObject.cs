// Stand-in for the framework's System.Management (WMI), which Mono can't serve: only the members
// the library calls. Its instances are this machine's network adapters as
// Win32_NetworkAdapterConfiguration, read through System.Net.NetworkInformation, or those a test
// puts in their place; InvokeMethod changes the instance alone, never this machine's network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException( string message ) : base( message )
		{
		}
	}

	public class ManagementObject
	{
		readonly string className;
		readonly IDictionary<string, object> properties;

		public ManagementObject( string className, IDictionary<string, object> properties )
		{
			this.className = className;
			this.properties = properties;
		}

		internal string ClassName
		{
			get { return className; }
		}

		// null where the instance has no such property
		public object this[ string propertyName ]
		{
			get
			{
				object value;
				properties.TryGetValue( propertyName, out value );
				return value;
			}
		}

		// Does the method's work on this instance and returns 0, WMI's success value, or WMI's
		// 70 for an invalid IP address, changing nothing.
		public object InvokeMethod( string methodName, object[] args )
		{
			switch ( methodName )
			{
				case "EnableStatic":
					if ( !( (string[])args[0] ).All( a => IPAddress.TryParse( a, out _ ) ) )
					{
						return 70u;
					}
					properties["IPAddress"] = args[0];
					properties["IPSubnet"] = args[1];
					properties["DHCPEnabled"] = false;
					break;
				case "SetGateways":
					properties["DefaultIPGateway"] = args[0];
					properties["GatewayCostMetric"] = args[1];
					break;
				case "EnableDHCP":
					properties["DHCPEnabled"] = true;
					break;
				case "SetDNSServerSearchOrder":
					// called with no arguments, it clears the list
					properties["DNSServerSearchOrder"] = ( args == null ) ? null : args[0];
					break;
				case "SetWINSServer":
					properties["WINSPrimaryServer"] = args[0];
					properties["WINSSecondaryServer"] = args[1];
					break;
				default:
					throw new ManagementException( "Method not found: " + methodName );
			}
			return 0u;
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> objects;

		internal ManagementObjectCollection( List<ManagementObject> objects )
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator( )
		{
			return objects.GetEnumerator( );
		}

		// Nothing to release here, unlike WMI's.
		public void Dispose( )
		{
		}
	}

	public class ManagementObjectSearcher
	{
		// SELECT * FROM class, with at most one WHERE property = value (quoted or not)
		static readonly Regex s_queryPattern = new Regex( @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?(\w+)'?)?\s*$", RegexOptions.IgnoreCase );
		static IList<ManagementObject> s_instances;
		readonly string query;

		public ManagementObjectSearcher( string query )
		{
			this.query = query;
		}

		// Read once and kept, so what InvokeMethod changed shows in later queries, as in WMI. A
		// test may put its own instances in their place.
		public static IList<ManagementObject> Instances
		{
			get { return s_instances ?? ( s_instances = ReadAdapters( ) ); }
			set { s_instances = value; }
		}

		public ManagementObjectCollection Get( )
		{
			Match match = s_queryPattern.Match( query );
			if ( !match.Success )
			{
				throw new ManagementException( "Invalid query: " + query );
			}

			List<ManagementObject> found = new List<ManagementObject>( );
			foreach ( ManagementObject instance in Instances )
			{
				if ( string.Equals( instance.ClassName, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase )
					&& ( !match.Groups[2].Success || string.Equals( Convert.ToString( instance[match.Groups[2].Value] ), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase ) ) )
				{
					found.Add( instance );
				}
			}
			return new ManagementObjectCollection( found );
		}

		// Nothing to release here, unlike WMI's.
		public void Dispose( )
		{
		}

		// One Win32_NetworkAdapterConfiguration for each of this machine's adapters but loopback,
		// which WMI leaves out.
		static IList<ManagementObject> ReadAdapters( )
		{
			List<ManagementObject> adapters = new List<ManagementObject>( );
			foreach ( NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces( ) )
			{
				if ( nic.NetworkInterfaceType == NetworkInterfaceType.Loopback )
				{
					continue;
				}

				Dictionary<string, object> properties = new Dictionary<string, object>( );
				// WMI's form: upper-case octets joined by colons
				properties["MacAddress"] = string.Join( ":", nic.GetPhysicalAddress( ).GetAddressBytes( ).Select( b => b.ToString( "X2" ) ) );
				properties["IPEnabled"] = nic.Supports( NetworkInterfaceComponent.IPv4 );
				properties["IPAddress"] = nic.GetIPProperties( ).UnicastAddresses
					.OrderBy( a => a.Address.AddressFamily != AddressFamily.InterNetwork )
					.Select( a => a.Address.ToString( ) ).ToArray( );
				adapters.Add( new ManagementObject( "Win32_NetworkAdapterConfiguration", properties ) );
			}
			return adapters;
		}
	}
}
