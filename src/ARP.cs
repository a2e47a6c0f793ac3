/*
 * Resolves an IPv4 address to its six-byte hardware address by calling the Windows SendARP
 * function on a thread-pool task; a nonzero status yields null.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IPHornV2Updater
{
	internal class ARP
	{
		[DllImport("iphlpapi.dll", ExactSpelling = true)]
		private static extern int SendARP(int DestIP, int SrcIp, byte[] pMacAddr, ref int PhyAddrLen);

		public static async Task<byte[]> SendArpAsync(string targetIP)
		{
			return await Task.Run<byte[]>(delegate()
			{
				// GetAddressBytes gives network byte order, and BitConverter keeps those bytes in
				// memory order, which is the form SendARP expects.
				int destinationIP = BitConverter.ToInt32(IPAddress.Parse(targetIP).GetAddressBytes(), 0);
				byte[] macAddress = new byte[6];
				int macAddressLength = macAddress.Length;
				if (ARP.SendARP(destinationIP, 0, macAddress, ref macAddressLength) == 0)
				{
					return macAddress;
				}
				return null;
			});
		}
	}
}
