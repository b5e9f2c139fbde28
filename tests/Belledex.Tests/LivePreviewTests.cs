/*
 * Drives a simulated engine through scenes holding a LivePreview, a CameraFrameRenderer and a
 * DeviceCamera, stepping frames with Engine.Step and reading what reached the native side through
 * NativeBridge. Each test sets the platform and registers fake webcams and pictures before
 * building the SDK, so the preview has its sources when the first step runs. The last argument of
 * Picture is what Shade later reads back, so a shade in an assertion tells which picture was sent
 * or drawn. Errors, Logs and Graphics.Drawn gather what the code reported or drew during the
 * steps, and the assertions read them after each step.
 */
using System.Collections.Generic;
using BelledexNative;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;
using Xunit;

namespace Belledex.Tests
{
    public class LivePreviewTests : SceneTest
    {
        /// <summary>
        /// Adds the LivePreview inside the CreateSdk callback, so the preview and its mode exist
        /// when the SDK starts. The lambda captures the local and it is returned afterwards, which
        /// leaves it null if the callback never runs.
        /// </summary>
        private LivePreview CreateLivePreviewScene(LivePreviewMode mode)
        {
            LivePreview livePreview = null;
            CreateSdk(sdk =>
            {
                livePreview = new GameObject("Live Preview").AddComponent<LivePreview>();
                livePreview.LivePreviewMode = mode;
            });
            return livePreview;
        }

        [Theory]
        [InlineData(RuntimePlatform.WindowsEditor)]
        [InlineData(RuntimePlatform.OSXEditor)]
        public void TheLivePreviewSendsItsPictureWebcamOrRemoteCameraToTheNativeSide(RuntimePlatform platform)
        {
            Engine.SetPlatform(platform);
            WebCamTexture.AddDevice("Front webcam", true, Picture(4, 3, 20));
            WebCamTexture.AddDevice("Desk webcam", false, Picture(4, 3, 30));
            // The static image is 8x6 while both webcams are 4x3, so the width and height checks
            // below tell which source went out.
            var livePreview = CreateLivePreviewScene(LivePreviewMode.StaticImage);
            livePreview.StaticImage = Picture(8, 6, 10);

            Engine.Step(3);
            // One input frame goes out per step, so three steps give three frames and render frame
            // id 3.
            Assert.Equal((3, 3L), (NativeBridge.InputFrames, NativeBridge.RenderFrameId));
            // Width 8 and height 6 come from the static image, and 58 is the field of view the
            // test expects from the preview.
            Assert.Equal((58f, 8u, 6u), (NativeBridge.Fov, NativeBridge.FrameWidth, NativeBridge.FrameHeight));
            Assert.Equal(10, Shade(NativeBridge.RenderTexture));

            // With no image an error is logged and nothing is sent, so the count stays at 3.
            livePreview.StaticImage = null;
            Engine.Step();
            Assert.Equal(3, NativeBridge.InputFrames);
            Assert.Contains("Invalid live preview texture.", Errors);

            livePreview.LivePreviewMode = LivePreviewMode.WebCam;
            livePreview.WebCamName = "Desk webcam";
            Engine.Step();
            // The desk webcam (shade 30) is picked by its name rather than the front one, and
            // sending resumes with frame 4.
            Assert.Equal((4, 30), (NativeBridge.InputFrames, Shade(NativeBridge.RenderTexture)));
            // Choosing the webcam again closes it first, so that it can open again.
            livePreview.WebCamName = "Desk webcam";
            Engine.Step();
            Assert.Equal(5, NativeBridge.InputFrames);
            // An unknown webcam name only leads to the error checked below.
            livePreview.WebCamName = "Phone";
            Engine.Step();
            Assert.Contains("Cannot find any webcams named 'Phone'!", Errors);

            livePreview.LivePreviewMode = LivePreviewMode.RemoteCamera;
            livePreview.RemoteCameraPosition = CaptureDevicePosition.Front;
            // Only a back-facing remote device exists while Front is asked for, so two steps send
            // nothing, though the bridge already uses the remote and has no device rotation yet.
            WebCamTexture.AddDevice("Remote back", false, Picture(4, 3, 40));
            int sent = NativeBridge.InputFrames;
            Engine.Step(2);
            Assert.Equal(sent, NativeBridge.InputFrames);
            Assert.True(NativeBridge.IsUsingRemote);
            Assert.Null(NativeBridge.DeviceRotation);

            // Once a front-facing remote device appears, its frame (shade 50) goes out on the next
            // step together with a 16-value device rotation read after the gyro is turned 90
            // degrees about z.
            WebCamTexture.AddDevice("Remote front", true, Picture(64, 64, 50));
            Input.gyro.attitude = Quaternion.Euler(0, 0, 90);
            Engine.Step();
            Assert.Equal((sent + 1, 50), (NativeBridge.InputFrames, Shade(NativeBridge.RenderTexture)));
            Assert.Equal(16, NativeBridge.DeviceRotation.Length);
        }

