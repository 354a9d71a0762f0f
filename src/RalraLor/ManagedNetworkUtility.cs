using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using System.IO;

using EventLogManaged;

namespace RalraLor
{
	public class ManagedNetworkUtility
	{
		/// <summary>
		/// Writes RegistrationEnabled under each IP-enabled adapter's Tcpip interface key, and
		/// stops at the first adapter whose SettingID is null. Only TargetInvocationException is
		/// turned into a false result; other exceptions reach the caller.
		/// </summary>
		public static bool ChangeDynamicDns( Int32 newValue )
		{
			Object oMoniker = null;
			Object nwAdapters = null;
			Object netCard = null;
			string settingID = null;
			String settingIDKey = null;
			Object[] oArgs = null;
			IEnumerator id = null;

			try
			{
				// Obtain the management object.
				oMoniker = Marshal.BindToMoniker( "winmgmts:{impersonationLevel=impersonate}!\\\\.\\root\\cimv2" );
				if ( null == oMoniker )
				{
					EventLogHelper.WriteEntry("Failed in EnableDynamicDns obtaining main management object", EventLogEntryType.Error, 1);
					return (false);
				}

				// Retrieve an IPEnabled NIC list
				oArgs = new Object[1];
				oArgs[0] = "Select * from Win32_NetworkAdapterConfiguration where IPEnabled=TRUE";
				nwAdapters = oMoniker.GetType().InvokeMember("ExecQuery", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, oMoniker, oArgs );
				if ( null == nwAdapters )
				{
					EventLogHelper.WriteEntry("Failed in EnableDynamicDns obtaining Enabled Network Adapters", EventLogEntryType.Error, 1);
					return (false);
				}

				// Iterate the NIC list
				id = (IEnumerator)nwAdapters.GetType().InvokeMember("_NewEnum", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, nwAdapters, null);
				if (id == null)
				{
					EventLogHelper.WriteEntry("Failed in EnableDynamicDns obtaining Enumerator", EventLogEntryType.Error, 1);
					return (false);
				}

				// Iterate thru IP Enabled NICs and turn on/off dynamic dns for each entry in the NIC list
				while (id.MoveNext())
				{
					netCard = id.Current;

					// Grab the SettingID for the registry path
					settingID = (string)netCard.GetType().InvokeMember("SettingID", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, netCard, null);
					if (null == settingID)
					{
						EventLogHelper.WriteEntry("Failed in EnableDynamicDns, grabbing the card SettingID", EventLogEntryType.Error, 1);
						return (false);
					}

					// Build the registry key path for this adapter
					settingIDKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + settingID;

					// Change the registry value RegistrationEnabled under the active NIC parameter set
					RegistryKey subKey = Registry.LocalMachine.OpenSubKey(settingIDKey, true);
					// newValue is stored as a DWORD because it is an Int32. Adapters already
					// handled keep the new value even if a later adapter fails.
					subKey.SetValue( "RegistrationEnabled", newValue );
					subKey.Close();
				}
			}
			catch ( TargetInvocationException e )
			{
				EventLogHelper.WriteEntry("Failed in EnableDynamicDns, TargetInvocation exception, " + e.ToString(), EventLogEntryType.Error, 1);
				return (false);
			}

			return (true);
		}

		/// <summary>
		/// macAddress must match PhysicalAddress.ToString() exactly: upper-case hex with no
		/// separators, as in "001122AABBCC". A matching NIC that lacks IPv4 support is passed over
		/// and the search goes on.
		/// </summary>
		public static bool GetAutoIpEnabled( String macAddress )
		{   // iterate through all network connections, return true if we find the connection
			// and if auto ip is enabled on it
			String error;
			NetworkInterface[] nics;
			string address;

			if (macAddress.Length == 0)
			{
				error = "Cannot find AutoIpEnabled when the MacAddress has zero length";
				EventLogHelper.WriteEntry(error, EventLogEntryType.Error, EventId.Unspecified);
				return false;
			}

			nics = NetworkInterface.GetAllNetworkInterfaces();

			if (nics == null || nics.Length < 1)
			{
				error = "Cannot find AutoIpEnabled when no NICs are found";
				EventLogHelper.WriteEntry(error, EventLogEntryType.Error, EventId.Unspecified);
				return false;
			}

			foreach (NetworkInterface curr in nics)
			{
				address = curr.GetPhysicalAddress().ToString();

				if (macAddress == address)
				{
					if (curr.Supports(NetworkInterfaceComponent.IPv4) == true)
					{
						IPInterfaceProperties ipInterfaceProps = curr.GetIPProperties();
						IPv4InterfaceProperties ipv4InterfaceProps = ipInterfaceProps.GetIPv4Properties();
						return ipv4InterfaceProps.IsAutomaticPrivateAddressingEnabled;
					}
				}
			}

			// if we cannot find the NIC, log and mark as true (would want this use automatic private addressing)
			EventLogHelper.WriteEntry( String.Format("Cannot find a NIC that has the mac address of {0}", macAddress) , EventLogEntryType.Error, EventId.Unspecified);
			// An unmatched address is logged but reported as enabled, so the caller falls back to
			// automatic private addressing.
			return true;
		}

