using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class SdkTests : SceneTest
    {
        [Fact]
        public void OnAnUnsupportedPlatformTheFallbackBridgeReportsItsTestTarget()
        {
            var sdk = CreateSdk();
            bool initialized = false;
            sdk.OnSDKInitialized.AddListener(() => initialized = true);
            var tracker = AddTracker<ImageTracker>();
            tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = "targets.wtc" };
            var test = AddTrackable<ImageTrackable>(tracker, "Test*");
            var other = AddTrackable<ImageTrackable>(tracker, "Other");
            var recognized = new List<ImageTarget>();
            test.OnImageRecognized.AddListener(recognized.Add);
            other.OnImageRecognized.AddListener(recognized.Add);

            Engine.Step(3);

            Assert.True(initialized);
            Assert.Contains(Logs, l => l.Message == "The current platform (LinuxEditor) is not supported by the Belledex Unity Plugin");
            var target = Assert.Single(recognized);
            Assert.Equal("TestImageTarget", target.Name);
            Assert.Equal("TestImageTarget_0", target.Drawable.name);
            Assert.True(target.Drawable.transform.parent == sdk.AROrigin);
        }
    }
}
