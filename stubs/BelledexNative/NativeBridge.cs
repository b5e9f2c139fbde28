// Stand-in for the Belledex SDK's native library and its platform layer (camera, renderer and the
// cloud recognition server), which can't be had here. It recognises nothing: the host says which
// targets the camera sees, and it reports them to the trackers that can see them. It calls the
// plug-in back only through the function pointers it is handed, as native code does. State that
// the two bridge instances share is static; the host reads it, and Reset starts it afresh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Belledex;
using UnityEngine;

namespace BelledexNative
{
    [StaticBelledexBridgeInitializer]
    [StaticPlatformBridgeInitializer]
    public class NativeBridge : IBelledexBridge, IPlatformBridge
    {
        private const string ErrorDomain = "com.belledex.native";

        /// <summary>
        /// The shortest interval of continuous recognition the stand-in server accepts.
        /// </summary>
        public const double MinimumRecognitionInterval = 500;

        private readonly string _platform;

        static NativeBridge()
        {
            foreach (var platform in new[] { "iOS", "Android", "MacOSEditor", "WindowsEditor", "UWP" })
            {
                BridgeFactory.RegisterBelledexBridgeConstructor(platform, () => new NativeBridge(platform));
                BridgeFactory.RegisterPlatformBridgeConstructor(platform, () => new NativeBridge(platform));
            }
            Reset();
        }

        private NativeBridge(string platform)
        {
            _platform = platform;
        }

        #region Callbacks

        private delegate void TextCallback(string text);
        private delegate void IdCallback(long id);
        private delegate void IdErrorCallback(long id, int errorCount, IntPtr errorData);
        private delegate void IntIdErrorCallback(int id, int errorCount, IntPtr errorData);
        private delegate void TextErrorCallback(string identifier, int errorCount, IntPtr errorData);
        private delegate void ErrorCallback(int errorCount, IntPtr errorData);
        private delegate void ResponseCallback(long id, int recognized, string name, int rating, string metadata);
        private delegate void InterruptionCallback(long id, double suggestedInterval);
        private delegate void ValueCallback(int value);
        private delegate void EmptyCallback();
        private delegate void FrameCallback(string identifier, UnityFrame frame);

        private static readonly Dictionary<string, Type> _signatures = new Dictionary<string, Type>
        {
            [nameof(CSharpFunctions.DebugLogError)] = typeof(TextCallback),
            [nameof(CSharpFunctions.TargetCollectionResourceFailed)] = typeof(IdErrorCallback),
            [nameof(CSharpFunctions.TargetCollectionResourceInitialized)] = typeof(IdCallback),
            [nameof(CSharpFunctions.CloudRecognitionServiceFailed)] = typeof(IdErrorCallback),
            [nameof(CSharpFunctions.CloudRecognitionServiceInitialized)] = typeof(IdCallback),
            [nameof(CSharpFunctions.CloudRecognitionServiceResponseInterruption)] = typeof(InterruptionCallback),
            [nameof(CSharpFunctions.CloudRecognitionServiceResponseSuccessful)] = typeof(ResponseCallback),
            [nameof(CSharpFunctions.CloudRecognitionServiceResponseFailed)] = typeof(IdErrorCallback),
            [nameof(CSharpFunctions.TrackerInitializationError)] = typeof(IdErrorCallback),
            [nameof(CSharpFunctions.ImageTrackerFinishedLoading)] = typeof(IdCallback),
            [nameof(CSharpFunctions.ErrorLoadingImageTracker)] = typeof(IntIdErrorCallback),
            [nameof(CSharpFunctions.ObjectTrackerFinishedLoading)] = typeof(IdCallback),
            [nameof(CSharpFunctions.ErrorLoadingObjectTracker)] = typeof(IdErrorCallback),
            [nameof(CSharpFunctions.IsArBridgeSupported)] = typeof(ValueCallback),
            [nameof(CSharpFunctions.OnCameraError)] = typeof(ErrorCallback),
            [nameof(CSharpFunctions.OnCameraOpened)] = typeof(EmptyCallback),
            [nameof(CSharpFunctions.CameraFrameAvailable)] = typeof(FrameCallback),
            [nameof(CSharpFunctions.OnCameraReleased)] = typeof(TextCallback),
            [nameof(CSharpFunctions.OnCameraReleaseFailed)] = typeof(TextErrorCallback),
            [nameof(CSharpFunctions.OnErrorRegisteringPlugin)] = typeof(TextErrorCallback),
        };

        private static readonly Dictionary<string, Delegate> _callbacks = new Dictionary<string, Delegate>();