		/// <summary>
		/// Lines are trimmed and upper-cased, and blank lines are skipped. Entries are appended, so
		/// duplicates stay in the list. Returns false only when the file is missing; read errors
		/// propagate to the caller.
		/// </summary>
		public static bool AddPrivateMacFromFile( List<string> privateMacAddresses, string fileName )
		{
			String macAddress;		// temporary hold value to determine what type of mac address we have

			if (File.Exists(fileName) == true)
			{   // If we can read the file, add the value and return true
				StreamReader file = new StreamReader(fileName);
				try
				{
					while (file.Peek() >= 0)
					{
						macAddress = file.ReadLine();
						macAddress = macAddress.Trim().ToUpper();
						if (string.IsNullOrEmpty(macAddress) == false )
						{
							privateMacAddresses.Add(macAddress);
						}
					}

					return true;
				}
				finally
				{
					// close file, regardless of error or not
					file.Dispose();
				}
			}
			else
			{   // if the file doesn't exist, nothing to do here, just return
				return false;
			}
		}

		public static bool AddPrivateMacFromFile(List<String> internalMacAddresses)
		{
			String fileName = null;
			fileName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Agilent\Application Services\privateMAC.txt");
			return AddPrivateMacFromFile(internalMacAddresses, fileName);
		}

		// Gets the mac address of the public nic.  Will return an empty string if is not found
		public static string GetMacAddressForFirstPublicNic()
		{
			string macAddress = null;

			// Get the NIC used to communicate with the Enterprise
			IList<ManagementObject> mgmtObjects = GetManagementObjectsForFirstPublicNic();

			macAddress = string.Empty;
			foreach( ManagementObject mgmtObj in mgmtObjects )
			{
				// The first adapter with a non-empty address wins. If there are no objects, the
				// result stays empty.
				macAddress = ((string)mgmtObj["MacAddress"]).ToUpper();
				if (macAddress.Length > 0)
				{
					break;
				}
			}

			StringBuilder sb = new StringBuilder();

			// Colons are removed, so "00:11:22:AA:BB:CC" becomes "001122AABBCC", the form
			// GetAutoIpEnabled compares against.
			for (int index = 0; index < macAddress.Length; index++)
			{
				if (macAddress[index] != ':') 
				{
					sb.Append(macAddress[index]);
				}
			}
			// Return mac-addr sans ':'
			return sb.ToString();
		}

