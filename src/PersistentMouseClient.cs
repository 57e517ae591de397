using PlatformAbstraction;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using static AppWindowManager;
using System.IO;
using TALRORO.Common.Util;
using System.Security.Cryptography;
using System.Net;
using BusinessLogic.Platform;

namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Sends each mouse event as one length-prefixed frame over the persistent connection.
    /// </summary>
    public class PersistentMouseClient : LoginwindowSocketClient
    {
        public async Task SendMouseEventAsync(int eventType, int x, int y, int mouseButton)
        {
            // 重连检查
            if (!IsConnected())
            {
                Console.WriteLine("Reconnecting...");
                await ReconnectAsync();
            }

                // 加密鼠标事件数据
                string stringToEncrypt = $"MOUSE,{eventType},{x},{y},{mouseButton}";

                // 生成随机密钥
                var key = GenerateRandomString(8);
                var encrypted = EncryptAES(stringToEncrypt, GetKey(key), GetIV(key));
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);

                // 合并key和encrypted
                byte[] combined = new byte[keyBytes.Length + encrypted.Length];
                Buffer.BlockCopy(keyBytes, 0, combined, 0, keyBytes.Length);
                Buffer.BlockCopy(encrypted, 0, combined, keyBytes.Length, encrypted.Length);

                // 发送数据长度（4字节）
                byte[] lengthPrefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(combined.Length));

                try
                {
                    await _stream.WriteAsync(lengthPrefix, 0, 4);
                    await _stream.WriteAsync(combined, 0, combined.Length);
                }
                catch (IOException)
                {
                    // The whole frame is resent on the new connection. A second failure propagates
                    // to the caller.
                    Console.WriteLine("Write failed, reconnecting...");
                    await ReconnectAsync();
                    await _stream.WriteAsync(lengthPrefix, 0, 4);
                    await _stream.WriteAsync(combined, 0, combined.Length);
                }
        }

        
    }
}
