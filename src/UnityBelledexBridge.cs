/*
 * Implements both bridge interfaces for the editor, where IsEditor is true. Nearly every call
 * either does nothing or returns a fixed value, so SDK code can make its usual calls without
 * anything further being invoked. The static constructor registers factory lambdas with
 * BridgeFactory, and each bridge kind gets its own instance. The only changing state is the SDK
 * reference stored by IPlatformBridge.Init, which IsArBridgeEnabled uses to answer at once, so
 * Init has to come first. Tracker and resource calls keep no record of ids, capture queries report
 * every feature unsupported, and the render texture is Unity's black texture.
 */
using System;
using UnityEngine;


namespace Belledex
{
    /// <summary>
    /// Registered under the key "Unity" for both bridge kinds, so one instance type serves as the
    /// Belledex bridge and the platform bridge in the editor.
    /// </summary>
    [StaticBelledexBridgeInitializer]
    [StaticPlatformBridgeInitializer]
    internal class UnityBelledexBridge : IBelledexBridge, IPlatformBridge
    {
        /// <summary>
        /// This stays null until IPlatformBridge.Init runs. IsArBridgeEnabled dereferences it, so
        /// calling that method first throws a NullReferenceException.
        /// </summary>
        private IBelledexSDK _belledexSdk;


        /// <summary>
        /// A static constructor runs once, when the type is first used. No instance is built here;
        /// each lambda constructs one only when it is invoked.
        /// </summary>
        static UnityBelledexBridge()
        {
            // Each registration builds a new instance, so the Belledex bridge and the platform
            // bridge are separate objects even though they share this class.
            BridgeFactory.RegisterBelledexBridgeConstructor("Unity", () => new UnityBelledexBridge());
            BridgeFactory.RegisterPlatformBridgeConstructor("Unity", () => new UnityBelledexBridge());
        }


        /// <summary>
        /// Both interfaces declare InitializeCSharpFunctions, and explicit implementation gives
        /// each its own body. Both bodies are empty, so the function table pointer is ignored.
        /// </summary>
        void IBelledexBridge.InitializeCSharpFunctions(IntPtr csharpFunctions)
        {
        }


        /// <summary>
        /// Reports success for any string, including null or empty, without reading it.
        /// </summary>
        bool IBelledexBridge.SetCustomTrackerConfiguration(string customTrackerConfiguration)
        {
            return true;
        }


        void IBelledexBridge.InstantiateBelledexNativeSDK(string licenseKey, IntPtr platformComponent, IntPtr sdkMutex)
        {
        }


        void IBelledexBridge.DestroyBelledexNativeSDK()
        {
        }


        void IBelledexBridge.StartBelledexNativeSDK(ArBridge arBridge, bool loggingEnabled, int loggingLevel)
        {
        }


        void IBelledexBridge.StopBelledexNativeSDK()
        {
        }


        /// <summary>
        /// Creation calls keep no record of the ids they receive, so later calls with those ids
        /// find nothing to act on.
        /// </summary>
        void IBelledexBridge.InstantiateTargetCollectionResource(string path, long id)
        {
        }


        void IBelledexBridge.InstantiateCloudRecognitionService(string clientToken, string groupId, string targetCollectionId, int region, string customServerURL, long id)
        {
        }


        void IBelledexBridge.InstantiateImageTrackerWithTargetCollectionResource(long trackerId, string physicalTargetImageHeights, int maximumNumberOfConcurrentTrackableTargets, int rangeExtension, int trackerEfficiencyMode, long targetCollectionResourceId)
        {
        }


        void IBelledexBridge.InstantiateImageTrackerWithCloudRecognitionService(long trackerId, string physicalTargetImageHeights, int rangeExtension, int trackerEfficiencyMode, long cloudRecognitionServiceId)
        {
        }


        void IBelledexBridge.InstantiateObjectTrackerWithTargetCollectionResource(long trackerId, int maximumNumberOfConcurrentTrackableTargets, int trackerEfficiencyMode, long targetCollectionResourceId)
        {
        }


        void IBelledexBridge.SetImageTrackerEnable(long trackerId, bool value)
        {
        }


        /// <summary>
        /// Always returns false, even after SetImageTrackerEnable(id, true), because the setter
        /// stores nothing. The same holds for object trackers.
        /// </summary>
        bool IBelledexBridge.IsImageTrackerEnabled(long trackerId)
        {
            return false;
        }


