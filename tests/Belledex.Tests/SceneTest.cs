using System;
using System.Collections.Generic;
using System.Linq;
using Belledex;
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

        protected SceneTest()
        {
            Engine.Restart();
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            Engine.Restart();
            Application.logMessageReceived -= OnLog;
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            Logs.Add((message, type));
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
