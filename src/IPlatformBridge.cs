/*
 * Declares the calls into the native platform layer: camera, rendering surface and device input.
 * BridgeFactory builds this second half of the bridge by platform name, like IBelledexBridge.
 * Later results reach the managed side in two ways. One is the CSharpFunctions pointers passed to
 * InitializeCSharpFunctions. The other is the IBelledexSDK that Init receives. Camera settings
 * cross as ints and floats, not as the enums.
 */
using System;
using UnityEngine;

namespace Belledex
{
    /// <summary>
    /// The calls into the platform layer of the native SDK: camera, rendering and device input.
    /// </summary>
    internal interface IPlatformBridge
    {
        /// <summary>
        /// Unlike IsEditor, this can be set by the caller.
        /// </summary>
        bool IsUsingRemote { get; set; }
        bool IsEditor { get; }

        /// <summary>
        /// Gives the platform layer the component it reports back to through IBelledexSDK.
        /// </summary>
        void Init(IBelledexSDK belledexSdk);
        void InitializeCSharpFunctions(IntPtr csharpFunctions);
        IntPtr InstantiatePlatform(string temporaryDirectory);
        IntPtr GetSDKMutex();
        void SetLicenseKey(string licenseKey, string bundleIdentifier);
        void InitializeCoordinateSystem(IntPtr coordinateSystem);
        void Start();
        void Stop();
        void InitializePlatformCamera();
        void DestroyPlatform();
        /// <summary>
        /// Returns nothing, so its answer can only come back by a callback.
        /// OnArBridgeEnabledCheckFinished, the one method of IBelledexSDK, takes an
        /// ArBridgeAvailability.
        /// </summary>
        void IsArBridgeEnabled();
        void InitializeRendering();

        Texture GetRenderTexture();
        void UpdateRenderTexture(Texture texture);
        void SurfaceChanged(uint width, uint height);
        void CameraToSurfaceAngleChanged(float angle);
        void SetMetadata(float cameraFieldOfView, uint frameWidth, uint frameHeight);
        void OnPreRender();
        void Update();
        void UpdateOrientation(ScreenOrientation orientation);
        /// <summary>
        /// The frame arrives as a ulong id and a single pointer to its data. Its size is not passed
        /// here, only in SetMetadata.
        /// </summary>
        void NotifyNewInputFrame(ulong frameId, IntPtr frameData);
        void NotifyNewDeviceRotationEvent(float[] rotation);

        /// <summary>
        /// Each Is...Supported check takes the same int or float that the matching setter takes, so
        /// a caller can test a value before setting it.
        /// </summary>
        void SetCaptureDeviceResolution(int resolutionMode);
        void SetCaptureDeviceFramerate(int framerateMode);
        int GetCaptureDevicePosition();
        void SetCaptureDevicePosition(int newDevicePosition);
        bool IsCaptureFocusModeSupported(int focusMode);
        int GetCaptureFocusMode();
        void SetCaptureFocusMode(int focusMode);
        bool IsCaptureExposureModeSupported(int exposureMode);
        int GetCaptureExposureMode();
        void SetCaptureExposureMode(int exposureMode);
        bool IsManualFocusAvailable();
        float GetManualFocusDistance();
        void SetManualFocusDistance(float manualFocusDistance);
        bool IsCaptureAutoFocusRestrictionSupported();
        int GetCaptureAutoFocusRestriction();
        void SetCaptureAutoFocusRestriction(int newAutoFocusRestriction);
        /// <summary>
        /// Zoom crosses as a float. GetCaptureMaxZoomLevel gives the upper bound to check against.
        /// </summary>
        bool IsCaptureZoomLevelSupported(float zoomLevel);
        float GetCaptureZoomLevel();
        void SetCaptureZoomLevel(float newZoomLevel);
        float GetCaptureMaxZoomLevel();
        bool IsCaptureFlashModeSupported(int flashMode);
        int GetCaptureFlashMode();
        void SetCaptureFlashMode(int newFlashMode);
        bool IsFocusAtPointOfInterestSupported();
        /// <summary>
        /// The point of interest is passed as two floats, x then y.
        /// </summary>
        void FocusAtPointOfInterest(float pointOfInterestX, float pointOfInterestY);
        bool IsExposeAtPointOfInterestSupported();
        /// <summary>
        /// Unlike FocusAtPointOfInterest, this call also sets a mode, passed as an int.
        /// </summary>
        void ExposeAtPointOfInterest(float pointOfInterestX, float pointOfInterestY, int exposureMode);
        void EnableCamera2(bool enabled);
        void SetCamera2SupportLevel(int camera2SupportLevel);
    }

    /// <summary>
    /// What the platform bridge calls back on the SDK component.
    /// </summary>
    internal interface IBelledexSDK
    {
        /// <summary>
        /// Called by the platform layer once the check started by IsArBridgeEnabled has an answer.
        /// </summary>
        void OnArBridgeEnabledCheckFinished(ArBridgeAvailability arBridgeAvailability);
    }
}