        void IBelledexBridge.SetObjectTrackerEnable(long trackerId, bool value)
        {
        }


        bool IBelledexBridge.IsObjectTrackerEnabled(long trackerId)
        {
            return false;
        }


        void IBelledexBridge.DestroyTargetCollectionResource(long id)
        {
        }


        void IBelledexBridge.DestroyCloudRecognitionService(long id)
        {
        }


        void IBelledexBridge.DestroyImageTracker(long trackerId)
        {
        }


        void IBelledexBridge.DestroyObjectTracker(long trackerId)
        {
        }


        /// <summary>
        /// Recognition type changes, alignment poses and recognition requests are all discarded.
        /// </summary>
        void IBelledexBridge.ChangeRecognitionType(long trackerId, string targetName, ObjectTrackerRecognitionType recognitionType)
        {
        }


        void IBelledexBridge.UpdateAlignmentPose(long trackerId, Matrix pose)
        {
        }


        void IBelledexBridge.Recognize(long id)
        {
        }


        void IBelledexBridge.StartContinuousRecognition(double interval, long id)
        {
        }


        void IBelledexBridge.StopContinuousRecognition(long id)
        {
        }


        /// <summary>
        /// This method is public rather than explicit, so it can be called on the class directly.
        /// Each call builds a new one-element array with target id 0, the name TestImageTarget, and
        /// all sixteen matrix entries set to 1.
        /// </summary>
        public MarshalImageTarget[] GetImageTargets()
        {
            return new MarshalImageTarget[]
            {
                new MarshalImageTarget
                {
                    TargetId = 0,
                    ModelViewMatrix = new Matrix
                    {
                        m00 = 1f,
                        m01 = 1f,
                        m02 = 1f,
                        m03 = 1f,
                        m10 = 1f,
                        m11 = 1f,
                        m12 = 1f,
                        m13 = 1f,
                        m20 = 1f,
                        m21 = 1f,
                        m22 = 1f,
                        m23 = 1f,
                        m30 = 1f,
                        m31 = 1f,
                        m32 = 1f,
                        m33 = 1f
                    },
                    Name = "TestImageTarget"
                }
            };
        }


        /// <summary>
        /// Same shape as GetImageTargets, but only the matrix and name are set; other fields keep
        /// their default values.
        /// </summary>
        public MarshalObjectTarget[] GetObjectTargets()
        {
            return new MarshalObjectTarget[]
            {
                new MarshalObjectTarget
                {
                    ModelViewMatrix = new Matrix
                    {
                        m00 = 1f,
                        m01 = 1f,
                        m02 = 1f,
                        m03 = 1f,
                        m10 = 1f,
                        m11 = 1f,
                        m12 = 1f,
                        m13 = 1f,
                        m20 = 1f,
                        m21 = 1f,
                        m22 = 1f,
                        m23 = 1f,
                        m30 = 1f,
                        m31 = 1f,
                        m32 = 1f,
                        m33 = 1f
                    },
                    Name = "TestObjectTarget"
                }
            };
        }


        /// <summary>
        /// Every entry is 1, the same values as the target matrices above, and a new value is built
        /// on each call.
        /// </summary>
        public Matrix GetViewMatrix()
        {
            return new Matrix
            {
                m00 = 1f,
                m01 = 1f,
                m02 = 1f,
                m03 = 1f,
                m10 = 1f,
                m11 = 1f,
                m12 = 1f,
                m13 = 1f,
                m20 = 1f,
                m21 = 1f,
                m22 = 1f,
                m23 = 1f,
                m30 = 1f,
                m31 = 1f,
                m32 = 1f,
                m33 = 1f
            };
        }


        /// <summary>
        /// The field of view is fixed at 57 and the camera-to-surface angle at 0, whatever the
        /// device or camera state.
        /// </summary>
        float IBelledexBridge.GetFov()
        {
            return 57f;
        }


        float IBelledexBridge.GetCameraToSurfaceAngle()
        {
            return 0f;
        }


        /// <summary>
        /// Plugin registration, frame notifications and deregistration never read or store their
        /// arguments.
        /// </summary>
        void IBelledexBridge.RegisterPlugin(string identifier, bool hasInputModule, bool requestsCameraFrameRendering)
        {
        }


        void IBelledexBridge.NotifyNewCameraFrame(string identifier, Belledex.UnityFrame unityFrame, bool invertFrame)
        {
        }


