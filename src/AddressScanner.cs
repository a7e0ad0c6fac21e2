/*
 * Lazily yields every unicast address of local adapters that belong to connected networks, each
 * tagged with its network's category. The network list is queried for connected networks. Each
 * network's connections are walked, and each connection's instance id is matched to one adapter
 * from a single snapshot of all interfaces. Nothing runs until the sequence is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Drarerio.BBus.Core.Networking;

internal class AddressScanner
{
	public static IEnumerable<AddressEntry> GetLocalAddresses()
	{
		INetworkListQuery networkList = new NetworkListManager();
		NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
		foreach (INetworkInfo networkInfo in networkList.GetNetworksByConnectivity(NetworkConnectivityLevels.Connected))
		{
			NetworkCategory category = networkInfo.GetCategory();
			foreach (INetworkItem connection in networkInfo.GetNetworkConnections())
			{
				// The B format puts the id in the same text form as NetworkInterface.Id, so the
				// two can be compared case-insensitively.
				string interfaceId = string.Format("{0:B}", connection.GetNetworkInstanceId());
				Predicate<NetworkInterface> match = (NetworkInterface n) => string.Equals(n.Id, interfaceId, StringComparison.InvariantCultureIgnoreCase);
				NetworkInterface adapter = Array.Find<NetworkInterface>(networkInterfaces, match);
				// A connection with no adapter in the snapshot yields no addresses rather than
				// failing.
				if (adapter == null)
				{
					continue;
				}
				foreach (UnicastIPAddressInformation unicastAddress in adapter.GetIPProperties().UnicastAddresses)
				{
					yield return new AddressEntry(unicastAddress.Address, category);
				}
			}
		}
	}
}
