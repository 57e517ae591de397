// Stand-in for the native WebRTC engine bridge (capture devices, thumbnails, audio devices), which
// exists only in the app's native build. The device tables are filled by the caller.
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Collections.Generic;

namespace NativeRTCBridge
{
    public enum PermDeviceType
    {
        PDT_Camera,
        PDT_Microphone,
        PDT_Screen
    }

    public class ManagedConductor
    {
        public const int ThumbnailWidth = 320;
        public const int ThumbnailHeight = 180;

        /// <summary>
        /// The capture and audio devices this machine would report, keyed by id.
        /// </summary>
        public static Dictionary<int, string> Screens { get; } = new Dictionary<int, string>();
        public static Dictionary<int, string> Applications { get; } = new Dictionary<int, string>();
        public static Dictionary<int, string> Microphones { get; } = new Dictionary<int, string>();
        public static Dictionary<int, string> Speakers { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Each thumbnail asked for, as (id, type), and each device type whose permission was asked for.
        /// </summary>
        public static List<(int Id, int Type)> ThumbnailRequests { get; } = new List<(int Id, int Type)>();
        public static List<PermDeviceType> PermissionRequests { get; } = new List<PermDeviceType>();

        public ManagedConductor() : this(0, 0, 0, 0) { }

        public ManagedConductor(int value1, int value2, int value3, int value4)
        {
            Values = new[] { value1, value2, value3, value4 };
        }

        /// <summary>
        /// The four values the conductor was made with.
        /// </summary>
        public int[] Values { get; }

        /// <summary>
        /// Type 0 lists screens and type 1 applications; null when there are none.
        /// </summary>
        public Dictionary<int, string> GetVideoSourceDevices(int type)
        {
            var devices = type == 0 ? Screens : Applications;
            return devices.Count == 0 ? null : devices;
        }

        /// <summary>
        /// A blank placeholder of the thumbnail size.
        /// </summary>
        public Bitmap GetVideoThumbnailBitmap(int id, int type, ref int width, ref int height, ref int maxWidth)
        {
            ThumbnailRequests.Add((id, type));
            width = ThumbnailWidth;
            height = ThumbnailHeight;
            maxWidth = ThumbnailWidth;
            return new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }

        public Dictionary<int, string> GetAudioMicrophoneDevices()
        {
            return Microphones;
        }

        public Dictionary<int, string> GetAudioSpeakerDevices()
        {
            return Speakers;
        }

        public static void RequestPermission(PermDeviceType type)
        {
            PermissionRequests.Add(type);
        }
    }
}