        void IBelledexBridge.SetInputModuleCameraToSurfaceAngle(string identifier, float cameraToSurfaceAngle)
        {
        }


        void IBelledexBridge.DeregisterPlugin(string identifier)
        {
        }


        string IBelledexBridge.GetSDKBuildConfiguration()
        {
            return "release";
        }


        string IBelledexBridge.GetSDKBuildNumber()
        {
            return "local";
        }


        string IBelledexBridge.GetSDKBuildDate()
        {
            return "Fri Oct 14 09:22:54 2016";
        }


        string IBelledexBridge.GetSDKBuildVersion()
        {
            return "";
        }


        /// <summary>
        /// Both distance calculations return 0 regardless of names or ids, including unknown ones.
        /// </summary>
        float IBelledexBridge.ComputeDistanceBetweenTargets(string firstImageTargetName, long firstImageTargetId, string secondImageTargetName, long secondImageTargetId)
        {
            return 0f;
        }


        float IBelledexBridge.ComputeCameraDistanceToTarget(string imageTargetName, long imageTargetId)
        {
            return 0f;
        }


        /// <summary>
        /// Returns -1 on every call, so the frame id never advances.
        /// </summary>
        long IBelledexBridge.GetRenderFrameId()
        {
            return -1L;
        }


        /// <summary>
        /// The setter discards its value, so IsUsingRemote reads false even right after being set
        /// to true.
        /// </summary>
        bool IPlatformBridge.IsUsingRemote
        {
            get { return false; }
            set { }
        }


        bool IPlatformBridge.IsEditor => true;


        void IPlatformBridge.Init(IBelledexSDK belledexSdk)
        {
            _belledexSdk = belledexSdk;
        }


        void IPlatformBridge.InitializeCSharpFunctions(IntPtr csharpFunctions)
        {
        }


        /// <summary>
        /// Returns a null pointer; callers passing it on as platformComponent get the zero handle,
        /// which the no-op InstantiateBelledexNativeSDK ignores.
        /// </summary>
        IntPtr IPlatformBridge.InstantiatePlatform(string temporaryDirectory)
        {
            return IntPtr.Zero;
        }


        /// <summary>
        /// Like InstantiatePlatform, this returns the zero handle.
        /// </summary>
        IntPtr IPlatformBridge.GetSDKMutex()
        {
            return IntPtr.Zero;
        }


        void IPlatformBridge.SetLicenseKey(string licenseKey, string bundleIdentifier)
        {
        }


        void IPlatformBridge.InitializeCoordinateSystem(IntPtr coordinateSystem)
        {
        }


        /// <summary>
        /// Start, Stop, camera initialization and teardown do nothing, so they can be called in any
        /// order or repeatedly.
        /// </summary>
        void IPlatformBridge.Start()
        {
        }


        void IPlatformBridge.Stop()
        {
        }


        void IPlatformBridge.InitializePlatformCamera()
        {
        }


        void IPlatformBridge.DestroyPlatform()
        {
        }


        void IPlatformBridge.IsArBridgeEnabled()
        {
            // The answer arrives synchronously: OnArBridgeEnabledCheckFinished runs, always with
            // Available, before IsArBridgeEnabled returns. Callers must therefore be ready to
            // handle the result before the call completes.
            _belledexSdk.OnArBridgeEnabledCheckFinished(ArBridgeAvailability.Available);
        }


        public void InitializeRendering()
        {
        }


        Texture IPlatformBridge.GetRenderTexture()
        {
            // This is Unity's shared built-in black texture. When CameraFrameRenderer reads it
            // through PlatformBridge, it draws solid black behind the scene. Because the texture
            // is small, its size rarely matches the screen, so that renderer keeps calling
            // SurfaceChanged, which does nothing here.
            return Texture2D.blackTexture;
        }


        /// <summary>
        /// Texture updates, surface size changes, angle changes and frame metadata are all ignored.
        /// </summary>
        void IPlatformBridge.UpdateRenderTexture(Texture texture)
        {
        }


        void IPlatformBridge.SurfaceChanged(uint width, uint height)
        {
        }


        void IPlatformBridge.CameraToSurfaceAngleChanged(float angle)
        {
        }


        void IPlatformBridge.SetMetadata(float cameraFieldOfView, uint frameWidth, uint frameHeight)
        {
        }