        /// <summary>
        /// Records GL.invertCulling while its own camera renders, on both paths: Unity calls
        /// OnPostRender under the built-in pipeline, and the endCameraRendering handler, filtered
        /// to this object's camera, calls it under a render pipeline. A null value means no render
        /// of this camera was seen.
        /// </summary>
        private class CullingProbe : MonoBehaviour
        {
            public bool? InvertedDuringRender;

            private void Awake()
            {
                RenderPipelineManager.endCameraRendering += (context, camera) =>
                {
                    if (camera.gameObject == gameObject)
                    {
                        OnPostRender();
                    }
                };
            }

            private void OnPostRender()
            {
                InvertedDuringRender = GL.invertCulling;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheCameraImageIsDrawnBehindAMirroredScene(bool renderPipeline)
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            // A render pipeline asset moves rendering onto the endCameraRendering path and, per
            // the assertion below, leaves the AR camera clearing to Skybox rather than Depth.
            GraphicsSettings.renderPipelineAsset = renderPipeline ? ScriptableObject.CreateInstance<RenderPipelineAsset>() : null;
            WebCamTexture.AddDevice("Webcam", false, Picture(4, 3));
            CreateLivePreviewScene(LivePreviewMode.WebCam);
            var arCamera = Object.FindObjectOfType<BelledexSDK>().ARCamera;
            // Orthographic and depth 5 are set so the test can see the SDK switch to perspective
            // with a log and put the background camera just below it at depth 4.
            arCamera.orthographic = true;
            arCamera.depth = 5;
            var probe = arCamera.gameObject.AddComponent<CullingProbe>();
            var background = new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
            new GameObject("Device Camera").AddComponent<DeviceCamera>();
            var tracker = AddTracker<ImageTracker>();
            tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = "targets.wtc" };
            AddTrackable<ImageTrackable>(tracker, "*");

            Engine.Step(3);

            var camera = background.GetComponent<Camera>();
            // Culling mask 0 means the background camera draws no scene objects, and depth 4 makes
            // it render before the AR camera at 5.
            Assert.Equal((4f, 0), (camera.depth, camera.cullingMask));
            Assert.Equal(renderPipeline ? CameraClearFlags.Skybox : CameraClearFlags.Depth, arCamera.clearFlags);
            Assert.False(arCamera.orthographic);
            Assert.Contains(Logs, l => l.Message.StartsWith("ARCamera needs to be set to perspective"));
            // The camera image is drawn once, over the whole default 1280x720 screen, with the
            // very texture that went to the native side.
            var drawn = Assert.Single(Graphics.Drawn);
            Assert.Same(NativeBridge.RenderTexture, drawn.Texture);
            Assert.Equal(new Rect(0, 0, 1280, 720), drawn.ScreenRect);
            // Culling is inverted only during the AR camera's render and restored afterwards, and
            // the negative m00 shows the projection mirrors x.
            Assert.True(probe.InvertedDuringRender);
            Assert.False(GL.invertCulling);
            Assert.Equal(58f, arCamera.fieldOfView);
            Assert.True(arCamera.projectionMatrix.m00 < 0);

            // A new screen width reaches the native surface size on the next step.
            Screen.width = 1000;
            Engine.Step();
            Assert.Equal((1000u, 720u), (NativeBridge.SurfaceWidth, NativeBridge.SurfaceHeight));

            // With the SceneRenderer and background gone, the probe records culling as not
            // inverted and nothing is drawn.
            Object.Destroy(Object.FindObjectOfType<SceneRenderer>());
            Object.Destroy(background);
            Engine.Step(2);
            Assert.False(probe.InvertedDuringRender);
            Assert.Empty(Graphics.Drawn);
        }

        [Fact]
        public void WithoutAnArCameraTheCameraImageIsNotDrawnAndNoCameraIsHandled()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            GraphicsSettings.renderPipelineAsset = ScriptableObject.CreateInstance<RenderPipelineAsset>();
            // The callback clears ARCamera, so the renderer has no camera to draw behind, logs an
            // error and disables itself.
            CreateSdk(s => s.ARCamera = null);
            var background = new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
            new GameObject("Device Camera").AddComponent<DeviceCamera>();

            Engine.Step(2);

            Assert.Contains("No ARCamera assigned to the BelledexSDK script, but CameraFrameRenderer is present!", Errors);
            Assert.False(background.enabled);
            Assert.Empty(Graphics.Drawn);
        }

        [Fact]
        public void WithoutADeviceCameraTheSdkStartsAndTheLivePreviewIsDrawn()
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            // No DeviceCamera is added, yet the SDK initializes and the preview picture (shade 90)
            // is what gets drawn.
            var sdk = CreateSdk(s => AddLivePreview(Picture(8, 6, 90)));
            new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();

            Engine.Step(2);

