/*
 * Tests that DeviceCamera settings reach NativeBridge and read back on Android and iPhone, and
 * that misuses report numeric codes through OnCameraError. CreateCameraScene builds the SDK, a
 * CameraFrameRenderer and a DeviceCamera. It also routes every error code into _cameraErrors,
 * which each test compares with an expected sequence.
 */
using System.Collections.Generic;
using BelledexNative;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class DeviceCameraTests : SceneTest
    {
        /// <summary>
        /// Error codes in arrival order; the second test clears this list when it rebuilds the
        /// scene, so only the new scene's codes are compared.
        /// </summary>
        private readonly List<int> _cameraErrors = new List<int>();

        private DeviceCamera CreateCameraScene()
        {
            CreateSdk();
            new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
            var deviceCamera = new GameObject("Device Camera").AddComponent<DeviceCamera>();
            deviceCamera.OnCameraError.AddListener(e => _cameraErrors.Add(e.Code));
            return deviceCamera;
        }

        [Theory]
        [InlineData(RuntimePlatform.Android)]
        [InlineData(RuntimePlatform.IPhonePlayer)]
        public void TheDeviceCameraPassesEachSettingToTheNativeSideAndReadsItBack(RuntimePlatform platform)
        {
            Engine.SetPlatform(platform);
            var deviceCamera = CreateCameraScene();
            // These are set before any step. After two steps the camera has opened exactly once
            // and the bridge holds these values, with Camera2 on and the back camera, neither of
            // which the test sets.
            deviceCamera.DesiredCameraResolution = CaptureDeviceResolution.HD_1280x720;
            deviceCamera.DesiredCameraFramerate = CaptureDeviceFramerate.Framerate_60;
            deviceCamera.Camera2SupportLevel = Camera2SupportLevel.Limited;
            int opened = 0;
            deviceCamera.OnCameraOpened.AddListener(() => opened++);
            Engine.Step(2);

            Assert.Equal(1, opened);
            Assert.True(NativeBridge.CameraRunning);
            Assert.Equal((CaptureDeviceResolution.HD_1280x720, CaptureDeviceFramerate.Framerate_60), (NativeBridge.Resolution, NativeBridge.Framerate));
            Assert.Equal((true, Camera2SupportLevel.Limited, CaptureDevicePosition.Back), (NativeBridge.Camera2Enabled, NativeBridge.Camera2SupportLevel, NativeBridge.DevicePosition));

            var sceneRenderer = Object.FindObjectOfType<BelledexSDK>().ARCamera.GetComponent<SceneRenderer>();
            Assert.False(sceneRenderer.FlipHorizontal);
            // Switching to the front camera reaches the bridge at once and makes the scene
            // renderer mirror the picture and invert culling.
            deviceCamera.DevicePosition = CaptureDevicePosition.Front;
            Assert.Equal(CaptureDevicePosition.Front, NativeBridge.DevicePosition);
            Assert.True(sceneRenderer.InvertCulling && sceneRenderer.FlipHorizontal);

            deviceCamera.FocusMode = CaptureFocusMode.Locked;
            deviceCamera.ManualFocusDistance = 0.4f;
            deviceCamera.ExposureMode = CaptureExposureMode.Locked;
            deviceCamera.ZoomLevel = 2;
            deviceCamera.FlashMode = CaptureFlashMode.On;
            deviceCamera.FocusAtPointOfInterest(new Vector2(0.2f, 0.3f));
            deviceCamera.ExposeAtPointOfInterest(new Vector2(0.5f, 0.6f), CaptureExposureMode.ContinuousAutoExpose);
            // Each setting reads back from the camera or from the bridge. Exposing at a point of
            // interest also switches ExposureMode from Locked to the mode passed in.
            Assert.Equal(CaptureFocusMode.Locked, deviceCamera.FocusMode);
            Assert.Equal(0.4f, NativeBridge.ManualFocusDistance);
            Assert.Equal((2f, 4f), (deviceCamera.ZoomLevel, deviceCamera.MaxZoomLevel));
            Assert.Equal(CaptureFlashMode.On, deviceCamera.FlashMode);
            Assert.Equal((0.2f, 0.3f), (NativeBridge.FocusPointOfInterest.Value.x, NativeBridge.FocusPointOfInterest.Value.y));
            Assert.Equal(0.6f, NativeBridge.ExposurePointOfInterest.Value.y);
            Assert.Equal(CaptureExposureMode.ContinuousAutoExpose, deviceCamera.ExposureMode);

            // Narrowing the bridge's supported flash modes to Off makes On unsupported, although
            // On was set and read back above.
            NativeBridge.SupportedFlashModes = new List<CaptureFlashMode> { CaptureFlashMode.Off };
            Assert.False(deviceCamera.IsFlashModeSupported(CaptureFlashMode.On));
            Assert.True(deviceCamera.IsFocusModeSupported(CaptureFocusMode.AutoFocus));
            Assert.False(deviceCamera.IsExposureModeSupported(CaptureExposureMode.Locked));
            Assert.False(deviceCamera.IsZoomLevelSupported(5));
            Assert.True(deviceCamera.IsManualFocusAvailable);
            Assert.True(deviceCamera.IsFocusAtPointOfInterestSupported);
            Assert.False(deviceCamera.IsExposeAtPointOfInterestSupported);
            // The auto focus restriction is set and checked on iPhone only.
            if (platform == RuntimePlatform.IPhonePlayer)
            {
                deviceCamera.AutoFocusRestriction = CaptureAutoFocusRestriction.Near;
                Assert.Equal(CaptureAutoFocusRestriction.Near, deviceCamera.AutoFocusRestriction);
                Assert.True(deviceCamera.IsAutoFocusRestrictionSupported);
            }
            Assert.Empty(_cameraErrors);
        }

        [Fact]
        public void MisusesOfTheDeviceCameraReportTheirErrorCodes()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var deviceCamera = CreateCameraScene();
            deviceCamera.FlashMode = CaptureFlashMode.On;
            Assert.Equal(CaptureFlashMode.On, NativeBridge.FlashMode);
            Engine.Step();

            // These ten calls, made after the first step, give the eight codes asserted below in
            // that order. The bridge's manual focus distance stays 0, yet the component keeps the
            // last resolution and EnableCamera2 value it was given.
            deviceCamera.ManualFocusDistance = 0.5f;
            deviceCamera.FocusMode = CaptureFocusMode.Locked;
            deviceCamera.ManualFocusDistance = 1.5f;
            deviceCamera.AutoFocusRestriction = CaptureAutoFocusRestriction.Far;
            deviceCamera.DesiredCameraResolution = CaptureDeviceResolution.FullHD_1920x1080;
            deviceCamera.DesiredCameraFramerate = CaptureDeviceFramerate.Framerate_60;
            deviceCamera.EnableCamera2 = false;
            deviceCamera.Camera2SupportLevel = Camera2SupportLevel.Legacy;
            deviceCamera.DesiredCameraResolution = CaptureDeviceResolution.SD_640x480;
            deviceCamera.EnableCamera2 = true;

            Assert.Equal(new[] { 11005, 11001, 11003, 11004, 11006, 11006, 11006, 11006 }, _cameraErrors);
            Assert.Equal(0f, NativeBridge.ManualFocusDistance);
            Assert.Equal((CaptureDeviceResolution.SD_640x480, true), (deviceCamera.DesiredCameraResolution, deviceCamera.EnableCamera2));

            // This is a fresh scene with Camera2 disabled before the first step. Locking focus and
            // then setting a distance gives 11001 alone, and the distance again does not reach the
            // bridge.
            Engine.UnloadScene();
            _cameraErrors.Clear();
            deviceCamera = CreateCameraScene();
            deviceCamera.EnableCamera2 = false;
            Engine.Step();
            deviceCamera.FocusMode = CaptureFocusMode.Locked;
            deviceCamera.ManualFocusDistance = 0.5f;
            Assert.Equal(new[] { 11001 }, _cameraErrors);
            Assert.Equal(0f, NativeBridge.ManualFocusDistance);
        }
    }
}
