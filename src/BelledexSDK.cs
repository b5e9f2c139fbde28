using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Belledex {
    /// <summary>
    /// This component that controls the initialization and update behavior of the Belledex SDK.
    /// </summary>
    [HelpURL("https://www.belledex.com/external/doc/expertedition/reference/html/class_belledex_1_1_belledex_s_d_k.html")]
    public class BelledexSDK : MonoBehaviour, IBelledexSDK
    {
        // A recommended number for the number of ImageTargets to create in a target collection. Having more ImageTargets can lead to performance problems.
        public const int RecommendedNumberOfConcurrentTargets = 5;
        
        /// <summary>
        /// This event is called when the Belledex SDK has completed initializing.
        /// </summary>
        [Serializable]
        public class OnSDKInitializedEvent : UnityEvent { }

        /// <summary>
        /// A UnityEvent that is triggered when the Belledex SDK has completed initializing.
        /// </summary>
        [HideInInspector]
        public OnSDKInitializedEvent OnSDKInitialized = new OnSDKInitializedEvent();
        
        /// <summary>
        /// Created on first access and shared by every BelledexSDK instance, because the field is
        /// static. It stays until Destroy clears it or ForceUnityBridge replaces it.
        /// </summary>
        internal static IBelledexBridge BelledexBridge
        {
            get { return _belledexBridge ?? (_belledexBridge = CreateBelledexBridge()); }
        }
        private static IBelledexBridge _belledexBridge;

        /// <summary>
        /// Follows the same lazy, static pattern as BelledexBridge. The bridge is chosen from
        /// Application.platform the first time it is read.
        /// </summary>
        internal static IPlatformBridge PlatformBridge
        {
            get { return _platformBridge ?? (_platformBridge = CreatePlatformBridge()); }
        }
        private static IPlatformBridge _platformBridge;

        /// <summary>
        /// Clears both cached bridges, so the next access builds new ones from the current
        /// platform. OnDestroy calls this after the native SDK and platform are torn down, so a
        /// later instance does not reuse destroyed bridges.
        /// </summary>
        private static void Destroy()
        {
            _belledexBridge = null;
            _platformBridge = null;
        }

        /// <summary>
        /// Maps each supported runtime to the name passed to BridgeFactory. All three WSA player
        /// architectures share "UWP". A platform missing from this table falls back to the "Unity"
        /// bridge.
        /// </summary>
        private static readonly Dictionary<RuntimePlatform, string> _platforms = new Dictionary<RuntimePlatform, string>()
        {
            { RuntimePlatform.IPhonePlayer, "iOS" },
            { RuntimePlatform.Android, "Android" },
            { RuntimePlatform.OSXEditor, "MacOSEditor" },
            { RuntimePlatform.WindowsEditor, "WindowsEditor" },
            { RuntimePlatform.WSAPlayerARM, "UWP" },
            { RuntimePlatform.WSAPlayerX86, "UWP" },
            { RuntimePlatform.WSAPlayerX64, "UWP" },
        };

        /// <summary>
        /// Any platform not in the table gets the "Unity" bridge and a log message, not an
        /// exception. Initialization therefore continues on unsupported platforms.
        /// </summary>
        private static IBelledexBridge CreateBelledexBridge()
        {
            string platform;
            if (_platforms.TryGetValue(Application.platform, out platform))
            {
                return BridgeFactory.ConstructBelledexBridge(platform);
            }
            
            Debug.Log(string.Format("The current platform ({0}) is not supported by the Belledex Unity Plugin", Application.platform));
            return BridgeFactory.ConstructBelledexBridge("Unity");
        }

        /// <summary>
        /// Uses the same lookup as CreateBelledexBridge but logs nothing when it falls back to
        /// "Unity".
        /// </summary>
        private static IPlatformBridge CreatePlatformBridge()
        {
            string platform;
            if (_platforms.TryGetValue(Application.platform, out platform))
            {
                return BridgeFactory.ConstructPlatformBridge(platform);
            }
            return BridgeFactory.ConstructPlatformBridge("Unity");
        }

        /// <summary>
        /// Replaces both cached bridges at once, so the SDK and platform bridges always come from
        /// the same platform name. Start calls this in the editor when no LivePreview exists.
        /// </summary>
        private static void ForceUnityBridge()
        {
            _belledexBridge = BridgeFactory.ConstructBelledexBridge("Unity");
            _platformBridge = BridgeFactory.ConstructPlatformBridge("Unity");
        }

        /// <summary>
        /// Returns information about the Belledex SDK that was build for this application.
        /// </summary>
        public static SDKBuildInformation BuildInformation
        {
            get
            {
                // The bridge is queried only once per process. The result is kept even after
                // Destroy, because Destroy does not clear this cache.
                if (_cachedBuildInformation == null)
                {
                    string buildConfiguration = BelledexBridge.GetSDKBuildConfiguration();
                    string buildNumber = BelledexBridge.GetSDKBuildNumber();
                    string buildDate = BelledexBridge.GetSDKBuildDate();
                    string sdkVersion = BelledexBridge.GetSDKBuildVersion();
                    _cachedBuildInformation = new SDKBuildInformation(buildConfiguration, buildNumber, buildDate, sdkVersion);
                }
                return _cachedBuildInformation;
            }
        }

        private static SDKBuildInformation _cachedBuildInformation = null;

        /// <summary>
        /// The Belledex License key for this application.
        /// </summary>
        public string BelledexLicenseKey
        {
            get { return _belledexLicenseKey; }
            // The key is read only during Start, so changing it afterwards would have no effect.
            // Once Initialized is true, a new value is rejected with an error and the old key
            // stays.
            set
            {
                if (!Initialized)
                {
                    _belledexLicenseKey = value;
                }
                else
                {
                    Debug.LogError("Cannot change the value of the BelledexLicenseKey property because the BelledexSDK was already initialized. This property can only be changed before Start is called.");                
                }
            }
        }
        [HideInInspector]
        private string _belledexLicenseKey = "";

        /// <summary>
        /// The Camera object that is used to render the 3D world of the AR experience.
        /// </summary>
        /// <remark>
	    /// This Camera will be driven by the pose received from the AR provider.
	    /// It is important for the image sent by the Device Camera and the image rendered by this Camera to be the same.
	    /// To guarantee this, the Camera must be sitting at the (0.0,0.0,0.0) position, looking down the Z axis (+Z is the front) and using an horizontal FOV
	    /// bigger than the one of the Camera feed defined in the Device Camera.
	    /// </remark>
        public Camera ARCamera
        {
            get { return _arCamera; }
            set { _arCamera = value; }
        }
        [SerializeField][HideInInspector]
        private Camera _arCamera;

        /// <summary>
        /// The Transform object that defines the origin of the AR experience in the user's physical space.
        /// </summary>
        /// <remarks>
        /// The pose estimation from the AR Provider will be relative to this point.
        /// </remarks>
        public Transform AROrigin
        {
            get { return _arOrigin; }
            set { _arOrigin = value; }
        }
        [SerializeField][HideInInspector]
        private Transform _arOrigin;

        /// <summary>
        /// The ArBridgeProvider that should be used to estimate the pose of the user's camera in physical space for an AR experience.
        /// </summary>
        public ArBridgeProvider ArBridge
        {
            get { return _arBridge; }
            set { _arBridge = value;}
        }
        [SerializeField][HideInInspector]
        private ArBridgeProvider _arBridge;

	    /// <summary>
        /// Specifies the availability of the ArBridge in the runtime environment. This is decided during initialization and will be a more specific version of the ArBridge setting.
        /// </summary>
        public ArBridgeAvailability ArBridgeAvailability { get; set; } = ArBridgeAvailability.Unknown;
                
        public bool LoggingEnabled
        {
            get { return _loggingEnabled; }
            set { _loggingEnabled = value; }
        }
        
        [SerializeField][HideInInspector]
        private bool _loggingEnabled = true;
        
        public LoggingLevel LoggingLevel
        {
            get { return _loggingLevel; }
            set { _loggingLevel = value; }
        }
        
        [SerializeField][HideInInspector]
        private LoggingLevel _loggingLevel = LoggingLevel.Error;
        
        /// <summary>
        /// Defines behaviour, when an error is encountered during AR recognition. 
        /// </summary>
        public bool PrintErrorsToConsole { get; set; } = true;

        /// <summary>
        /// True if the AR Bridge is providing the pose data for the AR experience, by using an underlying AR provider.
        /// </summary>
        public bool PluginArBridgeDrivesCameraPose
        {
            get { return _pluginArBridgeDrivesCameraPose; }
            set { _pluginArBridgeDrivesCameraPose = value; }
        }
        [SerializeField][HideInInspector]
        private bool _pluginArBridgeDrivesCameraPose;

        /// <summary>
        /// Specifies the behaviour of the internal update cycle
        /// </summary>
        public UpdateMode UpdateMode { get; set; }

        /// <summary>
        /// If the value is set before Start, it is applied there. If it is set after
        /// initialization, it is pushed to the native SDK immediately.
        /// </summary>
        public string CustomTrackerConfiguration
        {
            get { return _customTrackerConfiguration; }
            set
            {
                _customTrackerConfiguration = value;
                if (Initialized)
                {
                    ApplyCustomTrackerConfiguration();
                }
            }
        }

        private string _customTrackerConfiguration;

        internal TrackerManager TrackerManager { get; } = new TrackerManager();
        internal PluginManager PluginManager { get; } = new PluginManager();

        private readonly HashSet<Tracker> _registeredTrackers = new HashSet<Tracker>();
        internal bool Initialized { get; private set; }

        internal bool IsLivePreviewRunning
        {
            // This is true only in the Windows or macOS editor, and only when a LivePreview was
            // found. A LivePreview in a player build never counts as running.
            get { return LivePreview != null && (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor); }
        }
        
        internal LivePreview LivePreview { get; private set; }
        internal CameraFrameRenderer CameraFrameRenderer { get; private set; }
        internal DeviceCamera DeviceCamera { get; private set; }
        
        internal bool IsCameraFrameRenderingEnabled
        {
            // With no input-module plugins, camera frames are always rendered. Otherwise they are
            // rendered only when some plugin requests it.
            get { return !PluginManager.HasPluginsWithInputModule() || PluginManager.RequestsCameraFrameRendering(); }
        }


        internal void RegisterTracker(Tracker tracker)
        {
            // The HashSet already ignores duplicates, so a tracker is notified once in
            // FinishInitialization however often it registers.
            if (!_registeredTrackers.Contains(tracker))
            {
                _registeredTrackers.Add(tracker);
            }
        }
        
        /// <summary>
        /// Runs as a coroutine so that the iOS OpenGL ES path can wait one frame after
        /// InitializeRendering. Initialization is not finished when Start returns if ArBridge is
        /// Internal; it completes later in OnArBridgeEnabledCheckFinished.
        /// </summary>
        private IEnumerator Start() 
        {            
            TrackerManager.Init();
            PlatformBridge.Init(this);

            CameraFrameRenderer = FindObjectOfType<CameraFrameRenderer>();
            LivePreview = FindObjectOfType<LivePreview>();
            // In the editor without LivePreview, the editor bridges are swapped for the "Unity"
            // bridges. This must happen before any later bridge call creates the native SDK on the
            // editor bridge.
            if (LivePreview == null)
            {
                if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
                {
                    ForceUnityBridge();
                    PlatformBridge.Init(this);
                }
            }

            DeviceCamera = FindObjectOfType<DeviceCamera>();

            if (CameraFrameRenderer != null)
            {
                CameraFrameRenderer.Initialize(this, DeviceCamera);
            }

            if (LivePreview != null)
            {
                LivePreview.Initialize(this);
            }

            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
            {
                // Keeps the editor updating while it lacks focus.
                Application.runInBackground = true;
            }

            if (PlatformBase.Instance == null)
            {
                Debug.LogError("Belledex SDK ERROR: Platform was not properly initialized. Please make sure that the Platform.cs script is part of your build!");
            }

            if (DeviceCamera != null)
            {
                DeviceCamera.Initialize(this, CameraFrameRenderer);
            }

            // A key set through the property before Start wins over the key in the SDKLicenseKey
            // asset. If neither is present, the key stays empty.
            if (_belledexLicenseKey != "")
            {
                Debug.Log("Initializing the Belledex SDK with a custom set license key instead of the value in the license key file.");
            }
            else
            {
                SDKLicenseKey licenseKey = SDKLicenseKey.Instance; 
                // This uses Unity's object truth test, so it fails when no asset instance exists
                // or when it has been destroyed.
                if (licenseKey)
                {
                    string temporaryKeyString = licenseKey.Value;
                    _belledexLicenseKey = temporaryKeyString;
                }
            }

            // The native SDK must exist before the custom tracker configuration, license and
            // surface size below are applied to it.
            BelledexBridge.InstantiateBelledexNativeSDK(_belledexLicenseKey, PlatformBridge.InstantiatePlatform(Application.temporaryCachePath), PlatformBridge.GetSDKMutex());

            if (_customTrackerConfiguration != null)
            {
                ApplyCustomTrackerConfiguration();
            }

            // An empty application identifier is passed when PlatformBase was not initialized; the
            // error for that case was already logged above.
            PlatformBridge.SetLicenseKey(_belledexLicenseKey, PlatformBase.Instance != null ? PlatformBase.Instance.GetApplicationIdentifier() : "");
            PlatformBridge.SurfaceChanged((uint)Screen.width, (uint)Screen.height);

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // On iOS only the OpenGL ES renderers need rendering initialized here, followed by
                // a one-frame wait before the plugins start.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES2 || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3)
                {
                    PlatformBridge.InitializeRendering();
                    yield return null;
                }
            }

            PluginManager.Initialize(this);
            PlatformBridge.Start();

            if (DeviceCamera != null)
            {                
                DeviceCamera.InitializePlatformCamera();
            }

            if (CameraFrameRenderer != null)
            {
                CameraFrameRenderer.UpdateRenderTexture();
            }

            // If AR Bridge is set to internal, check if the device supports ARCore or ARKit to get the final Init Setting for the Native SDK.
            if (ArBridge == ArBridgeProvider.Internal)
            {                
                PlatformBridge.IsArBridgeEnabled();
                // Finish initialization in callback: OnArBridgeEnabledCheckFinished
            } else
            {                
                FinishInitialization();
            }
        }

        private void ApplyCustomTrackerConfiguration()
        {
            if (!BelledexBridge.SetCustomTrackerConfiguration(_customTrackerConfiguration))
            {
                Debug.LogWarning("The specified custom tracker configuration could not be applied");
            }
        }

        /// <summary>
        /// StartBelledexNativeSDK must run before Initialized is set. Trackers and OnSDKInitialized
        /// listeners are notified only after Initialized is true, so they can rely on the SDK
        /// state.
        /// </summary>
        private void FinishInitialization()
        {
            BelledexBridge.StartBelledexNativeSDK(ConvertArBridgeSetting(), _loggingEnabled, (int)_loggingLevel);

            Initialized = true;

            foreach (Tracker tracker in _registeredTrackers)
            {
                tracker.OnBelledexSDKInitialized();
            }
            
            if (CameraFrameRenderer != null)
            {
                CameraFrameRenderer.UpdateCulling();
            }

            OnSDKInitialized.Invoke();
        }
        
        /// <summary>
        /// Called from native to indicate that the ARBridge is available and can be enabled.
        /// </summary>
        public void OnArBridgeEnabledCheckFinished(ArBridgeAvailability arBridgeAvailability)
        {
            // Guards against a second callback, which would otherwise start the native SDK and
            // notify trackers twice.
            if (Initialized)
            {
                Debug.LogError("AR Bridge check callback called after Belledex SDK finished initialization.");
                return;
            }

            ArBridgeAvailability = arBridgeAvailability;

            switch (arBridgeAvailability)
            {
                case ArBridgeAvailability.ARKit:
                case ArBridgeAvailability.ARCore:
                case ArBridgeAvailability.ARKitWithARCoreNotInstalled:
                case ArBridgeAvailability.Disabled:
                case ArBridgeAvailability.Available:
                    FinishInitialization();
                    break;
                // An Unknown result leaves initialization pending. Initialized stays false, so
                // Update does no tracking until a later callback reports a known availability.
                case ArBridgeAvailability.Unknown:
                    break;
            }
        }

        /// <summary>
        /// Before initialization this does nothing, because Start or the AR Bridge callback will
        /// start the SDK the first time.
        /// </summary>
        private void OnEnable()
        {
            if (Initialized)
            {
                BelledexBridge.StartBelledexNativeSDK(ConvertArBridgeSetting(), _loggingEnabled, (int)_loggingLevel);
            }
        }

        private void OnDisable() 
        {
            if (Initialized)
            {
                BelledexBridge.StopBelledexNativeSDK();
            }
        }

        /// <summary>
        /// Initialized is cleared first so that Update and OnDisable stop calling into the native
        /// SDK. Teardown order is platform stop, SDK stop, SDK destroy, platform destroy, then the
        /// static bridges are cleared.
        /// </summary>
        private void OnDestroy() 
        {
            Initialized = false;

            PlatformBridge.Stop();
            BelledexBridge.StopBelledexNativeSDK();
            BelledexBridge.DestroyBelledexNativeSDK();
            PlatformBridge.DestroyPlatform();

            Destroy();

            if (LivePreview != null)
            {
                LivePreview.DestroyLivePreview();
            }

            if (CameraFrameRenderer != null)
            {
                CameraFrameRenderer.UpdateCulling();
            }
        }

        /// <summary>
        /// Unlike OnEnable and OnDisable, this does not check Initialized, so it calls the bridge
        /// even before initialization finishes.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                BelledexBridge.StopBelledexNativeSDK();
            } else 
            {             
                BelledexBridge.StartBelledexNativeSDK(ConvertArBridgeSetting(), _loggingEnabled, (int)_loggingLevel);
            }
        }

        /// <summary>
        /// For Internal, anything other than ARCore or ARKit becomes Disabled. This includes
        /// ARKitWithARCoreNotInstalled and an Unknown result that has not been resolved yet.
        /// </summary>
        private ArBridge ConvertArBridgeSetting()
        {
            switch (ArBridge)
            {
                case ArBridgeProvider.Disabled:
                    return Belledex.ArBridge.Disabled;
                case ArBridgeProvider.Internal:
                    return (ArBridgeAvailability == ArBridgeAvailability.ARCore || ArBridgeAvailability == ArBridgeAvailability.ARKit) ? Belledex.ArBridge.Internal : Belledex.ArBridge.Disabled;
                case ArBridgeProvider.Plugin:
                    return Belledex.ArBridge.Plugin;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void Update() 
        {
            if (UpdateMode == UpdateMode.Automatic)
            {
                UpdateInternal();
            }
        }

        /// <summary>
        /// Tracking updates need Initialized, but TrackerManager.ExecuteQueue runs every frame
        /// regardless.
        /// </summary>
        private void UpdateInternal()
        {
            if (Initialized)
            {
                if (IsLivePreviewRunning)
                {
                    LivePreview.UpdateLivePreview();
                }

                if (CameraFrameRenderer != null)
                {
                    CameraFrameRenderer.UpdateCameraFrameRenderer();
                }

                PlatformBridge.Update();
                PlatformBridge.UpdateOrientation(Screen.orientation);

                MarshalImageTarget[] imageTargets = BelledexBridge.GetImageTargets();
                MarshalObjectTarget[] objectTargets = BelledexBridge.GetObjectTargets();

                float fov = BelledexBridge.GetFov();
                Matrix viewMatrix = BelledexBridge.GetViewMatrix();

                // The targets, field of view and view matrix are all read in this same frame
                // before trackables are updated, so every pose refers to one consistent camera
                // state.
                TrackerManager.UpdateTrackables(imageTargets, objectTargets, fov, viewMatrix);

                // The live preview texture is refreshed after the trackables, so it reflects this
                // frame's poses.
                if (IsLivePreviewRunning)
                {
                    LivePreview.UpdateRenderTexture();
                }
            }

            TrackerManager.ExecuteQueue();
        }

        /// <summary>
        /// When the update mode is set to Explicit, the application needs to explicitly call this method in every virtual frame.
        /// </summary>
        public void ExplicitUpdate()
        {
            if(UpdateMode == UpdateMode.Explicit)
            {
                UpdateInternal();
            }
            else
            {
                Debug.LogError("The ExplicitUpdate method cannot be called unless the UpdateMode is set to Explicit!");
            }
        }

        /// <returns>
        /// Returns true if we should move the camera, can be supplied from ARKit, ARCore or Plugin AR Bridge
        /// Used for canceling the convenient SDK components when the AR Bridge is enabled or the PluginArBridgeDrivesCameraPose is true
        /// </returns>
        internal bool ShouldDriveCameraPose ()
        {
            if(ArBridge == ArBridgeProvider.Disabled)
            {
                return false;
            }
            if(ArBridge == ArBridgeProvider.Plugin)
            {
                return PluginArBridgeDrivesCameraPose;
            }

            if (ArBridgeAvailability == ArBridgeAvailability.ARKit || ArBridgeAvailability == ArBridgeAvailability.ARCore)
            {
                return true;
            }

            return false;
        }
    }
}    