            Assert.True(sdk.Initialized);
            Assert.Equal(90, Shade(Assert.Single(Graphics.Drawn).Texture));
        }

        [Fact]
        public void TheRingBufferKeepsTheLastFiveFramesByIdAndNoEmptySlotMatches()
        {
            var buffer = new RingBuffer();
            buffer.AddTexture(1, Picture(2, 2, 1));
            // Before SetSize the buffer stores nothing, so adding gives no latest texture.
            Assert.Null(buffer.GetLatestTexture());

            buffer.SetSize(2, 2);
            // After SetSize every slot is empty, yet asking for id 0 returns null, so an empty
            // slot never matches id 0.
            Assert.Null(buffer.GetTexture(0));
            buffer.AddTexture(0, Picture(2, 2, 0));
            Assert.Equal(0, Shade(buffer.GetTexture(0)));
            // Ids 0 to 6 into five slots keep 2 to 6: lookups for 0 and 1 miss, 2 is still found
            // and 6 is the latest.
            for (ulong id = 1; id < 7; id++)
            {
                buffer.AddTexture(id, Picture(2, 2, (byte)id));
            }

            Assert.Null(buffer.GetTexture(0));
            Assert.Null(buffer.GetTexture(1));
            Assert.Equal(2, Shade(buffer.GetTexture(2)));
            Assert.Equal(6, Shade(buffer.GetLatestTexture()));
        }

        [Fact]
        public void SetGLScalesTheFeedToFillTheScreenAndMirrorsAMirroredWebcam()
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            WebCamTexture.AddDevice("Webcam", false, Picture(4, 3));
            var livePreview = CreateLivePreviewScene(LivePreviewMode.WebCam);
            new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
            new GameObject("Device Camera").AddComponent<DeviceCamera>();

            // Where the feed's pixel (0, 0) lands on the screen, which spans -1 to 1.
            Vector2 Corner()
            {
                var corner = Graphics.Drawn[0].Matrix.MultiplyPoint3x4(Vector3.zero);
                return new Vector2(corner.x, corner.y);
            }

            // Compares both coordinates with Mathf.Approximately and puts the actual corner in the
            // failure message.
            void AssertCorner(float x, float y)
            {
                Assert.True(Mathf.Approximately(x, Corner().x) && Mathf.Approximately(y, Corner().y), Corner().x + ", " + Corner().y);
            }

            Engine.Step(2);
            var sceneRenderer = Object.FindObjectOfType<SceneRenderer>();
            // A 16:9 screen is wider than the 4:3 feed: the height grows by (16/9)/(4/3).
            AssertCorner(1, 4 / 3f);
            // With WebCamIsMirrored left at its default the SceneRenderer flips horizontally,
            // which is why pixel (0, 0) sits at x = 1 above.
            Assert.True(sceneRenderer.FlipHorizontal);

            livePreview.WebCamIsMirrored = false;
            // Width 540 over the height of 720 makes the 3:4 screen; unmirrored, pixel (0, 0)
            // moves to the left edge, at x = -16/9.
            Screen.width = 540;
            Engine.Step();
            // A 3:4 screen is thinner: the width grows by (4/3)/(3/4).
            AssertCorner(-16 / 9f, 1);
            Assert.False(sceneRenderer.FlipHorizontal);
        }

        [Fact]
        public void AVideoClipGoesOutAFrameAtATimeAndItsPlayerGoesWhenTheModeChanges()
        {
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            // Without looping the three frames 50, 60 and 70 go out one per step, the last one
            // repeats, and playback then counts as stopped.
            var livePreview = CreateLivePreviewScene(LivePreviewMode.VideoClip);
            livePreview.VideoClip = new VideoClip(Picture(4, 3, 50), Picture(4, 3, 60), Picture(4, 3, 70));
            livePreview.VideoLoop = false;
            var shades = new List<int>();
            void StepAndRead(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    Engine.Step();
                    shades.Add(Shade(NativeBridge.RenderTexture));
                }
            }

            Engine.Step(2);
            StepAndRead(4);
            Assert.Equal(new[] { 50, 60, 70, 70 }, shades);
            Assert.False(livePreview.VideoIsPlaying());
            Assert.Equal((4, 4, 0), (Texture2D.blackTexture.width, Texture2D.blackTexture.height, (int)Texture2D.blackTexture.GetPixels32()[0].r));

            livePreview.VideoLoop = true;
            livePreview.VideoSpeed = 2;
            // Looping and speed set on the preview show up on the VideoPlayer it created.
            Engine.Step();
            var player = Object.FindObjectOfType<VideoPlayer>();
            Assert.True(player.isLooping && player.playbackSpeed == 2 && livePreview.VideoIsPlaying());
            // Paused and reset, the reads show 50 twice; the two VideoStep calls then leave 60,
            // and playing again gives 60 and then 70.
            livePreview.VideoPlayOrPause();
            livePreview.VideoReset();
            shades.Clear();
            StepAndRead(2);
            livePreview.VideoStep();
            livePreview.VideoStep();
            StepAndRead(1);
            livePreview.VideoPlayOrPause();
            StepAndRead(2);
            Assert.Equal(new[] { 50, 50, 60, 60, 70 }, shades);

            // Leaving video mode destroys the VideoPlayer, which Unity's overloaded == then
            // reports as null.
            livePreview.LivePreviewMode = LivePreviewMode.StaticImage;
            livePreview.StaticImage = Picture(4, 3, 10);
            shades.Clear();
            StepAndRead(3);
            Assert.Equal(new[] { 10, 10, 10 }, shades);
            Assert.True(player == null);
        }
    }
}