        /// <summary>
        /// Per-frame hooks and input frames are dropped; frameData is never read, so any pointer
        /// passed in is left untouched.
        /// </summary>
        void IPlatformBridge.OnPreRender()
        {
        }


        void IPlatformBridge.Update()
        {
        }


        void IPlatformBridge.UpdateOrientation(ScreenOrientation orientation)
        {
        }


        void IPlatformBridge.NotifyNewInputFrame(ulong frameId, IntPtr frameData)
        {
        }


        void IPlatformBridge.NotifyNewDeviceRotationEvent(float[] rotation)
        {
        }


        /// <summary>
        /// Resolution and framerate modes sent by CameraFrameRenderer.UpdateRenderTexture end here
        /// and are not stored.
        /// </summary>
        void IPlatformBridge.SetCaptureDeviceResolution(int resolutionMode)
        {
        }


        void IPlatformBridge.SetCaptureDeviceFramerate(int framerateMode)
        {
        }


        int IPlatformBridge.GetCaptureDevicePosition()
        {
            // Position 0 is reported whatever SetCaptureDevicePosition was given, since the setter
            // stores nothing.
            return 0;
        }


        void IPlatformBridge.SetCaptureDevicePosition(int newDevicePosition)
        {
        }


        /// <summary>
        /// Every Is...Supported and availability check returns false, every mode getter returns 0,
        /// and each setter is ignored, so reading back a mode just set still gives 0.
        /// </summary>
        bool IPlatformBridge.IsCaptureFocusModeSupported(int focusMode)
        {
            return false;
        }


        int IPlatformBridge.GetCaptureFocusMode()
        {
            return 0;
        }


        void IPlatformBridge.SetCaptureFocusMode(int focusMode)
        {
        }


        bool IPlatformBridge.IsCaptureExposureModeSupported(int exposureMode)
        {
            return false;
        }


        int IPlatformBridge.GetCaptureExposureMode()
        {
            return 0;
        }


        void IPlatformBridge.SetCaptureExposureMode(int exposureMode)
        {
        }


        bool IPlatformBridge.IsManualFocusAvailable()
        {
            return false;
        }


        float IPlatformBridge.GetManualFocusDistance()
        {
            return 0f;
        }


        void IPlatformBridge.SetManualFocusDistance(float manualFocusDistance)
        {
        }


        bool IPlatformBridge.IsCaptureAutoFocusRestrictionSupported()
        {
            return false;
        }


        int IPlatformBridge.GetCaptureAutoFocusRestriction()
        {
            return 0;
        }


        void IPlatformBridge.SetCaptureAutoFocusRestriction(int newAutoFocusRestriction)
        {
        }


        bool IPlatformBridge.IsCaptureZoomLevelSupported(float zoomLevel)
        {
            return false;
        }


        float IPlatformBridge.GetCaptureZoomLevel()
        {
            return 0f;
        }


        void IPlatformBridge.SetCaptureZoomLevel(float newZoomLevel)
        {
        }


        /// <summary>
        /// The maximum zoom is fixed at 1.
        /// </summary>
        float IPlatformBridge.GetCaptureMaxZoomLevel()
        {
            return 1f;
        }


        bool IPlatformBridge.IsCaptureFlashModeSupported(int flashMode)
        {
            return false;
        }


        int IPlatformBridge.GetCaptureFlashMode()
        {
            return 0;
        }


        void IPlatformBridge.SetCaptureFlashMode(int newFlashMode)
        {
        }


        bool IPlatformBridge.IsFocusAtPointOfInterestSupported()
        {
            return false;
        }


        /// <summary>
        /// Focus and exposure requests at a point are dropped whatever the coordinates.
        /// </summary>
        void IPlatformBridge.FocusAtPointOfInterest(float pointOfInterestX, float pointOfInterestY)
        {
        }


        bool IPlatformBridge.IsExposeAtPointOfInterestSupported()
        {
            return false;
        }


        void IPlatformBridge.ExposeAtPointOfInterest(float pointOfInterestX, float pointOfInterestY, int exposureMode)
        {
        }


        /// <summary>
        /// Camera2 switches and support levels are ignored.
        /// </summary>
        void IPlatformBridge.EnableCamera2(bool enabled)
        {
        }


        void IPlatformBridge.SetCamera2SupportLevel(int camera2SupportLevel)
        {
        }
    }
}
