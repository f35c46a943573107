/*
 * Runs the example host in the background on a free loopback port and waits until its metadata
 * endpoint answers. It then sends two raw requests whose clients reset the connection
 * mid-exchange, and checks that the host still serves metadata and has not returned from Main.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BackEnd.Tests.Inps;
using Xunit;

namespace BackEnd.Tests.Example
{
    public class ExampleHostTests : IClassFixture<GatewayFixture>
    {
        private static void SendAndGoAway(int port, string request, int waitMilliseconds)
        {
            // A zero-second linger makes disposing the socket send a reset instead of a graceful
            // close, so the host sees its client vanish.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { LingerState = new LingerOption(true, 0) };
            socket.Connect(IPAddress.Loopback, port);
            socket.Send(Encoding.ASCII.GetBytes(request));
            Thread.Sleep(waitMilliseconds);
        }

        [Fact]
        public void HostKeepsServingAfterAClientGoesAway()
        {
            // Port zero lets the OS choose a free port; the listener is stopped again so the host
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var data = Path.Combine(AppContext.BaseDirectory, "gateway-data.json");
            var host = Task.Run(() => global::Example.Program.Main(new[] { port.ToString(), "Inps", $"Name=MIG;Address={data};User=dr.brown;Password=brown-pass;ServiceContextId=A12345_1" }));
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string Metadata() => client.GetStringAsync($"http://127.0.0.1:{port}/Metadata").Result;
            // Main starts on another task, so metadata is polled every 100 ms. A failed request
            // surfaces from .Result as AggregateException, and the 101st failure escapes the
            // filter and fails the test.
            for (var tries = 0; ; tries++)
            {
                try { Metadata(); break; }
                catch (AggregateException) when (tries < 100) { Thread.Sleep(100); }
            }

            // Content-Length promises 1000 bytes but only one arrives, leaving the host waiting on
            // a body when the reset comes.
            SendAndGoAway(port, "POST /Patient/9434765870 HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 1000\r\n\r\n{", 300);
            SendAndGoAway(port, "GET /Patient/9434765919?_include=* HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n", 1);

            Assert.Contains("InPS Vision Gateway", Metadata());
            Assert.False(host.IsCompleted);
        }
    }
}
