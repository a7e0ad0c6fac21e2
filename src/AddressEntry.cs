/*
 * Pairs an IP address with the network category it was found on; both are fixed at construction
 * and read-only afterwards.
 */
using System.Net;
using Drarerio.BBus.Core.Networking;

internal class AddressEntry
{
	private readonly IPAddress _ip;

	private readonly NetworkCategory _category;

	public IPAddress Address => _ip;

	public NetworkCategory Category => _category;

	public AddressEntry(IPAddress ip, NetworkCategory category)
	{
		_ip = ip;
		_category = category;
	}
}
