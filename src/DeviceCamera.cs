/*
 * Exposes the device camera's capture settings as a Unity component and forwards most reads and
 * writes to the static platform bridge on the SDK class. Resolution, framerate, Camera2 use and
 * Camera2 support level live in serialized fields and may change only before Initialize runs.
 * Initialize pushes those fields to the bridge, applies the device position, and only then marks
 * the component initialized. Focus, exposure, zoom, flash and point-of-interest calls go to the
 * bridge, each preceded by a check that reports an error when Initialize has not run. Problems
 * found here are reported through the OnCameraError event with numeric codes instead of being
 * thrown.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Belledex
{
    [HelpURL("https://www.belledex.com/external/doc/expertedition/reference/html/class_belledex_1_1_device_camera.html")]
    public class DeviceCamera : MonoBehaviour
    {
        [Serializable]
        public class OnCameraErrorEvent : UnityEvent<Error> {}

        [Serializable]
        public class OnCameraOpenedEvent : UnityEvent {}

        /// <summary>
        /// Set at the end of Initialize. It decides whether the pre-initialization setters accept a
        /// value, whether DevicePosition reapplies the camera setup, and whether
        /// CheckSDKInitialized reports an error.
        /// </summary>
        private bool _initialized;
        private BelledexSDK _sdk;
        private CameraFrameRenderer _cameraFrameRenderer;
        /// <summary>
        /// Prevents InitializePlatformCameraIfNeeded from asking the bridge twice. Both
        /// platform-camera initialization methods set it, and nothing here clears it.
        /// </summary>
        private bool _platformCameraInitialized;
        /// <summary>
        /// Backing value for DevicePosition. Only SetupPlatformCamera sends it to the bridge, so a
        /// change made before Initialize waits until then.
        /// </summary>
        private CaptureDevicePosition _cachedDevicePosition;

        /// <summary>
        /// Serialized so the value chosen in the editor already exists when Initialize forwards it
        /// to the bridge.
        /// </summary>
        [SerializeField, HideInInspector]
        private CaptureDeviceResolution _desiredDeviceResolution;

        [SerializeField, HideInInspector]
        private CaptureDeviceFramerate _desiredDeviceFramerate;

        /// <summary>
        /// Carries every error this component raises: 11001, 11003, 11004, 11005 and 11006, all in
        /// the camera error domain. Listeners run synchronously inside the call that failed.
        /// </summary>
        [SerializeField, HideInInspector] 
        public OnCameraErrorEvent OnCameraError = new OnCameraErrorEvent();

        [SerializeField, HideInInspector] 
        public OnCameraOpenedEvent OnCameraOpened = new OnCameraOpenedEvent();

        public CaptureDevicePosition DevicePosition
        {
            get
            {
                return _cachedDevicePosition;
            }
            set
            {
                // Assigning the current position is ignored, so it does not reconfigure the
                // camera.
                if (_cachedDevicePosition != value)
                {
                    _cachedDevicePosition = value;
                    // Before Initialize only the cached value changes, and Initialize applies it
                    // later through SetupPlatformCamera.
                    if (_initialized)
                    {
                        SetupPlatformCamera();
                    }
                }
            }
        }
        
        
        //used internally to get current device position without the getter being called
        internal CaptureDevicePosition CachedDevicePosition
        {
            get { return _cachedDevicePosition; }
        }

        public CaptureFocusMode FocusMode
        {
            get
            {
                // Reading FocusMode also refreshes _cachedFocusMode from the bridge, which is the
                // value ManualFocusDistance checks.
                CheckSDKInitialized("FocusMode", CallType.Getter);
                _cachedFocusMode = (CaptureFocusMode) BelledexSDK.PlatformBridge.GetCaptureFocusMode();
                return _cachedFocusMode;                                                    
            }
            set
            {
                CheckSDKInitialized("FocusMode", CallType.Setter);
                BelledexSDK.PlatformBridge.SetCaptureFocusMode((int) value);
                // The value is cached because ManualFocusDistance decides from this cache, not
                // from the bridge, whether focus is Locked.
                _cachedFocusMode = value;
            }
        }
        
        public bool IsFocusModeSupported(CaptureFocusMode focusMode)
        {
            CheckSDKInitialized("IsFocusModeSupported", CallType.Method);
            return BelledexSDK.PlatformBridge.IsCaptureFocusModeSupported((int) focusMode);
        }

        public CaptureExposureMode ExposureMode
        {
            get
            {
                CheckSDKInitialized("ExposureMode", CallType.Getter);
                return (CaptureExposureMode) BelledexSDK.PlatformBridge.GetCaptureExposureMode();
            }
            set
            {
                CheckSDKInitialized("ExposureMode", CallType.Setter);
                BelledexSDK.PlatformBridge.SetCaptureExposureMode((int) value);
            }
        }
        
        public bool IsExposureModeSupported(CaptureExposureMode exposureMode)
        {
            CheckSDKInitialized("IsExposureModeSupported", CallType.Method);
            return BelledexSDK.PlatformBridge.IsCaptureExposureModeSupported((int) exposureMode);
        }

        /// <summary>
        /// Starts as ContinuousAutoFocus, so ManualFocusDistance refuses every value until
        /// FocusMode is set to Locked here or read back from the bridge as Locked.
        /// </summary>
        private CaptureFocusMode _cachedFocusMode = CaptureFocusMode.ContinuousAutoFocus;
        
        /// <summary>
        /// Write-only, with checks in a fixed order; the first failing check reports an error and
        /// drops the value. The checks are: focus not Locked (11001), Android without Camera2
        /// (11001), and a value outside 0 to 1 inclusive (11003). For example, 0.5 with Locked
        /// focus on iOS reaches the bridge, while 1.2 is rejected with 11003.
        /// </summary>
        public float ManualFocusDistance
        {
            set
            {
                if (_cachedFocusMode != CaptureFocusMode.Locked)
                {
                    OnCameraError.Invoke(new Error(11001, Error.CameraErrorDomain, "Cannot set Manual Focus Distance when Focus Mode is not set to Locked!"));
                    return;
                }

                if (Application.platform == RuntimePlatform.Android && !_enableCamera2)
                {
                    OnCameraError.Invoke(new Error(11001, Error.CameraErrorDomain, "Cannot set Manual Focus Distance on Android if Camera2 is not enabled!"));
                    return;
                }

                if (value < 0 || value > 1)
                {
                    OnCameraError.Invoke(new Error(11003, Error.CameraErrorDomain, "Manual Focus should have a value between 0 and 1!"));
                    return;
                }
                BelledexSDK.PlatformBridge.SetManualFocusDistance(value);
            }
        }

        public bool IsManualFocusAvailable
        {
            get
            {
                CheckSDKInitialized("IsManualFocusAvailable", CallType.Getter);

                // On Android without Camera2 the answer is false without asking the bridge, which
                // matches the rejection in ManualFocusDistance.
                if (Application.platform == RuntimePlatform.Android && !_enableCamera2)
                {
                    return false;
                }                
                
                return BelledexSDK.PlatformBridge.IsManualFocusAvailable();
            }
        }
        
        public CaptureAutoFocusRestriction AutoFocusRestriction
        {
            get
            {
                // On other platforms error 11004 is raised, but the getter does not return early
                // and still queries the bridge.
                if (Application.platform != RuntimePlatform.IPhonePlayer)
                {
                    OnCameraError.Invoke(new Error(11004, Error.CameraErrorDomain, "AutoFocusRestriction is only available on iOS!"));
                }
                
                CheckSDKInitialized("AutoFocusRestriction", CallType.Getter);
                
                return (CaptureAutoFocusRestriction) BelledexSDK.PlatformBridge.GetCaptureAutoFocusRestriction();
            }
            set
            {
                // As in the getter, the platform error does not stop the value from being sent to
                // the bridge.
                if (Application.platform != RuntimePlatform.IPhonePlayer)
                {
                    OnCameraError.Invoke(new Error(11004, Error.CameraErrorDomain, "AutoFocusRestriction is only available on iOS!"));
                }
                
                CheckSDKInitialized("AutoFocusRestriction", CallType.Setter);

                BelledexSDK.PlatformBridge.SetCaptureAutoFocusRestriction((int) value);
            }
        }

        public bool IsAutoFocusRestrictionSupported
        {
            get
            {
                CheckSDKInitialized("IsAutoFocusRestrictionSupported", CallType.Getter);
                return BelledexSDK.PlatformBridge.IsCaptureAutoFocusRestrictionSupported();
            }
        }
        
        public float ZoomLevel
        {
            get
            {
                CheckSDKInitialized("ZoomLevel", CallType.Getter);
                return BelledexSDK.PlatformBridge.GetCaptureZoomLevel();
            }
            set
            {
                CheckSDKInitialized("ZoomLevel", CallType.Setter);
                BelledexSDK.PlatformBridge.SetCaptureZoomLevel(value);
            }
        }
        
        public bool IsZoomLevelSupported(float zoomLevel)
        {
            CheckSDKInitialized("IsZoomLevelSupported", CallType.Getter);
            return BelledexSDK.PlatformBridge.IsCaptureZoomLevelSupported(zoomLevel);
        }
        
        public float MaxZoomLevel
        {
            get
            {
                CheckSDKInitialized("MaxZoomLevel", CallType.Getter);
                return BelledexSDK.PlatformBridge.GetCaptureMaxZoomLevel();
            }
        }

        public CaptureFlashMode FlashMode
        {
            get
            {
                CheckSDKInitialized("FlashMode", CallType.Getter);
                return (CaptureFlashMode) BelledexSDK.PlatformBridge.GetCaptureFlashMode();
            }
            set
            {
                CheckSDKInitialized("FlashMode", CallType.Setter);
                BelledexSDK.PlatformBridge.SetCaptureFlashMode((int) value);
            }
        }
        
        public bool IsFlashModeSupported(CaptureFlashMode flashMode)
        {
            CheckSDKInitialized("IsFlashModeSupported", CallType.Getter);
            return BelledexSDK.PlatformBridge.IsCaptureFlashModeSupported((int) flashMode);
        }
        
        /// <summary>
        /// Changes are accepted only before Initialize. The value then goes to the bridge at once
        /// and is cached, and Initialize and SetupPlatformCamera send it again. After Initialize
        /// the old value is kept and error 11006 is raised; assigning the current value does
        /// neither.
        /// </summary>
        public CaptureDeviceResolution DesiredCameraResolution
        {
            get
            {
                return _desiredDeviceResolution;
            }
            set
            {
                if (value != _desiredDeviceResolution)
                {
                    if (!_initialized)
                    {
                        BelledexSDK.PlatformBridge.SetCaptureDeviceResolution((int) value);
                        _desiredDeviceResolution = value;
                    }
                    else
                    {
                        PrintSetAfterInitializationError("DesiredCameraResolution");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same rules as DesiredCameraResolution: applied and cached before Initialize,
        /// rejected with 11006 after it.
        /// </summary>
        public CaptureDeviceFramerate DesiredCameraFramerate
        {
            get { return _desiredDeviceFramerate; }
            set
            {
                if (value != _desiredDeviceFramerate)
                {
                    if (!_initialized)
                    {
                        BelledexSDK.PlatformBridge.SetCaptureDeviceFramerate((int) value);
                        _desiredDeviceFramerate = value;
                    }
                    else
                    {
                        PrintSetAfterInitializationError("DesiredCameraFramerate");
                    }
                }
            }
        }
        
        /// <summary>
        /// Defaults to true. Initialize passes it to the bridge, and the Android checks in
        /// ManualFocusDistance and IsManualFocusAvailable read it.
        /// </summary>
        [SerializeField, HideInInspector]
        private bool _enableCamera2 = true;
        /// <summary>
        /// Unlike the resolution and framerate setters, this one only stores the value, and the
        /// bridge receives it in Initialize. After Initialize a change is refused with 11006.
        /// </summary>
        public bool EnableCamera2
        {
            get { return _enableCamera2; }
            set
            {
                if (value != _enableCamera2)
                {
                    if (!_initialized)
                    {
                        _enableCamera2 = value;
                    }
                    else
                    {
                        PrintSetAfterInitializationError("EnableCamera2");
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to Full and, like EnableCamera2, is only stored until Initialize forwards it to
        /// the bridge.
        /// </summary>
        [SerializeField, HideInInspector]
        private Camera2SupportLevel _camera2SupportLevel = Camera2SupportLevel.Full;
        public Camera2SupportLevel Camera2SupportLevel
        {
            get { return _camera2SupportLevel; }
            set
            {
                if (value != _camera2SupportLevel)
                {
                    if (!_initialized)
                    {
                        _camera2SupportLevel = value;
                    }
                    else
                    {
                        PrintSetAfterInitializationError("Camera2SupportLevel");
                    }
                }
            }
        }

        /// <summary>
        /// The point's x and y go to the bridge unchanged; no range check or coordinate conversion
        /// happens here.
        /// </summary>
        public void FocusAtPointOfInterest(Vector2 pointOfInterest)
        {
            CheckSDKInitialized("FocusAtPointOfInterest", CallType.Getter);
            BelledexSDK.PlatformBridge.FocusAtPointOfInterest(pointOfInterest.x, pointOfInterest.y);
        }

        public bool IsFocusAtPointOfInterestSupported
        {
            get 
            {
                CheckSDKInitialized("IsFocusAtPointOfInterestSupported", CallType.Getter);
                return BelledexSDK.PlatformBridge.IsFocusAtPointOfInterestSupported();
            }
        }

        /// <summary>
        /// The exposure mode travels with the point, so one call both sets the point and chooses
        /// the mode used for it.
        /// </summary>
        public void ExposeAtPointOfInterest(Vector2 pointOfInterest, CaptureExposureMode exposureMode)
        {
            CheckSDKInitialized("ExposeAtPointOfInterest", CallType.Getter);
            BelledexSDK.PlatformBridge.ExposeAtPointOfInterest(pointOfInterest.x, pointOfInterest.y, (int) exposureMode);
        }

        public bool IsExposeAtPointOfInterestSupported
        {
            get
            {
                CheckSDKInitialized("IsExposeAtPointOfInterestSupported", CallType.Getter);
                return BelledexSDK.PlatformBridge.IsExposeAtPointOfInterestSupported();
            }
        }

        /// <summary>
        /// Stored settings reach the bridge first, then SetupPlatformCamera applies the position
        /// and culling. _initialized becomes true only after that. From then on the
        /// pre-initialization setters refuse changes, and DevicePosition changes reconfigure the
        /// camera immediately.
        /// </summary>
        internal void Initialize(BelledexSDK sdk, CameraFrameRenderer cameraFrameRenderer)
        {
            _sdk = sdk;
            _cameraFrameRenderer = cameraFrameRenderer;
            BelledexSDK.PlatformBridge.SetCaptureDeviceResolution((int) _desiredDeviceResolution);
            BelledexSDK.PlatformBridge.SetCaptureDeviceFramerate((int) _desiredDeviceFramerate);
            BelledexSDK.PlatformBridge.EnableCamera2(_enableCamera2);
            BelledexSDK.PlatformBridge.SetCamera2SupportLevel((int) _camera2SupportLevel);
            
            SetupPlatformCamera();
            _initialized = true;
        }

        /// <summary>
        /// Initializes the platform camera at most once through this method and records that it
        /// did.
        /// </summary>
        internal void InitializePlatformCameraIfNeeded()
        {
            if (!_platformCameraInitialized)
            {
                BelledexSDK.PlatformBridge.InitializePlatformCamera();
                _platformCameraInitialized = true;
            }
        }

        /// <summary>
        /// Runs the platform camera initialization only when the plugin manager reports no plugin
        /// with an input module; otherwise the flag stays false for
        /// InitializePlatformCameraIfNeeded. It reads _sdk, so Initialize must have run first.
        /// </summary>
        internal void InitializePlatformCamera()
        {
            if (!_sdk.PluginManager.HasPluginsWithInputModule())
            {
                BelledexSDK.PlatformBridge.InitializePlatformCamera();
                _platformCameraInitialized = true;
            }
        }

        /// <summary>
        /// Called by Initialize and by every later DevicePosition change. It resends resolution and
        /// framerate along with the position each time.
        /// </summary>
        internal void SetupPlatformCamera()
        {
            BelledexSDK.PlatformBridge.SetCaptureDeviceResolution((int) _desiredDeviceResolution);
            BelledexSDK.PlatformBridge.SetCaptureDeviceFramerate((int) _desiredDeviceFramerate);
            BelledexSDK.PlatformBridge.SetCaptureDevicePosition((int) _cachedDevicePosition);

            // The renderer comes from Initialize, so it is absent before that call and may be null
            // if Initialize received null.
            if (_cameraFrameRenderer != null)
            {
                _cameraFrameRenderer.UpdateCulling();
            }
        }

        /// <summary>
        /// Reports error 11005 only when Initialize has not run. It neither throws nor returns a
        /// result, so every caller still makes its bridge call. The call type picks the wording;
        /// for example, the FocusMode getter produces "Cannot get the value of FocusMode because
        /// ...".
        /// </summary>
        private void CheckSDKInitialized(string callName, CallType callType)
        {
            if (!_initialized)
            {
                var prefix = callType == CallType.Getter ? "Cannot get the value of " : callType == CallType.Setter
                    ? "Cannot set the value of "
                    : "Cannot call ";

                string message = prefix + callName + " because the SDK was not initialized yet. Please use the OnSDKInitialized callback to know when it's safe to access these properties.";
                OnCameraError.Invoke(new Error(11005, Error.CameraErrorDomain, message));
            }
        }

        /// <summary>
        /// Raises 11006 for a setter called after Initialize; the calling setter has already left
        /// its property unchanged.
        /// </summary>
        private void PrintSetAfterInitializationError(string propertyName)
        {
            string message =
                "Cannot change the value of the " + propertyName +
                " because the DeviceCamera was already initialized. This property can only be changed before Start is called.";
            OnCameraError.Invoke(new Error(11006, Error.CameraErrorDomain, message));
        }
        
        /// <summary>
        /// Picks the message prefix in CheckSDKInitialized: Method gives "Cannot call", while
        /// Getter and Setter give the value wording.
        /// </summary>
        private enum CallType
        {
            Method,
            Getter,
            Setter,
        }
    }
}