        private static void BindCallbacks(IntPtr csharpFunctions)
        {
            var functions = Marshal.PtrToStructure<CSharpFunctions>(csharpFunctions);
            foreach (var field in typeof(CSharpFunctions).GetFields())
            {
                var pointer = (IntPtr)field.GetValue(functions);
                // Holding the delegate for the pointer keeps the function behind it alive.
                _callbacks[field.Name] = pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(pointer, _signatures[field.Name]);
            }
        }

        private static void Call(string callback, params object[] arguments)
        {
            if (_callbacks.TryGetValue(callback, out var function) && function != null)
            {
                function.DynamicInvoke(arguments);
            }
        }

        /// <summary>
        /// Errors cross as a native array of BridgeError structs: the first error first, each
        /// further one underlying the one before.
        /// </summary>
        private static void CallWithErrors(string callback, object id, params (int Code, string Message)[] errors)
        {
            int size = Marshal.SizeOf<BridgeError>();
            IntPtr data = Marshal.AllocHGlobal(size * errors.Length);
            try
            {
                for (int i = 0; i < errors.Length; i++)
                {
                    Marshal.StructureToPtr(new BridgeError { Code = errors[i].Code, Domain = ErrorDomain, Message = errors[i].Message }, data + i * size, false);
                }
                Call(callback, id, errors.Length, data);
            }
            finally
            {
                for (int i = 0; i < errors.Length; i++)
                {
                    Marshal.DestroyStructure<BridgeError>(data + i * size);
                }
                Marshal.FreeHGlobal(data);
            }
        }

        void IBelledexBridge.InitializeCSharpFunctions(IntPtr csharpFunctions) => BindCallbacks(csharpFunctions);

        void IPlatformBridge.InitializeCSharpFunctions(IntPtr csharpFunctions) => BindCallbacks(csharpFunctions);

        #endregion

        #region What the host sets and reads

        /// <summary>
        /// The targets the camera sees now, in the order the trackers get them.
        /// </summary>
        public static List<SeenTarget> SeenTargets { get; } = new List<SeenTarget>();

        public static string LicenseKey { get; private set; }
        public static string ApplicationIdentifier { get; private set; }
        public static string CustomTrackerConfiguration { get; private set; }
        public static bool SdkInstantiated { get; private set; }
        public static bool SdkRunning { get; private set; }
        public static ArBridge ArBridge { get; private set; }
        public static bool PlatformRunning { get; private set; }
        public static int PlatformUpdates { get; private set; }
        public static uint SurfaceWidth { get; private set; }
        public static uint SurfaceHeight { get; private set; }
        public static ScreenOrientation Orientation { get; private set; }
        public static bool RenderingInitialized { get; private set; }
        public static bool IsUsingRemote { get; private set; }

        private static readonly Dictionary<long, NativeCollection> _collections = new Dictionary<long, NativeCollection>();
        private static readonly Dictionary<long, NativeTracker> _trackers = new Dictionary<long, NativeTracker>();
        private static readonly Dictionary<long, NativeService> _services = new Dictionary<long, NativeService>();
        private static readonly Dictionary<string, NativePlugin> _plugins = new Dictionary<string, NativePlugin>();

        public static IReadOnlyDictionary<long, NativeCollection> Collections => _collections;
        public static IReadOnlyDictionary<long, NativeTracker> Trackers => _trackers;
        public static IReadOnlyDictionary<long, NativeService> Services => _services;
        public static IReadOnlyDictionary<string, NativePlugin> Plugins => _plugins;

        // The camera's settings.
        public static CaptureDeviceResolution Resolution { get; private set; }
        public static CaptureDeviceFramerate Framerate { get; private set; }
        public static bool Camera2Enabled { get; private set; }
        public static Camera2SupportLevel Camera2SupportLevel { get; private set; }
        public static CaptureDevicePosition DevicePosition { get; private set; }
        public static CaptureFocusMode FocusMode { get; private set; }
        public static CaptureExposureMode ExposureMode { get; private set; }
        public static float ManualFocusDistance { get; private set; }
        public static CaptureAutoFocusRestriction AutoFocusRestriction { get; private set; }
        public static float ZoomLevel { get; private set; }
        public static CaptureFlashMode FlashMode { get; private set; }
        public static Vector2? FocusPointOfInterest { get; private set; }
        public static Vector2? ExposurePointOfInterest { get; private set; }
        public static bool CameraRunning { get; private set; }

