using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Belledex;
using BelledexNative;
using UnityEngine;
using Xunit;

// The engine and the bridges are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belledex.Tests
{
    /// <summary>
    /// Plays the host: each test builds its scene in code, steps frames and reads what the
    /// components report; the engine starts afresh before and after each test.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly List<(string Message, LogType Type)> Logs = new List<(string, LogType)>();

        private readonly string _temporaryDirectory = Path.Combine(Path.GetTempPath(), "belledex-tests-" + Guid.NewGuid());

        protected SceneTest()
        {
            Engine.Restart();
            NativeBridge.Reset();
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Engine.Restart();
            NativeBridge.Reset();
            Application.logMessageReceived -= OnLog;
            if (Directory.Exists(_temporaryDirectory))
            {
                Directory.Delete(_temporaryDirectory, true);
            }
            // A script that threw is a fault, whatever the test checked.
            Assert.DoesNotContain(Logs, l => l.Type == LogType.Exception);
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            Logs.Add((message, type));
        }

        protected static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + ", got " + actual);
        }

        protected IEnumerable<string> Errors => Logs.Where(l => l.Type == LogType.Error || l.Type == LogType.Exception).Select(l => l.Message);

        protected static BelledexSDK CreateSdk(Action<BelledexSDK> setUp = null)
        {
            var arCamera = new GameObject("ARCamera").AddComponent<Camera>();
            var sdkObject = new GameObject("BelledexSDK");
            var sdk = sdkObject.AddComponent<BelledexSDK>();
            sdk.ARCamera = arCamera;
            sdk.AROrigin = new GameObject("AROrigin").transform;
            setUp?.Invoke(sdk);
            return sdk;
        }

        /// <summary>
        /// Puts an (empty) target collection file into the application's StreamingAssets: a
        /// folder in the editor, an entry of the application's archive on Android.
        /// </summary>
        protected void ProvideStreamingAsset(string file)
        {
            Directory.CreateDirectory(_temporaryDirectory);
            Application.dataPath = _temporaryDirectory;
            if (Application.platform == RuntimePlatform.Android)
            {
                Application.dataPath = Path.Combine(_temporaryDirectory, "application.apk");
                using (var archive = ZipFile.Open(Application.dataPath, ZipArchiveMode.Update))
                {
                    archive.CreateEntry("assets/" + file);
                }
                return;
            }
            Directory.CreateDirectory(Path.Combine(_temporaryDirectory, "StreamingAssets"));
            File.WriteAllBytes(Path.Combine(_temporaryDirectory, "StreamingAssets", file), new byte[0]);
        }

        /// <summary>
        /// The SDK with an image tracker on the target collection "targets.wtc".
        /// </summary>
        protected ImageTracker CreateImageTrackingScene(Action<BelledexSDK> setUp = null)
        {
            ProvideStreamingAsset("targets.wtc");
            CreateSdk(sdk =>
            {
                AddLivePreviewInTheEditor(sdk);
                setUp?.Invoke(sdk);
            });
            var tracker = AddTracker<ImageTracker>();
            tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = "targets.wtc" };
            return tracker;
        }

        protected static SeenTarget See(string name, Vector3 position, long id = 0)
        {
            var target = new SeenTarget { Name = name, Id = id, Pose = Matrix4x4.TRS(position, Quaternion.Euler(0, 30, 0), Vector3.one) };
            NativeBridge.SeenTargets.Add(target);
            return target;
        }

        /// <summary>
        /// The red value of a texture's first pixel, read back as a Unity script reads a
        /// render texture.
        /// </summary>
        protected static int Shade(Texture texture)
        {
            var copy = new Texture2D(texture.width, texture.height);
            RenderTexture.active = (RenderTexture)texture;
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            RenderTexture.active = null;
            return copy.GetPixels32()[0].r;
        }

        protected static Texture2D Picture(int width, int height, byte shade = 128)
        {
            var picture = new Texture2D(width, height);
            picture.SetPixels32(Enumerable.Repeat(new Color32(shade, shade, shade, 255), width * height).ToArray());
            return picture;
        }

        /// <summary>
        /// A Live Preview showing a still picture, so that the editor runs on the native bridges.
        /// </summary>
        protected static LivePreview AddLivePreview(Texture2D picture = null)
        {
            var livePreview = new GameObject("LivePreview").AddComponent<LivePreview>();
            livePreview.LivePreviewMode = LivePreviewMode.StaticImage;
            livePreview.StaticImage = picture ?? Picture(8, 6);
            return livePreview;
        }

        /// <summary>
        /// In the editor the native bridges serve only a scene with a Live Preview.
        /// </summary>
        protected static void AddLivePreviewInTheEditor(BelledexSDK sdk)
        {
            if (Application.isEditor)
            {
                AddLivePreview();
            }
        }

        protected static T AddTracker<T>(string name = "Tracker") where T : Tracker
        {
            return new GameObject(name).AddComponent<T>();
        }

        protected static T AddTrackable<T>(Tracker tracker, string pattern) where T : Trackable
        {
            var trackableObject = new GameObject(pattern);
            trackableObject.transform.SetParent(tracker.transform);
            var trackable = trackableObject.AddComponent<T>();
            trackable.TargetPattern = pattern;
            return trackable;
        }
    }
}
