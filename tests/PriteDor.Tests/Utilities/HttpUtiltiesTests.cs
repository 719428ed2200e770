/*
 * Checks that the static HttpUtilties.GetAsync still works after an HttpUtilties instance has been
 * created and disposed. It uses a loopback TCP server that answers a single request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PriteDor.Extension.Utilities;
using Xunit;

namespace PriteDor.Tests.Utilities
{
    public class HttpUtiltiesTests
    {
        [Fact]
        public async Task RequestsStillWorkAfterAnInstanceIsDisposed()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to
            // build the URL.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var serving = Task.Run(async () =>
            {
                using (var client = await server.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    await stream.ReadAsync(new byte[4096], 0, 4096);
                    // Connection: close and a Content-Length of 2 make ok the whole body.
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await stream.WriteAsync(reply, 0, reply.Length);
                }
            });

            using (new HttpUtilties())
            {
            }
            var body = await HttpUtilties.GetAsync($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/");

            await serving;
            server.Stop();
            Assert.Equal("ok", body);
        }
    }
}
