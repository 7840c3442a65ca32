/*
 * Runs ProxyConnector.Connect against a small proxy that a background task serves on a loopback
 * listener. The helper reads the CONNECT request, sends a scripted reply and holds the socket open
 * until the client closes. One test checks the request line and that a 200 reply leaves the next
 * byte for the caller, the other that a 403 reply raises IOException.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Embedded;
using Xunit;

public class ProxyConnectorTests
{
    // A proxy on loopback that reads the request up to its blank line, answers with the given
    // reply and returns the request line.
    private static Task<string> ServeProxy(TcpListener listener, string reply)
    {
        return Task.Run(() =>
        {
            using (TcpClient connection = listener.AcceptTcpClient())
            {
                NetworkStream stream = connection.GetStream();
                var request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    request.Append((char)stream.ReadByte());
                }
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
                stream.ReadByte(); // stays open until the client is done
                return request.ToString().Split('\r')[0];
            }
        });
    }

    [Fact]
    public async Task ReplyWith200LeavesTheStreamReady()
    {
        // Port 0 lets the system choose a free port, which the client reads back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The * after the blank line shows that Connect consumed the reply and nothing more.
        Task<string> proxy = ServeProxy(listener, "HTTP/1.0 200 Connection established\r\n\r\n*");
        using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            ProxyConnector.Connect(client, "chat.example", 2710);

            Assert.Equal('*', client.GetStream().ReadByte());
        }
        // Awaited only after the client is disposed, because the proxy's last ReadByte returns
        // only once the connection closes.
        Assert.Equal("CONNECT chat.example:2710 HTTP/1.0", await proxy);
        listener.Stop();
    }

    [Fact]
    public void ReplyWith403Throws()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The task is not awaited, since Connect throws on the 403 status line.
        ServeProxy(listener, "HTTP/1.0 403 Forbidden\r\n\r\n");
        using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            Assert.Throws<IOException>(() => ProxyConnector.Connect(client, "chat.example", 2710));
        }
        listener.Stop();
    }
}
