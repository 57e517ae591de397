// Stand-in for the login-window agent, the app's program that runs at the macOS login window and
// posts the mouse events that PersistentMouseClient sends it. This one listens on 127.0.0.1 at the
// port given as its first argument and prints each event, decrypted with the library's key scheme.
// Each frame: a 4-byte big-endian length, then an 8-character key, then the AES-CBC ciphertext.
using BusinessLogic.Platform;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

const int KeyLength = 8;
const int MaxFrameLength = 64 * 1024;

int port = int.Parse(args[0]);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"agent listening on 127.0.0.1:{port}");

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    using NetworkStream stream = client.GetStream();
    try
    {
        byte[] length = new byte[4];
        while (stream.ReadAtLeast(length, 4, throwOnEndOfStream: false) == 4)
        {
            int frameLength = BinaryPrimitives.ReadInt32BigEndian(length);
            if (frameLength <= KeyLength || frameLength > MaxFrameLength)
                throw new InvalidDataException($"frame length {frameLength}");
            byte[] frame = new byte[frameLength];
            stream.ReadExactly(frame);

            string key = Encoding.UTF8.GetString(frame, 0, KeyLength);
            using Aes aes = Aes.Create();
            aes.Key = LoginwindowSocketClient.GetKey(key);
            byte[] text = aes.DecryptCbc(frame.AsSpan(KeyLength), LoginwindowSocketClient.GetIV(key), PaddingMode.PKCS7);
            Console.WriteLine(Encoding.UTF8.GetString(text));
        }
    }
    catch (Exception ex) when (ex is IOException or CryptographicException or InvalidDataException)
    {
        Console.WriteLine("agent: bad frame, connection dropped: " + ex.Message);
    }
}
