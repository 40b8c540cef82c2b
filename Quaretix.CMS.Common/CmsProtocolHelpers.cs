/*
 * Static helpers that map protocol enums to default ports and split a socket protocol into its
 * base protocol plus an SSL flag. They also turn protocol, address family and endpoint values into
 * short display strings.
 */
using System;

namespace Quaretix.CMS.Common
{
	public static class CmsProtocolHelpers
	{
		/// <summary>
		/// Cmsp uses 6434, or 6435 with SSL; Cmsp2 uses 6534, or 6535 with SSL; any other protocol
		/// yields 0.
		/// </summary>
		public static int GetDefaultPort(CmsProtocol proto, bool use_ssl)
		{
		    switch(proto) {
				case CmsProtocol.Cmsp:
					return use_ssl ? 6435 : 6434;
				case CmsProtocol.Cmsp2:
					return use_ssl ? 6535 : 6534;
				default:
					return 0;
			}
		}
		
		public static int GetDefaultPort(CmsSocketProtocol sproto)
		{
			bool ssl;
			CmsProtocol proto = GetCmsProtocol(sproto, out ssl);
			return GetDefaultPort(proto, ssl);
		}
		
				
		/// <summary>
		/// Splits a socket protocol into base protocol and SSL flag; an unlisted enum value throws
		/// instead of returning a default.
		/// </summary>
		public static CmsProtocol GetCmsProtocol(CmsSocketProtocol sproto, out bool ssl)
		{
			switch(sproto) {
				case CmsSocketProtocol.OpenCmsp:
					ssl = false;
					return CmsProtocol.Cmsp;
				case CmsSocketProtocol.OpenCmsp2:
					ssl = false;
					return CmsProtocol.Cmsp2;
				case CmsSocketProtocol.SslCmsp:
					ssl = true;
					return CmsProtocol.Cmsp;
				case CmsSocketProtocol.SslCmsp2:
					ssl = true;
					return CmsProtocol.Cmsp2;
			}
			
			throw new Exception("Internal error: unhandled CmsSocketProtocol value");
		}
		
		
		public static string ToString(CmsSocketProtocol sproto)
		{
			switch(sproto) {
				case CmsSocketProtocol.OpenCmsp:
					return "open-cmsp";
				case CmsSocketProtocol.OpenCmsp2:
					return "open-cmsp2";
				case CmsSocketProtocol.SslCmsp:
					return "ssl-cmsp";
				case CmsSocketProtocol.SslCmsp2:
					return "ssl-cmsp2";
			}
			
			throw new Exception("Internal error: unhandled CmsSocketProtocol value");
		}
		
		public static string ToString(System.Net.Sockets.AddressFamily addrfam)
		{
			switch(addrfam) {
				case System.Net.Sockets.AddressFamily.InterNetwork:
					return "IPv4";
				case System.Net.Sockets.AddressFamily.InterNetworkV6:
					return "IPv6";
				default:
					// Other families fall back to the enum's own name; Replace only changes the
					// text when it contains that prefix.
					return addrfam.ToString().Replace("AddressFamily.", "");
			}
		}

		/// <summary>
		/// For IP endpoints returns the address without the port; any other endpoint type uses its
		/// own ToString, and a null endpoint throws there.
		/// </summary>
		public static string EndPointIPToString(System.Net.EndPoint endpoint)
		{
			System.Net.IPEndPoint ip_endpoint = endpoint as System.Net.IPEndPoint;
			if(ip_endpoint != null) {
				return ip_endpoint.Address.ToString();
			}
			return endpoint.ToString();
		}
				
	}
}
