/*
 * Tests image tracking: targets the bridge reports as seen reach the trackables whose name
 * patterns match, within the tracker's limit on concurrent targets. They are then lost, found
 * again and cleaned up. Further tests cover loading errors arriving as chains and being logged
 * unless switched off, and patterns matching whole names. They also cover physical heights
 * surviving a comma-decimal locale, a pose containing NaN being ignored, and native callbacks
 * waiting for an update. Each test sets the platform, builds a scene, registers listeners, steps
 * the engine and asserts on what they collected and on NativeBridge's state.
 */
using System.Collections.Generic;
using System.Globalization;
using BelledexNative;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class ImageTrackingTests : SceneTest
    {
        [Theory]
        [InlineData(RuntimePlatform.Android)]
        [InlineData(RuntimePlatform.WindowsEditor)]
        public void SeenTargetsReachTheTrackablesWhosePatternTheyMatch(RuntimePlatform platform)
        {
            Engine.SetPlatform(platform);
            var tracker = CreateImageTrackingScene();
            tracker.MaximumNumberOfConcurrentTrackableTargets = 3;
            var loaded = new List<string>();
            tracker.TargetCollectionResource.OnFinishLoading.AddListener(() => loaded.Add("collection"));
            tracker.OnTargetsLoaded.AddListener(() => loaded.Add("tracker"));
            var a = AddTrackable<ImageTrackable>(tracker, "a*");
            // With a prefab as Drawable, each target recognized by a gets a drawable under the AR
            // origin whose first child is a clone of the prefab.
            a.Drawable = new GameObject("Prefab");
            var b = AddTrackable<ImageTrackable>(tracker, "b?");
            var events = new List<string>();
            var targets = new Dictionary<string, ImageTarget>();
            a.OnImageRecognized.AddListener(t => { events.Add("a+" + t.Name); targets[t.Name] = t; });
            a.OnImageLost.AddListener(t => events.Add("a-" + t.Name));
            b.OnImageRecognized.AddListener(t => events.Add("b+" + t.Name));
            b.OnImageLost.AddListener(t => events.Add("b-" + t.Name));
            // The 7 given for a1 shows up in its drawable's name, a1_7.
            See("a1", new Vector3(1, 2, 3), 7);
            See("b12", Vector3.one);
            See("b1", Vector3.one);
            See("a2", new Vector3(0, 0, 4));

            Engine.Step(2);

            Assert.Equal(new[] { "collection", "tracker" }, loaded);
            // b12 matches no pattern; a2 is beyond the three targets tracked at once.
            Assert.Equal(new[] { "a+a1", "b+b1" }, events);
            var drawable = targets["a1"].Drawable;
            Assert.Equal("a1_7", drawable.name);
            Assert.True(drawable.transform.parent == Object.FindObjectOfType<BelledexSDK>().AROrigin);
            AssertNear(new Vector3(1, 2, 3), drawable.transform.position);
            Assert.Equal("Prefab(Clone)", drawable.transform.GetChild(0).name);

            // Dropping a1 from the seen list frees a place among the three, so one step loses a1,
            // recognizes a2 and destroys a1's drawable.
            NativeBridge.SeenTargets.RemoveAt(0);
            Engine.Step();
            Assert.Equal(new[] { "a+a1", "b+b1", "a-a1", "a+a2" }, events);
            Assert.True(drawable == null);

            events.Clear();
            // Disabling loses every tracked target, a2 before b1, and enabling finds them again in
            // the same order without a second targets-loaded event.
            tracker.enabled = false;
            Engine.Step();
            Assert.Equal(new[] { "a-a2", "b-b1" }, events);
            tracker.enabled = true;
            Engine.Step();
            Assert.Equal(new[] { "a-a2", "b-b1", "a+a2", "b+b1" }, events);
            Assert.Single(loaded, "tracker");

            // Destroying the tracker's object removes both the tracker and its target collection
            // from the bridge.
            Object.Destroy(tracker.gameObject);
            Engine.Step();
            Assert.Empty(NativeBridge.Trackers);
            Assert.Empty(NativeBridge.Collections);
        }

        [Fact]
        public void LoadingErrorsArriveAsAChainAndArePrintedUnlessThatIsSwitchedOff()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var tracker = CreateImageTrackingScene();
            // With UseCustomURL, the bridge receives the target path exactly as given.
            tracker.TargetCollectionResource.UseCustomURL = true;
            tracker.TargetCollectionResource.TargetPath = "https://example.invalid/targets.wtc";
            Error resourceError = null;
            Error trackerError = null;
            Error initializationError = null;
            tracker.TargetCollectionResource.OnErrorLoading.AddListener(e => resourceError = e);
            tracker.OnErrorLoadingTargets.AddListener(e => trackerError = e);
            tracker.OnInitializationError.AddListener(e => initializationError = e);

            Engine.Step();
            BelledexSDK.BelledexBridge.InstantiateImageTrackerWithTargetCollectionResource(tracker.TrackerId, null, 1, 0, 0, 99);
            Engine.Step();

            Assert.Equal("https://example.invalid/targets.wtc", NativeBridge.Collections[tracker.TargetCollectionResource.Identifier].Path);
            // The resource error 1001 wraps 1002 and the chain ends there; the tracker reports
            // 2002 for its targets and 2001 for initialization. The log prints the underlying
            // error indented beneath its parent.
            Assert.Equal((1001, "com.belledex.native", "The target collection could not be loaded."), (resourceError.Code, resourceError.Domain, resourceError.Message));
            Assert.Equal(1002, resourceError.UnderlyingError.Code);
            Assert.Null(resourceError.UnderlyingError.UnderlyingError);
            Assert.Equal(2002, trackerError.Code);
            Assert.Equal(2001, initializationError.Code);
            Assert.Contains(Errors, e => e.StartsWith("Target Collection Resource Failed") && e.Contains("    Underlying Error: \n        Error Code: 1002"));

            Engine.UnloadScene();
            Logs.Clear();
            // The scene is rebuilt with PrintErrorsToConsole off and a path that fails to load;
            // after two steps nothing about the failure is logged.
            CreateImageTrackingScene(sdk => sdk.PrintErrorsToConsole = false).TargetCollectionResource.TargetPath = "missing.wtc";
            Engine.Step(2);
            Assert.DoesNotContain(Errors, e => e.StartsWith("Target Collection Resource Failed"));
        }

        [Fact]
        public void TargetPatternsMatchWholeNamesWithWildcardsAndAlternatives()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var trackable = AddTrackable<ImageTrackable>(CreateImageTrackingScene(), "*");

            // Patterns match whole names only. A star takes anything, a question mark at most one
            // character, and a bar separates alternatives. A dot is no wildcard, so a.c misses
            // abc. A null name matches nothing, even under a star.
            bool Matches(string pattern, string name) => Trackable.GetRegexFromTargetPattern(pattern).IsMatch(name);

            Assert.True(Matches("*", "any name"));
            Assert.True(Matches("a?", "a"));
            Assert.True(Matches("a?", "ab"));
            Assert.False(Matches("a?", "abc"));
            Assert.True(Matches("a|b", "b"));
            Assert.False(Matches("a|b", "ab"));
            Assert.False(Matches("a.c", "abc"));
            Assert.True(trackable.IncludesTargetName("x"));
            Assert.False(trackable.IncludesTargetName(null));
        }

        [Fact]
        public void FullScaleDrawablesArePlacedByThePhysicalHeightsThatTravelToTheNativeSideAndBack()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var tracker = CreateImageTrackingScene();
            tracker.PhysicalTargetImageHeights = new Dictionary<string, float> { ["wide"] = 200, ["other"] = 50.5f };
            var trackable = AddTrackable<ImageTrackable>(tracker, "*");
            trackable.ScalingMode = ScalingMode.FullScale;
            ImageTarget target = null;
            trackable.OnImageRecognized.AddListener(t => target = t);
            See("wide", new Vector3(0, 0, 5)).Scale = new Vector3(2, 1, 1);
            // The device's locale writes a comma before the decimals.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";

            try
            {
                Engine.Step(2);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The heights read back from the bridge equal those set, 50.5 included, although the
            // comma locale was in force during the steps.
            Assert.Equal(tracker.PhysicalTargetImageHeights, NativeBridge.Trackers[tracker.TrackerId].PhysicalHeights);
            Assert.Equal(200, target.PhysicalTargetHeight);
            // 200 mm tall and twice as wide: 5 * 200 * 2 / 1000.
            AssertNear(new Vector3(0, 0, 2), target.Drawable.transform.position);
        }

        [Fact]
        public void AFrameWithABadModelViewMatrixChangesNothing()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var tracker = CreateImageTrackingScene();
            tracker.MaximumNumberOfConcurrentTrackableTargets = 2;
            var trackable = AddTrackable<ImageTrackable>(tracker, "*");
            var events = new List<string>();
            trackable.OnImageRecognized.AddListener(t => events.Add("+" + t.Name));
            trackable.OnImageLost.AddListener(t => events.Add("-" + t.Name));
            var a = See("a", new Vector3(1, 0, 0));
            Engine.Step(2);
            var drawable = Object.FindObjectOfType<BelledexSDK>().AROrigin.GetChild(0);

            // Room is left for two targets, so b would fit. Because a's pose holds a NaN in the
            // same frame, b is not recognized and a's drawable keeps its place.
            var pose = a.Pose;
            pose.m13 = float.NaN;
            a.Pose = pose;
            See("b", Vector3.one);
            Engine.Step();

            Assert.Equal(new[] { "+a" }, events);
            AssertNear(new Vector3(1, 0, 0), drawable.position);
        }

        [Fact]
        public void NativeCallbacksWaitForTheNextUpdateAndRunInTheOrderTheyCame()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            BelledexSDK sdk = null;
            // With UpdateMode.Explicit, a step alone runs no callbacks; ExplicitUpdate then
            // delivers the collection's callback before the tracker's.
            var tracker = CreateImageTrackingScene(s => { sdk = s; s.UpdateMode = UpdateMode.Explicit; });
            var order = new List<string>();
            tracker.TargetCollectionResource.OnFinishLoading.AddListener(() => order.Add("collection"));
            tracker.OnTargetsLoaded.AddListener(() => order.Add("tracker"));

            Engine.Step();
            Assert.Empty(order);
            sdk.ExplicitUpdate();
            Assert.Equal(new[] { "collection", "tracker" }, order);
        }
    }
}