        // What the stand-in device supports.
        public static List<CaptureFocusMode> SupportedFocusModes { get; set; }
        public static List<CaptureExposureMode> SupportedExposureModes { get; set; }
        public static List<CaptureFlashMode> SupportedFlashModes { get; set; }
        public static bool ManualFocusAvailable { get; set; }
        public static bool AutoFocusRestrictionSupported { get; set; }
        public static float MaxZoomLevel { get; set; }
        public static bool FocusAtPointOfInterestSupported { get; set; }
        public static bool ExposeAtPointOfInterestSupported { get; set; }

        // Frames.
        public static float Fov { get; private set; }
        public static uint FrameWidth { get; private set; }
        public static uint FrameHeight { get; private set; }
        public static long RenderFrameId { get; private set; }
        public static int InputFrames { get; private set; }
        public static Texture RenderTexture { get; private set; }
        public static float CameraToSurfaceAngle { get; private set; }
        public static float[] DeviceRotation { get; private set; }
        public static Matrix ViewMatrix { get; private set; }

        /// <summary>
        /// Starts the library afresh: no SDK, no platform, nothing seen, the stand-in device as
        /// it comes.
        /// </summary>
        public static void Reset()
        {
            SeenTargets.Clear();
            DestroySdk();
            DestroyPlatform();
            LicenseKey = null;
            ApplicationIdentifier = null;
            CustomTrackerConfiguration = null;
            ArBridge = ArBridge.Disabled;
            Resolution = CaptureDeviceResolution.SD_640x480;
            Framerate = CaptureDeviceFramerate.Framerate_30;
            Camera2Enabled = false;
            Camera2SupportLevel = Camera2SupportLevel.Full;
            DevicePosition = CaptureDevicePosition.Back;
            FocusMode = CaptureFocusMode.ContinuousAutoFocus;
            ExposureMode = CaptureExposureMode.ContinuousAutoExpose;
            ManualFocusDistance = 0;
            AutoFocusRestriction = CaptureAutoFocusRestriction.None;
            ZoomLevel = 1;
            FlashMode = CaptureFlashMode.Off;
            FocusPointOfInterest = null;
            ExposurePointOfInterest = null;
            SupportedFocusModes = new List<CaptureFocusMode> { CaptureFocusMode.Locked, CaptureFocusMode.AutoFocus, CaptureFocusMode.ContinuousAutoFocus };
            SupportedExposureModes = new List<CaptureExposureMode> { CaptureExposureMode.ContinuousAutoExpose };
            SupportedFlashModes = new List<CaptureFlashMode> { CaptureFlashMode.Off, CaptureFlashMode.On };
            ManualFocusAvailable = true;
            AutoFocusRestrictionSupported = true;
            MaxZoomLevel = 4;
            FocusAtPointOfInterestSupported = true;
            ExposeAtPointOfInterestSupported = false;
        }

        /// <summary>
        /// A Unity matrix in the native layout: the native mCR is Unity's element in row R,
        /// column C.
        /// </summary>
        public static Matrix ToMatrix(Matrix4x4 matrix)
        {
            var result = new Matrix();
            for (int i = 0; i < 16; i++)
            {
                Unsafe.Add(ref result.m00, i) = matrix[i];
            }
            return result;
        }

        #endregion

        #region SDK

        void IBelledexBridge.InstantiateBelledexNativeSDK(string licenseKey, IntPtr platformComponent, IntPtr sdkMutex)
        {
            LicenseKey = licenseKey;
            SdkInstantiated = true;
        }

        bool IBelledexBridge.SetCustomTrackerConfiguration(string customTrackerConfiguration)
        {
            CustomTrackerConfiguration = customTrackerConfiguration;
            return true;
        }

        void IBelledexBridge.StartBelledexNativeSDK(ArBridge arBridge, bool loggingEnabled, int loggingLevel)
        {
            ArBridge = arBridge;
            SdkRunning = true;
        }

        void IBelledexBridge.StopBelledexNativeSDK()
        {
            SdkRunning = false;
        }

        void IBelledexBridge.DestroyBelledexNativeSDK()
        {
            DestroySdk();
        }

        private static void DestroySdk()
        {
            SdkRunning = false;
            SdkInstantiated = false;
            _collections.Clear();
            _trackers.Clear();
            _services.Clear();
            _plugins.Clear();
            RenderFrameId = -1;
            ViewMatrix = ToMatrix(Matrix4x4.identity);
        }

        string IBelledexBridge.GetSDKBuildConfiguration() => "stand-in";

        string IBelledexBridge.GetSDKBuildNumber() => "0";

        string IBelledexBridge.GetSDKBuildDate() => "2026-12-13";

        string IBelledexBridge.GetSDKBuildVersion() => "0.0.0-stand-in";

