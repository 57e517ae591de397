using BusinessLogic.Platform;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class MouseEventTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and the client then reads it from LocalEndpoint.
        /// </summary>
        private readonly TcpListener agent = new TcpListener(IPAddress.Loopback, 0);
        private readonly PersistentMouseClient client;

        public MouseEventTests()
        {
            agent.Start();
            client = new PersistentMouseClient { Port = ((IPEndPoint)agent.LocalEndpoint).Port };
        }

        public void Dispose()
        {
            agent.Stop();
        }

        [Fact]
        public async Task SendMouseEventAsync_ConnectsAndSendsEachEventEncryptedInOrder()
        {
            // Sent before the accept: the connect completes from the listener's backlog, so the
            // frames wait in the socket buffer.
            await client.SendMouseEventAsync(1, 100, 200, 0);
            await client.SendMouseEventAsync(2, 101, 202, 1);

            using TcpClient connection = await AcceptAsync();
            Assert.Equal("MOUSE,1,100,200,0", await ReadEventAsync(connection.GetStream()));
            Assert.Equal("MOUSE,2,101,202,1", await ReadEventAsync(connection.GetStream()));
        }

        [Fact]
        public async Task SendMouseEventAsync_AfterTheAgentDroppedTheConnection_Reconnects()
        {
            await client.SendMouseEventAsync(1, 10, 20, 0);
            // Disposing this connection is how the agent drops it.
            using (TcpClient first = await AcceptAsync())
            {
                Assert.Equal("MOUSE,1,10,20,0", await ReadEventAsync(first.GetStream()));
            }
            // Give the agent's close time to reach the client, as when the agent restarted a while ago.
            for (int i = 0; i < 100 && client.IsConnected(); i++)
                await Task.Delay(20);

            // The loop above waits at most 100 x 20 ms = 2 s for the client to see the close.
            await client.SendMouseEventAsync(2, 30, 40, 0);

            using TcpClient second = await AcceptAsync();
            Assert.Equal("MOUSE,2,30,40,0", await ReadEventAsync(second.GetStream()));
        }

        private async Task<TcpClient> AcceptAsync()
        {
            // Fails the test after 5 s instead of hanging when no connection arrives.
            return await agent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Reads one frame: a big-endian length, an 8-character key, and the AES-CBC ciphertext.
        /// </summary>
        private static async Task<string> ReadEventAsync(Stream stream)
        {
            // One 5 s budget covers both reads of the frame.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            byte[] length = new byte[4];
            await stream.ReadExactlyAsync(length, timeout.Token);
            // The length counts the key and the ciphertext, not its own 4 bytes.
            byte[] frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            await stream.ReadExactlyAsync(frame, timeout.Token);

            // The first 8 bytes are the key. GetKey and GetIV of it rebuild the key and IV the
            // client used.
            string key = Encoding.UTF8.GetString(frame, 0, 8);
            using Aes aes = Aes.Create();
            aes.Key = LoginwindowSocketClient.GetKey(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(frame.AsSpan(8), LoginwindowSocketClient.GetIV(key), PaddingMode.PKCS7));
        }
    }
}