		public static IList<ManagementObject> GetManagementObjectsForFirstPublicNic()
		{
			// Build the list of mac addresses that we want to ignore when an equipment
			// has more than 1 nic.
			List<string> privateMacAddresses = null;
			privateMacAddresses = new List<string>();

			privateMacAddresses.Add("00:30:D3:04:0F:72");
			privateMacAddresses.Add("00:00:00:00:00:00");
			privateMacAddresses.Add("00:00:00:00:00:01");
			privateMacAddresses.Add("00:00:00:00:00:02");
			privateMacAddresses.Add("00:10:18:00:00:00");
			privateMacAddresses.Add("00:04:43:4A:4E:4F");
			// Entries are prefixes matched with StartsWith, so this three-octet entry excludes
			// every address that begins with it.
			privateMacAddresses.Add("00:01:83");

			// Use the static file for optional configuration
			try
			{
				string message = null;
				if (AddPrivateMacFromFile( privateMacAddresses ))
				{
					message = "Private MAC address file found and read.";
					EventLogHelper.WriteEntry(message, EventLogEntryType.Information, 4);
				}
			}
			catch ( System.IO.IOException e )
			{
				EventLogHelper.WriteEntry("Private MAC address file exists but an exception occured during the read. " + e.ToString(),
					EventLogEntryType.Warning, 4);
			}

			// Build the management objects we will return to the caller.
			List<ManagementObject> mgmtObjects = new List<ManagementObject>();

			// Get a list of NICs with a valid Ip address that is not in our 'ignore' list
			// Obtain all config from the network adapter using the IPEnabled flag
			String mac1 = string.Empty;
			String mac2 = string.Empty;
			String ipAddress = string.Empty;
			String Query = "SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled='true'";

			// Process the query
			ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(Query);
			ManagementObjectCollection mgmtCollection1 = searcher1.Get();
			try
			{
				foreach (ManagementObject mgmtObj in mgmtCollection1)
				{
					// Fetch the mac address
					string macAddress = ((string)mgmtObj["MacAddress"]).ToUpper();

					// Make sure the mac address is not in our ignore list
					bool matched = false;
					foreach ( string privateMacAddress in privateMacAddresses )
					{
						if (macAddress.StartsWith( privateMacAddress, System.StringComparison.OrdinalIgnoreCase ))
						{
							matched = true;
							break;
						}
					}

					if (!matched)
					{
						// Save our mac
						mac2 = macAddress;

						// Is this a candidate, i.e. ideal
						String[] ipAddresses = (String[])mgmtObj["IPAddress"];
						if ((ipAddresses != null) && (ipAddresses.Length > 0) && (ipAddresses[0] != "0.0.0.0"))
						{
							mac1 = macAddress;
							ipAddress = ipAddresses[0];
							break;
						}
					}
				}
			}
			catch (ManagementException e)
			{
				String error = "Caught Management Exception in the first iteration:" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace ;
				EventLogHelper.WriteEntry(error, EventLogEntryType.Warning, 1);
			}
			mgmtCollection1.Dispose();
			searcher1.Dispose();

			if ((mac1.Length == 0) && (mac2.Length == 0))
			{
				EventLogHelper.WriteEntry("Did not find a public NIC of any sort", EventLogEntryType.Error, 1);
				return mgmtObjects;
			}
			else
			{
				string currentMac;
				if (mac1.Length > 0)
				{
					EventLogHelper.WriteEntry(String.Format("Found a public NIC {0} with IP Addresses {1}", mac1, ipAddress), EventLogEntryType.Information, 4);
					currentMac = mac1;
				}
				else
				{
					EventLogHelper.WriteEntry(String.Format("Found a public NIC {0} but it had no IP addressses assigned.", mac2), EventLogEntryType.Warning, 4);
					currentMac = mac2;
				}

				// Create a management object for the 'first public' NIC we detected
				// This is our 'assumption' for which nic to register with the Enterprise
				//
				// The current manegement object is the same as what we could have read from
				// the 'FirstPublicNicMacAddress' key but this way we also have a management
				// object to use to update the IP Address!!!

				// Build the query
				String Query2 = "SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled='true'" ;

				// Process the query
				ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(Query2);
				// The query is run a second time to get the live objects. Every adapter with that
				// MAC is added, so the list can hold more than one object.
				ManagementObjectCollection mgmtCollection2 = searcher2.Get();
				try
				{
					foreach (ManagementObject mgmtObj in mgmtCollection2)
					{
						string macAddress = ((string)mgmtObj["MacAddress"]).ToUpper();
						if (string.Compare(currentMac, macAddress, System.StringComparison.OrdinalIgnoreCase)==0)
						{   // found it, add it to the return value.
							mgmtObjects.Add( mgmtObj );
						}
					}
				}
				catch (ManagementException e)
				{
					String error = "Caught Management Exception in the second iteration:" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace;
					EventLogHelper.WriteEntry(error, EventLogEntryType.Warning, 1);
				}
				mgmtCollection2.Dispose();
				searcher2.Dispose();

				if (mgmtObjects.Count == 0)
				{
					EventLogHelper.WriteEntry("Did not find a public NIC.  Management object count is zero", EventLogEntryType.Error, 1);
				}
				return mgmtObjects;
			}
		}

		// WMI's adapter methods return 0, or 1 where a reboot is needed; any other value is an error.
		static void InvokeMethodChecked(ManagementObject netCard, String methodName, Object[] methodArgs)
		{
			UInt32 returnValue = Convert.ToUInt32(netCard.InvokeMethod(methodName, methodArgs));
			if (returnValue > 1)
			{
				throw new System.InvalidOperationException(String.Format("{0} failed with WMI return value {1}", methodName, returnValue));
			}
		}

