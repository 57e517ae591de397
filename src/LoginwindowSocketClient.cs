using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BusinessLogic.Platform
{
    /// <summary>
    /// The connection to the login-window agent on this machine. Each message is encrypted with
    /// AES-CBC and PKCS7 under a key and IV derived from a random string sent with it.
    /// </summary>
    public class LoginwindowSocketClient
    {
        private const string RandomChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        private TcpClient _client;
        protected Stream _stream;

        /// <summary>
        /// The agent's port on 127.0.0.1.
        /// </summary>
        public int Port { get; set; } = 9528;

        /// <summary>
        /// Open, and not closed by the agent.
        /// </summary>
        public bool IsConnected()
        {
            if (_client == null || !_client.Connected)
                return false;
            // A socket that reads as ready with nothing to read has been closed by the other end.
            Socket socket = _client.Client;
            return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        }

        /// <summary>
        /// Drops any old connection and connects anew.
        /// </summary>
        public async Task ReconnectAsync()
        {
            _stream?.Dispose();
            _client?.Dispose();
            _stream = null;
            _client = new TcpClient();
            await _client.ConnectAsync(IPAddress.Loopback, Port);
            _stream = _client.GetStream();
        }

        protected static string GenerateRandomString(int length)
        {
            return RandomNumberGenerator.GetString(RandomChars, length);
        }

        public static byte[] GetKey(string key)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        public static byte[] GetIV(string key)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(key));
        }

        protected static byte[] EncryptAES(string text, byte[] key, byte[] iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);
        }
    }
}
