// Stand-in for the Unity engine: what the host machine and player set up (platform, paths, screen,
// device, gyro, webcams), the log, UnityEvent and the AOT callback attribute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxEditor,
        WindowsEditor,
        OSXEditor,
        IPhonePlayer,
        Android,
        WSAPlayerX86,
        WSAPlayerX64,
        WSAPlayerARM
    }

    public enum ScreenOrientation
    {
        Portrait,
        PortraitUpsideDown,
        LandscapeLeft,
        LandscapeRight
    }

    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform { get; internal set; }
        public static string identifier { get; set; }
        public static string dataPath { get; set; }
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        /// <summary>
        /// This is the machine's temporary folder shared by all programs, while Unity gives a cache
        /// folder of the application's own.
        /// </summary>
        public static string temporaryCachePath => Path.GetTempPath();
        public static bool runInBackground { get; set; }

        public static bool isEditor => platform == RuntimePlatform.LinuxEditor || platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor;

        static Application()
        {
            Reset();
        }

        internal static void Reset()
        {
            platform = RuntimePlatform.LinuxEditor;
            identifier = "com.example.standin";
            dataPath = Path.Combine(AppContext.BaseDirectory, "Assets");
            runInBackground = false;
        }

        internal static void Log(string message, LogType type)
        {
            Console.WriteLine("[" + type + "] " + message);
            // Listeners always get an empty stack trace here, while Unity passes the stack trace
            // of the message.
            logMessageReceived?.Invoke(message, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
        public static string deviceName { get; set; } = "Stand-in Device";
    }

    public static class Input
    {
        public static Gyroscope gyro { get; internal set; } = new Gyroscope();
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }

        /// <summary>
        /// Set by the host; all zero while the device reports no attitude.
        /// </summary>
        public Quaternion attitude { get; set; }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public sealed class WebCamTexture : Texture
    {
        private static readonly List<(WebCamDevice Device, Texture2D Picture, int Angle)> _devices = new List<(WebCamDevice, Texture2D, int)>();

        private static readonly HashSet<string> _devicesInUse = new HashSet<string>();

        private readonly string _deviceName;

        public static WebCamDevice[] devices => _devices.Select(d => d.Device).ToArray();

        /// <summary>
        /// Host control: plugs in a camera that sees the given picture, delivered at its own size.
        /// </summary>
        public static void AddDevice(string name, bool isFrontFacing, Texture2D picture, int videoRotationAngle = 0)
        {
            _devices.Add((new WebCamDevice { name = name, isFrontFacing = isFrontFacing }, picture, videoRotationAngle));
        }

        internal static void RemoveDevices()
        {
            _devices.Clear();
            _devicesInUse.Clear();
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            var device = _devices.First(d => d.Device.name == deviceName);
            _deviceName = deviceName;
            _width = device.Picture.width;
            _height = device.Picture.height;
            _pixels = device.Picture._pixels;
            videoRotationAngle = device.Angle;
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName, requestedWidth, requestedHeight, 30)
        {
        }

        public int videoRotationAngle { get; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This is true on every frame while playing, while Unity reports true only on frames in
        /// which the camera delivered a new image.
        /// </summary>
        public bool didUpdateThisFrame => isPlaying;

        // A camera device serves one playing texture at a time; another texture can't start it.
        public void Play()
        {
            isPlaying = isPlaying || _devicesInUse.Add(_deviceName);
        }

        public void Stop()
        {
            if (isPlaying)
            {
                _devicesInUse.Remove(_deviceName);
            }
            isPlaying = false;
        }

        public void GetPixels32(Color32[] colors)
        {
            Array.Copy(_pixels, colors, colors.Length);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // Present so that scripts importing the namespace build; the host unloads scenes through Engine.
    public static class SceneManager
    {
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
