/*
 * Tests plugins registered with the SDK: input plugins that push their own camera frames, observer
 * plugins that receive the SDK's frames, and the errors raised when a plugin is misused. AddPlugin
 * routes every plugin's OnPluginError into _pluginErrors as "name:code", so a test can check which
 * plugins failed and in what order. Frames come from unmanaged 16-byte buffers filled with one
 * value, which lets assertions tell frames apart by their first byte.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelledexNative;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Belledex.Tests
{
    public class PluginTests : SceneTest
    {
        /// <summary>
        /// xUnit builds a new test class instance per test, so this list starts empty in each test.
        /// </summary>
        private readonly List<string> _pluginErrors = new List<string>();

        private Plugin AddPlugin(string identifier, bool hasInputModule, bool requestsCameraFrameRendering = false)
        {
            var plugin = new GameObject(identifier).AddComponent<Plugin>();
            plugin.Identifier = identifier;
            plugin.HasInputModule = hasInputModule;
            plugin.RequestsCameraFrameRendering = requestsCameraFrameRendering;
            plugin.OnPluginError.AddListener(e => _pluginErrors.Add(plugin.name + ":" + e.Code));
            return plugin;
        }

        /// <summary>
        /// A 2x2 frame of one plane, every byte of it the given value.
        /// </summary>
        private static CameraFrame Frame(long id, FrameColorSpace colorSpace, IntPtr pixels, Matrix? pose = null)
        {
            var metadata = new ColorCameraFrameMetadata { Width = 2, Height = 2, ColorSpace = colorSpace };
            var planes = new List<CameraFramePlane> { new CameraFramePlane { Data = pixels } };
            // The constructor taking a pose is used only when one is given.
            return pose.HasValue ? new CameraFrame(id, 1000, metadata, planes, pose.Value) : new CameraFrame(id, 1000, metadata, planes);
        }

        private static IntPtr Pixels(byte value)
        {
            // 16 bytes hold a 2x2 RGBA frame at four bytes per pixel; the caller owns the buffer
            // and frees it with FreeHGlobal.
            var pixels = Marshal.AllocHGlobal(16);
            var bytes = new byte[16];
            Array.Fill(bytes, value);
            Marshal.Copy(bytes, 0, pixels, 16);
            return pixels;
        }

        [Fact]
        public void AnInputPluginFeedsItsFramesAndAnotherPluginReceivesTheSdksFrames()
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            var input = AddPlugin("input", true);
            var observer = AddPlugin("observer", false);
            var sdk = CreateSdk(s =>
            {
                s.ArBridge = ArBridgeProvider.Plugin;
                s.PluginArBridgeDrivesCameraPose = true;
                AddLivePreview(Picture(8, 6, 90));
            });
            new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
            var deviceCamera = new GameObject("Device Camera").AddComponent<DeviceCamera>();
            int opened = 0;
            deviceCamera.OnCameraOpened.AddListener(() => opened++);
            var frames = new List<(long Id, int Width, FrameColorSpace ColorSpace, byte FirstByte)>();
            observer.OnCameraFrameAvailable.AddListener(f => frames.Add((f.FrameId, f.ColorMetadata.Width, f.ColorMetadata.ColorSpace, Marshal.ReadByte(f.ColorData[0].Data))));
            // The processed frame id is -1 before any frame arrives.
            Assert.Equal(-1, input.GetProcessedFrameId());
            Engine.Step();

            Assert.Equal(new[] { "input", "observer" }, NativeBridge.Plugins.Keys);
            // While an input plugin is registered the device camera is not started.
            Assert.False(NativeBridge.CameraRunning);
            var pixels = Pixels(77);
            input.NotifyNewCameraFrame(Frame(42, FrameColorSpace.FrameColorSpaceRgba, pixels, NativeBridge.ToMatrix(Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.identity, Vector3.one))));
            Marshal.FreeHGlobal(pixels);
            Assert.Equal(42, NativeBridge.Plugins["input"].LastFrameId);
            Assert.Equal(42, input.GetProcessedFrameId());
            input.CameraToSurfaceAngle = 90;
            // After the second set, only 0.005 away, the native side still holds 90.
            input.CameraToSurfaceAngle = 90.005f;
            Assert.Equal(90, NativeBridge.CameraToSurfaceAngle);
            Engine.Step();
            // PluginArBridgeDrivesCameraPose lets the frame's pose move the AR camera to (1, 2,
            // 3).
            AssertNear(new Vector3(1, 2, 3), sdk.ARCamera.transform.position);
            // While the input plugin feeds frames nothing is drawn and the observer gets no
            // frames.
            Assert.Empty(Graphics.Drawn);
            Assert.Empty(frames);

            // Once the input plugin is gone the device camera opens once and the observer gets SDK
            // frames: frames[1] is frame 2, 8 wide from the preview picture, first byte 90.
            UnityEngine.Object.Destroy(input.gameObject);
            Engine.Step(3);
            Assert.False(NativeBridge.Plugins.ContainsKey("input"));
            Assert.Equal(1, opened);
            Assert.Equal((2L, 8, FrameColorSpace.FrameColorSpaceRgba, (byte)90), frames[1]);

            int released = 0;
            // A new input plugin that requests camera frame rendering makes the SDK release its
            // camera, and the image drawn is shade 77, the frame the destroyed plugin sent.
            var late = AddPlugin("late", true, true);
            late.OnCameraReleased.AddListener(() => released++);
            Engine.Step(2);
            Assert.Equal(1, released);
            Assert.False(NativeBridge.CameraRunning);
            var drawn = Assert.Single(Graphics.Drawn);
            Assert.Equal(77, Shade(drawn.Texture));
            Assert.Empty(_pluginErrors);
        }

        [Fact]
        public void APluginDestroyedWhileTheSdkWaitsForItsRenderingIsForgotten()
        {
            // On iOS with OpenGL ES 3, destroying the only input plugin at once leaves no input
            // plugins and the device camera running.
            Engine.SetPlatform(RuntimePlatform.IPhonePlayer);
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLES3;
            var sdk = CreateSdk();
            new GameObject("Device Camera").AddComponent<DeviceCamera>();
            var plugin = AddPlugin("input", true);
            Engine.Step();

            UnityEngine.Object.DestroyImmediate(plugin.gameObject);
            Engine.Step();

            Assert.False(sdk.PluginManager.HasPluginsWithInputModule());
            Assert.True(NativeBridge.CameraRunning);
        }

        [Fact]
        public void MisusesOfAPluginReportTheirErrorsAndTheFirstPluginOfAnIdentifierHearsOfIt()
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            var sdk = CreateSdk(s => AddLivePreview());
            var unnamed = AddPlugin("", true);
            var twin = AddPlugin("twin", false, true);
            var secondTwin = AddPlugin("twin", true);
            secondTwin.name = "second twin";
            var early = AddPlugin("early", true);
            // This frame is sent before any step.
            early.NotifyNewCameraFrame(Frame(1, FrameColorSpace.FrameColorSpaceRgba, IntPtr.Zero));
            Engine.Step();

            // Only an input module's request for the camera image counts.
            Assert.False(sdk.IsCameraFrameRenderingEnabled);
            twin.NotifyNewCameraFrame(Frame(2, FrameColorSpace.FrameColorSpaceRgba, IntPtr.Zero));
            twin.CameraToSurfaceAngle = 90;
            // Identifier, HasInputModule and RequestsCameraFrameRendering keep their first values
            // after initialization, as the assertion below shows.
            twin.Identifier = "other";
            twin.HasInputModule = true;
            twin.RequestsCameraFrameRendering = false;
            // InvertFrame with a YUV frame only logs a message naming the identifier twin.
            secondTwin.InvertFrame = true;
            secondTwin.NotifyNewCameraFrame(Frame(3, FrameColorSpace.FrameColorSpaceYuv420, IntPtr.Zero));

            // early:10002 follows the frame sent before the first step, :10001 the empty
            // identifier and twin:4001 the repeated identifier, reported to the first twin.
            Assert.Equal(new[] { "early:10002", ":10001", "twin:4001", "twin:10003" }, _pluginErrors);
            Assert.Equal(("twin", false, true), (twin.Identifier, twin.HasInputModule, twin.RequestsCameraFrameRendering));
            Assert.Contains("CameraToSurfaceAngle should only be set when the Plugin has an Input Module!", Errors);
            Assert.Contains("Cannot assign to the Identifier field of a Plugin after it was initialized!", Errors);
            Assert.Contains(Logs, l => l.Message == "Live Preview can only display RGBA frames when using Input Plugins!");
            Assert.Contains(Logs, l => l.Message == "InvertFrame option selected on plugin twin, but a non-RGBA frame was sent. This is not supported!");
        }
    }
}
