/*
 * Tests whether an IPv4 address fits a network address bit pattern, either a single one or any in
 * a list of addresses or endpoints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace BrireTo.SDK.LorvaDex.Extension
{
  public static class CommunicationExtensions
  {
    public static bool IsInNetwork(this IPAddress entry, IPAddress network)
    {
      var isInRange = false;
      
      if (entry.AddressFamily == AddressFamily.InterNetwork && network.AddressFamily == AddressFamily.InterNetwork)
      {
        var networkBytes = network.GetAddressBytes();
        var entryBytes = entry.GetAddressBytes();
        isInRange = true;

        for (int i = 0; i < networkBytes.Length; i++)
        {
          var netBit = networkBytes[i];
          var entryBit = entryBytes[i];
          if ((netBit & entryBit) != entryBit)
          {
            isInRange = false;
            break;
          }
        }
      }

      return isInRange;
    }

    /// <summary>
    /// Returns false for an empty list.
    /// </summary>
    public static bool IsInNetworks(this IPAddress entry, IEnumerable<IPAddress> networks)
    {
      return networks.Any(n => entry.IsInNetwork(n));
    }

    /// <summary>
    /// Only the endpoint addresses are compared; ports are ignored.
    /// </summary>
    public static bool IsInNetworks(this IPAddress entry, IEnumerable<IPEndPoint> networks)
    {
      return entry.IsInNetworks(networks.Select(ep => ep.Address));
    }
  }
}