        #endregion

        #region Platform

        bool IPlatformBridge.IsUsingRemote
        {
            get { return IsUsingRemote; }
            set { IsUsingRemote = value; }
        }

        bool IPlatformBridge.IsEditor => _platform.EndsWith("Editor");

        // Native code holds no managed object: it answers through the callbacks.
        void IPlatformBridge.Init(IBelledexSDK belledexSdk)
        {
        }

        IntPtr IPlatformBridge.InstantiatePlatform(string temporaryDirectory) => IntPtr.Zero;

        IntPtr IPlatformBridge.GetSDKMutex() => IntPtr.Zero;

        /// <summary>
        /// The stand-in holds no valid key: every key is refused, and the SDK goes on unlicensed.
        /// </summary>
        void IPlatformBridge.SetLicenseKey(string licenseKey, string bundleIdentifier)
        {
            LicenseKey = licenseKey;
            ApplicationIdentifier = bundleIdentifier;
            Call(nameof(CSharpFunctions.DebugLogError), "Belledex SDK: the license key is not valid for '" + bundleIdentifier + "'. The SDK runs unlicensed.");
        }

        void IPlatformBridge.InitializeCoordinateSystem(IntPtr coordinateSystem)
        {
        }

        void IPlatformBridge.Start() => PlatformRunning = true;

        void IPlatformBridge.Stop() => PlatformRunning = false;

        void IPlatformBridge.DestroyPlatform() => DestroyPlatform();

        private static void DestroyPlatform()
        {
            PlatformRunning = false;
            PlatformUpdates = 0;
            CameraRunning = false;
            IsUsingRemote = false;
            RenderingInitialized = false;
            RenderTexture = null;
            Fov = 60;
            FrameWidth = 0;
            FrameHeight = 0;
            InputFrames = 0;
            CameraToSurfaceAngle = 0;
            DeviceRotation = null;
        }

        void IPlatformBridge.IsArBridgeEnabled()
        {
            Call(nameof(CSharpFunctions.IsArBridgeSupported), (int)ArBridgeAvailability.Disabled);
        }

        void IPlatformBridge.InitializeRendering() => RenderingInitialized = true;

        /// <summary>
        /// Runs what the native side does each frame: continuous cloud recognition.
        /// </summary>
        void IPlatformBridge.Update()
        {
            PlatformUpdates++;
            foreach (var service in _services.Where(s => s.Value.ContinuousRecognition).ToList())
            {
                Recognize(service.Key);
            }
        }

        void IPlatformBridge.UpdateOrientation(ScreenOrientation orientation) => Orientation = orientation;

        void IPlatformBridge.SurfaceChanged(uint width, uint height)
        {
            SurfaceWidth = width;
            SurfaceHeight = height;
        }

        // The stand-in renders nothing, so there is nothing to prepare.
        void IPlatformBridge.OnPreRender()
        {
        }

        #endregion

        #region Target collections and trackers

        void IBelledexBridge.InstantiateTargetCollectionResource(string path, long id)
        {
            var collection = new NativeCollection { Path = path, Loaded = Exists(path) };
            _collections[id] = collection;
            if (collection.Loaded)
            {
                Call(nameof(CSharpFunctions.TargetCollectionResourceInitialized), id);
            }
            else
            {
                CallWithErrors(nameof(CSharpFunctions.TargetCollectionResourceFailed), id, (1001, "The target collection could not be loaded."), (1002, "There is no file at '" + path + "'."));
            }
        }

