using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Embedded
{
	internal sealed partial class ProxyConnector
	{
		public ProxyConnector()
		{
		}

		/// <summary>
		/// Asks the proxy on the client's open connection for a tunnel to host:port; afterwards the
		/// same stream carries the chat connection.
		/// </summary>
		internal static void Connect(TcpClient client, string host, int port)
		{
			NetworkStream stream = client.GetStream();
			byte[] request = Encoding.ASCII.GetBytes("CONNECT " + host + ":" + port + " HTTP/1.0\r\n\r\n");
			stream.Write(request, 0, request.Length);
			// Byte by byte, so nothing past the reply's blank line is taken from the chat stream.
			StringBuilder reply = new StringBuilder();
			while (!reply.ToString().EndsWith("\r\n\r\n"))
			{
				int next = stream.ReadByte();
				if (next == -1)
				{
					throw new IOException("The proxy closed the connection.");
				}
				reply.Append((char)next);
			}
			string statusLine = reply.ToString().Split('\r')[0];
			string[] status = statusLine.Split(' ');
			if (status.Length < 2 || status[1] != "200")
			{
				throw new IOException("The proxy refused the connection: " + statusLine);
			}
		}
	}
}