		// Note: For a 'real' network config change, this function will not return until
		// the windows nework setup has completed.
		//
		// The difference between the 'real', i.e. slow, change and the default
		// behavior is that the ip address is changed last.  Without updating the ip address
		// first it cannot be guaranteeed that the windows enterprise dns server will return
		// the correct ip address to clients who access the Equipment by Equipment name.
		public static unsafe void Update_Real(Boolean dhcp,
							  String ipAddress,
							  String subnet,
							  String gateway,
							  String dnsServer1,
							  String dnsServer2,
							  String winsServer1,
							  String winsServer2,
							  String hostName)
		{
			String[] ipAddresses = null;
			String[] subnets     = null;
			String[] gateways    = null;
			ushort[]  metric      = null;
			String[] dnsServers  = null;
			Object[] methodArgs  = null;

			// Get the management object for the 'first public' NIC from our detection
			// algorithm.
			IList<ManagementObject> mgmtObjects = GetManagementObjectsForFirstPublicNic();

			// Iterate thru and turn on/off each entry in the NIC list
			foreach ( ManagementObject netCard in mgmtObjects )
			{
				if (dhcp == false)
				{
					// Make sure an ipaddress, subnet, and gateway have been confirmed before changing
					if (subnet == null || gateway == null || ipAddress == null)
					{
						// Validation happens per adapter, so nothing is changed when no adapter
						// was found.
						throw new System.InvalidOperationException("The ip address, Subnet, and Gateway must be specified for static ip addresses");
					}
					else
					{
						ipAddresses = new string[1];
						subnets     = new string[1];
						ipAddresses[0] = ipAddress;
						subnets[0] = subnet;
						methodArgs = new Object[2];
						methodArgs[0] = ipAddresses;
						methodArgs[1] = subnets;
						InvokeMethodChecked(netCard, "EnableStatic", methodArgs);

						// Gateway assignment
						gateways  = new string[1];
						metric    = new ushort[1];
						gateways[0] = gateway;
						// Gateway metric is fixed at 1.
						metric[0]   = 1;
						methodArgs[0] = gateways;
						methodArgs[1] = metric;
						InvokeMethodChecked(netCard, "SetGateways", methodArgs);
					}
				}
				else
				{
					InvokeMethodChecked(netCard, "EnableDHCP", null);
				}

				// Configure DNS
				if (null != dnsServer1)
				{
					if ( dnsServer1.Length == 0)
					{
						InvokeMethodChecked(netCard, "SetDNSServerSearchOrder", null);
					}
					else
					{
						dnsServers = new string[2];
						dnsServers[0] = dnsServer1;
						// A null second server is sent as an empty string so the array always has
						// two entries.
						dnsServers[1] = (dnsServer2 == null) ? "" : dnsServer2;
						methodArgs = new Object[1];
						methodArgs[0] = dnsServers;
						InvokeMethodChecked(netCard, "SetDNSServerSearchOrder", methodArgs);
					}
				}

				// Configure WINS
				if (null != winsServer1)
				{
					methodArgs = new Object[2];
					methodArgs[0] = winsServer1;
					methodArgs[1] = (winsServer2 == null) ? "" : winsServer2;
					InvokeMethodChecked(netCard, "SetWINSServer", methodArgs);
				}
			}

			// Hostname
			if (null != hostName)
			{
				IntPtr strPtr = Marshal.StringToHGlobalUni(hostName);
				var result = NativeMethods.SetComputerNameExHelper((char*)strPtr.ToPointer());
				// The buffer is freed before the result is checked, so a failure does not leak it.
				Marshal.FreeHGlobal(strPtr);

				if (false == Convert.ToBoolean(result)) 
				{
					throw new System.ComponentModel.Win32Exception("SetComputerNameEx Failed to set hostname.");
				}
			}
		}

		/// <summary>
		/// Wraps Update_Real and turns any exception into false. Changes already applied before the
		/// failure are not rolled back.
		/// </summary>
		public static bool Update(Boolean dhcp,
					  String ipAddress,
					  String subnet,
					  String gateway,
					  String dnsServer1,
					  String dnsServer2,
					  String winsServer1,
					  String winsServer2,
					  String hostName)
		{
			try
			{
				Update_Real( dhcp, ipAddress, subnet, gateway, dnsServer1, dnsServer2, winsServer1, winsServer2, hostName );
				return true;
			}
			catch( System.Exception )
			{
				return false;
			}
		}
	}
}