        /// <summary>
        /// A file:// path names a file; a jar:file:// path names an entry of an archive, as
        /// Android's StreamingAssets do.
        /// </summary>
        private static bool Exists(string path)
        {
            if (path.StartsWith("file://"))
            {
                return File.Exists(path.Substring("file://".Length));
            }
            var archiveEntry = path.StartsWith("jar:file://") ? path.Substring("jar:file://".Length).Split("!/", 2) : null;
            if (archiveEntry == null || archiveEntry.Length != 2 || !File.Exists(archiveEntry[0]))
            {
                return false;
            }
            try
            {
                using (var archive = ZipFile.OpenRead(archiveEntry[0]))
                {
                    return archive.GetEntry(archiveEntry[1]) != null;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        void IBelledexBridge.DestroyTargetCollectionResource(long id) => _collections.Remove(id);

        void IBelledexBridge.InstantiateImageTrackerWithTargetCollectionResource(long trackerId, string physicalTargetImageHeights, int maximumNumberOfConcurrentTrackableTargets, int rangeExtension, int trackerEfficiencyMode, long targetCollectionResourceId)
        {
            AddTracker(trackerId, new NativeTracker { SourceId = targetCollectionResourceId, MaximumTargets = maximumNumberOfConcurrentTrackableTargets, PhysicalHeights = DecodeHeights(physicalTargetImageHeights) });
        }

        void IBelledexBridge.InstantiateImageTrackerWithCloudRecognitionService(long trackerId, string physicalTargetImageHeights, int rangeExtension, int trackerEfficiencyMode, long cloudRecognitionServiceId)
        {
            AddTracker(trackerId, new NativeTracker { IsCloudTracker = true, SourceId = cloudRecognitionServiceId, MaximumTargets = int.MaxValue, PhysicalHeights = DecodeHeights(physicalTargetImageHeights) });
        }

        void IBelledexBridge.InstantiateObjectTrackerWithTargetCollectionResource(long trackerId, int maximumNumberOfConcurrentTrackableTargets, int trackerEfficiencyMode, long targetCollectionResourceId)
        {
            AddTracker(trackerId, new NativeTracker { IsObjectTracker = true, SourceId = targetCollectionResourceId, MaximumTargets = maximumNumberOfConcurrentTrackableTargets });
        }

        private static void AddTracker(long trackerId, NativeTracker tracker)
        {
            bool sourceExists = tracker.IsCloudTracker ? _services.ContainsKey(tracker.SourceId) : _collections.ContainsKey(tracker.SourceId);
            if (!sourceExists)
            {
                CallWithErrors(nameof(CSharpFunctions.TrackerInitializationError), trackerId, (2001, "There is no target source with the id " + tracker.SourceId + "."));
                return;
            }
            _trackers[trackerId] = tracker;
            if (SourceLoaded(tracker))
            {
                Call(tracker.IsObjectTracker ? nameof(CSharpFunctions.ObjectTrackerFinishedLoading) : nameof(CSharpFunctions.ImageTrackerFinishedLoading), trackerId);
            }
            else if (tracker.IsObjectTracker)
            {
                CallWithErrors(nameof(CSharpFunctions.ErrorLoadingObjectTracker), trackerId, (2002, "The tracker's targets could not be loaded."));
            }
            else
            {
                CallWithErrors(nameof(CSharpFunctions.ErrorLoadingImageTracker), (int)trackerId, (2002, "The tracker's targets could not be loaded."));
            }
        }

        private static bool SourceLoaded(NativeTracker tracker)
        {
            return tracker.IsCloudTracker
                ? _services.TryGetValue(tracker.SourceId, out var service) && service.Initialized
                : _collections.TryGetValue(tracker.SourceId, out var collection) && collection.Loaded;
        }

        /// <summary>
        /// Reads the plug-in's encoding of physical heights, "name||height||name||height", with
        /// a point before the decimals, as native code reads numbers.
        /// </summary>
        private static Dictionary<string, float> DecodeHeights(string encoded)
        {
            var heights = new Dictionary<string, float>();
            var parts = encoded == null ? new string[0] : encoded.Split("||");
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                heights[parts[i]] = float.Parse(parts[i + 1], CultureInfo.InvariantCulture);
            }
            return heights;
        }

        void IBelledexBridge.SetImageTrackerEnable(long trackerId, bool value) => SetTrackerEnabled(trackerId, value);

        void IBelledexBridge.SetObjectTrackerEnable(long trackerId, bool value) => SetTrackerEnabled(trackerId, value);

        private static void SetTrackerEnabled(long trackerId, bool value)
        {
            if (_trackers.TryGetValue(trackerId, out var tracker))
            {
                tracker.Enabled = value;
            }
        }

        bool IBelledexBridge.IsImageTrackerEnabled(long trackerId) => _trackers.TryGetValue(trackerId, out var tracker) && tracker.Enabled;

        bool IBelledexBridge.IsObjectTrackerEnabled(long trackerId) => _trackers.TryGetValue(trackerId, out var tracker) && tracker.Enabled;

        void IBelledexBridge.DestroyImageTracker(long trackerId) => _trackers.Remove(trackerId);

        void IBelledexBridge.DestroyObjectTracker(long trackerId) => _trackers.Remove(trackerId);

        /// <summary>
        /// For each running tracker whose source has loaded, the seen targets of its kind, as
        /// many as it may track at once; a cloud tracker sees only what its service recognised.
        /// </summary>
        private static IEnumerable<(long TrackerId, NativeTracker Tracker, SeenTarget Target)> VisibleTargets(bool objects)
        {
            if (!SdkRunning)
            {
                yield break;
            }
            foreach (var pair in _trackers.Where(t => t.Value.IsObjectTracker == objects && t.Value.Enabled && SourceLoaded(t.Value)))
            {
                var seen = SeenTargets.Where(target => target.IsObject == objects && (!pair.Value.IsCloudTracker || _services[pair.Value.SourceId].Recognized.Contains(target.Name)));
                foreach (var target in seen.Take(pair.Value.MaximumTargets))
                {
                    yield return (pair.Key, pair.Value, target);
                }
            }
        }

        MarshalImageTarget[] IBelledexBridge.GetImageTargets()
        {
            return VisibleTargets(false).Select(visible => new MarshalImageTarget
            {
                TrackerId = visible.TrackerId,
                TargetId = visible.Target.Id,
                Name = visible.Target.Name,
                ModelViewMatrix = ToMatrix(visible.Target.Pose),
                TargetScale = new ImageTargetScale { x = visible.Target.Scale.x, y = visible.Target.Scale.y },
                PhysicalTargetHeight = visible.Tracker.PhysicalHeights.TryGetValue(visible.Target.Name, out var height) ? height : 0,
                TargetType = visible.Target.Type
            }).ToArray();
        }

        MarshalObjectTarget[] IBelledexBridge.GetObjectTargets()
        {
            return VisibleTargets(true).Select(visible => new MarshalObjectTarget
            {
                TrackerId = visible.TrackerId,
                TargetId = visible.Target.Id,
                Name = visible.Target.Name,
                ModelViewMatrix = ToMatrix(visible.Target.Pose),
                TargetScale = new ObjectTargetScale { x = visible.Target.Scale.x, y = visible.Target.Scale.y, z = visible.Target.Scale.z }
            }).ToArray();
        }

        // Calls for a tracker that doesn't exist (yet) are ignored.
        void IBelledexBridge.ChangeRecognitionType(long trackerId, string targetName, ObjectTrackerRecognitionType recognitionType)
        {
            if (_trackers.TryGetValue(trackerId, out var tracker))
            {
                tracker.RecognitionTypes.Add((targetName, recognitionType));
            }
        }

        void IBelledexBridge.UpdateAlignmentPose(long trackerId, Matrix pose)
        {
            if (_trackers.TryGetValue(trackerId, out var tracker))
            {
                tracker.AlignmentPose = pose;
            }
        }

        float IBelledexBridge.ComputeDistanceBetweenTargets(string firstImageTargetName, long firstImageTargetId, string secondImageTargetName, long secondImageTargetId)
        {
            return Vector3.Distance(PositionOf(firstImageTargetName, firstImageTargetId), PositionOf(secondImageTargetName, secondImageTargetId));
        }

        float IBelledexBridge.ComputeCameraDistanceToTarget(string imageTargetName, long imageTargetId)
        {
            return PositionOf(imageTargetName, imageTargetId).magnitude;
        }

        // The camera sits at the origin of the poses; a target out of view is taken to be there too.
        private static Vector3 PositionOf(string name, long id)
        {
            var target = SeenTargets.FirstOrDefault(t => t.Name == name && t.Id == id);
            return target == null ? Vector3.zero : new Vector3(target.Pose.m03, target.Pose.m13, target.Pose.m23);
        }

        #endregion

        #region Cloud recognition

        void IBelledexBridge.InstantiateCloudRecognitionService(string clientToken, string groupId, string targetCollectionId, int region, string customServerURL, long id)
        {
            var service = new NativeService { TargetCollectionId = targetCollectionId };
            _services[id] = service;
            if (string.IsNullOrEmpty(clientToken))
            {
                CallWithErrors(nameof(CSharpFunctions.CloudRecognitionServiceFailed), id, (3001, "The cloud recognition service could not be initialized."), (3002, "The client token is empty."));
                return;
            }
            service.Initialized = true;
            Call(nameof(CSharpFunctions.CloudRecognitionServiceInitialized), id);
        }

        void IBelledexBridge.DestroyCloudRecognitionService(long id) => _services.Remove(id);

        void IBelledexBridge.Recognize(long id) => Recognize(id);

        /// <summary>
        /// The stand-in server recognises the first seen image target, if the request names a
        /// target collection to search.
        /// </summary>
        private static void Recognize(long id)
        {
            if (!_services.TryGetValue(id, out var service) || !service.Initialized)
            {
                return;
            }
            if (string.IsNullOrEmpty(service.TargetCollectionId))
            {
                CallWithErrors(nameof(CSharpFunctions.CloudRecognitionServiceResponseFailed), id, (3003, "The server could not answer the request."), (3004, "The request names no target collection."));
                return;
            }
            var seen = SeenTargets.FirstOrDefault(target => !target.IsObject);
            if (seen == null)
            {
                Call(nameof(CSharpFunctions.CloudRecognitionServiceResponseSuccessful), id, 0, "", 0, "");
                return;
            }
            service.Recognized.Add(seen.Name);
            Call(nameof(CSharpFunctions.CloudRecognitionServiceResponseSuccessful), id, 1, seen.Name, seen.Rating, seen.Metadata);
        }

        void IBelledexBridge.StartContinuousRecognition(double interval, long id)
        {
            if (!_services.TryGetValue(id, out var service))
            {
                return;
            }
            service.ContinuousRecognition = true;
            if (interval < MinimumRecognitionInterval)
            {
                Call(nameof(CSharpFunctions.CloudRecognitionServiceResponseInterruption), id, MinimumRecognitionInterval);
            }
        }

        void IBelledexBridge.StopContinuousRecognition(long id)
        {
            if (_services.TryGetValue(id, out var service))
            {
                service.ContinuousRecognition = false;
            }
        }

        #endregion

        #region Camera

        void IPlatformBridge.InitializePlatformCamera()
        {
            CameraRunning = true;
            Call(nameof(CSharpFunctions.OnCameraOpened));
        }

        void IPlatformBridge.SetCaptureDeviceResolution(int resolutionMode) => Resolution = (CaptureDeviceResolution)resolutionMode;

        void IPlatformBridge.SetCaptureDeviceFramerate(int framerateMode) => Framerate = (CaptureDeviceFramerate)framerateMode;

        void IPlatformBridge.EnableCamera2(bool enabled) => Camera2Enabled = enabled;

        void IPlatformBridge.SetCamera2SupportLevel(int camera2SupportLevel) => Camera2SupportLevel = (Camera2SupportLevel)camera2SupportLevel;

        int IPlatformBridge.GetCaptureDevicePosition() => (int)DevicePosition;

        void IPlatformBridge.SetCaptureDevicePosition(int newDevicePosition) => DevicePosition = (CaptureDevicePosition)newDevicePosition;

        bool IPlatformBridge.IsCaptureFocusModeSupported(int focusMode) => SupportedFocusModes.Contains((CaptureFocusMode)focusMode);

        int IPlatformBridge.GetCaptureFocusMode() => (int)FocusMode;

        void IPlatformBridge.SetCaptureFocusMode(int focusMode) => FocusMode = (CaptureFocusMode)focusMode;

        bool IPlatformBridge.IsCaptureExposureModeSupported(int exposureMode) => SupportedExposureModes.Contains((CaptureExposureMode)exposureMode);

        int IPlatformBridge.GetCaptureExposureMode() => (int)ExposureMode;

        void IPlatformBridge.SetCaptureExposureMode(int exposureMode) => ExposureMode = (CaptureExposureMode)exposureMode;

        bool IPlatformBridge.IsManualFocusAvailable() => ManualFocusAvailable;

        float IPlatformBridge.GetManualFocusDistance() => ManualFocusDistance;

        void IPlatformBridge.SetManualFocusDistance(float manualFocusDistance) => ManualFocusDistance = manualFocusDistance;

        bool IPlatformBridge.IsCaptureAutoFocusRestrictionSupported() => AutoFocusRestrictionSupported;

        int IPlatformBridge.GetCaptureAutoFocusRestriction() => (int)AutoFocusRestriction;

        void IPlatformBridge.SetCaptureAutoFocusRestriction(int newAutoFocusRestriction) => AutoFocusRestriction = (CaptureAutoFocusRestriction)newAutoFocusRestriction;

        bool IPlatformBridge.IsCaptureZoomLevelSupported(float zoomLevel) => zoomLevel >= 1 && zoomLevel <= MaxZoomLevel;

        float IPlatformBridge.GetCaptureZoomLevel() => ZoomLevel;

        void IPlatformBridge.SetCaptureZoomLevel(float newZoomLevel) => ZoomLevel = newZoomLevel;

        float IPlatformBridge.GetCaptureMaxZoomLevel() => MaxZoomLevel;

        bool IPlatformBridge.IsCaptureFlashModeSupported(int flashMode) => SupportedFlashModes.Contains((CaptureFlashMode)flashMode);

        int IPlatformBridge.GetCaptureFlashMode() => (int)FlashMode;

        void IPlatformBridge.SetCaptureFlashMode(int newFlashMode) => FlashMode = (CaptureFlashMode)newFlashMode;

        bool IPlatformBridge.IsFocusAtPointOfInterestSupported() => FocusAtPointOfInterestSupported;

        void IPlatformBridge.FocusAtPointOfInterest(float pointOfInterestX, float pointOfInterestY) => FocusPointOfInterest = new Vector2(pointOfInterestX, pointOfInterestY);

        bool IPlatformBridge.IsExposeAtPointOfInterestSupported() => ExposeAtPointOfInterestSupported;

        void IPlatformBridge.ExposeAtPointOfInterest(float pointOfInterestX, float pointOfInterestY, int exposureMode)
        {
            ExposurePointOfInterest = new Vector2(pointOfInterestX, pointOfInterestY);
            ExposureMode = (CaptureExposureMode)exposureMode;
        }

        #endregion

        #region Frames

        void IPlatformBridge.SetMetadata(float cameraFieldOfView, uint frameWidth, uint frameHeight)
        {
            Fov = cameraFieldOfView;
            FrameWidth = frameWidth;
            FrameHeight = frameHeight;
        }

        float IBelledexBridge.GetFov() => Fov;

        float IBelledexBridge.GetCameraToSurfaceAngle() => CameraToSurfaceAngle;

        void IPlatformBridge.CameraToSurfaceAngleChanged(float angle) => CameraToSurfaceAngle = angle;

        void IPlatformBridge.NotifyNewDeviceRotationEvent(float[] rotation) => DeviceRotation = (float[])rotation.Clone();

        long IBelledexBridge.GetRenderFrameId() => RenderFrameId;

        Matrix IBelledexBridge.GetViewMatrix() => ViewMatrix;

        void IPlatformBridge.UpdateRenderTexture(Texture texture) => RenderTexture = texture;

        Texture IPlatformBridge.GetRenderTexture() => RenderTexture ?? Texture2D.blackTexture;

        /// <summary>
        /// An RGBA frame of the size SetMetadata gave; it is the next one processed, and it goes
        /// to each plug-in that has no input module of its own.
        /// </summary>
        void IPlatformBridge.NotifyNewInputFrame(ulong frameId, IntPtr frameData)
        {
            InputFrames++;
            RenderFrameId = (long)frameId;

            int size = Marshal.SizeOf<CameraFramePlane>();
            IntPtr planes = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(new CameraFramePlane { Data = frameData }, planes, false);
                var frame = new UnityFrame
                {
                    FrameId = (long)frameId,
                    Timestamp = Environment.TickCount64,
                    ColorMetadata = new ColorCameraFrameMetadata { Width = (int)FrameWidth, Height = (int)FrameHeight, ColorSpace = FrameColorSpace.FrameColorSpaceRgba },
                    SizeOfPlaneData = size,
                    PlaneCount = 1,
                    Planes = planes
                };
                foreach (var plugin in _plugins.Values.Where(p => !p.HasInputModule).ToList())
                {
                    Call(nameof(CSharpFunctions.CameraFrameAvailable), plugin.Identifier, frame);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(planes);
            }
        }

        #endregion

        #region Plugins

        void IBelledexBridge.RegisterPlugin(string identifier, bool hasInputModule, bool requestsCameraFrameRendering)
        {
            if (_plugins.ContainsKey(identifier))
            {
                CallWithErrors(nameof(CSharpFunctions.OnErrorRegisteringPlugin), identifier, (4001, "A plugin with the identifier '" + identifier + "' is already registered."));
                return;
            }
            _plugins[identifier] = new NativePlugin { Identifier = identifier, HasInputModule = hasInputModule };
            // A plug-in with its own input module takes the camera over.
            if (hasInputModule && CameraRunning)
            {
                CameraRunning = false;
                Call(nameof(CSharpFunctions.OnCameraReleased), identifier);
            }
        }

        void IBelledexBridge.DeregisterPlugin(string identifier) => _plugins.Remove(identifier);

        void IBelledexBridge.NotifyNewCameraFrame(string identifier, UnityFrame unityFrame, bool invertFrame)
        {
            if (!_plugins.TryGetValue(identifier, out var plugin))
            {
                return;
            }
            plugin.LastFrameId = unityFrame.FrameId;
            RenderFrameId = unityFrame.FrameId;
            if (unityFrame.HasPose)
            {
                ViewMatrix = unityFrame.Matrix;
            }
        }

        void IBelledexBridge.SetInputModuleCameraToSurfaceAngle(string identifier, float cameraToSurfaceAngle)
        {
            if (_plugins.ContainsKey(identifier))
            {
                CameraToSurfaceAngle = cameraToSurfaceAngle;
            }
        }

        #endregion
    }
}
