/*
 * Checks how object trackers load target collections, hand seen objects to the ObjectTrackable
 * whose pattern they match and send alignment settings and poses to the native side. Targets are
 * faked with See and SeeObject, and NativeBridge.SeenTargets holds what the native side reports on
 * each step, so removing an entry makes that target lost. The trackers sit next to an image
 * tracking scene, so image and object recognition run side by side and each must get only its own
 * kind of target.
 */
using System.Collections.Generic;
using System.Linq;
using BelledexNative;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class ObjectTrackingTests : SceneTest
    {
        private static ObjectTracker AddObjectTracker(string targetPath)
        {
            var tracker = AddTracker<ObjectTracker>("Object Tracker");
            tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = targetPath };
            return tracker;
        }

        /// <summary>
        /// Builds on See, then marks the target as an object so it reaches object trackables and
        /// not image ones, as the poster shows.
        /// </summary>
        private static SeenTarget SeeObject(string name, Vector3 position, Vector3 scale)
        {
            var target = See(name, position);
            target.IsObject = true;
            target.Scale = scale;
            return target;
        }

        [Fact]
        public void SeenObjectsReachTheObjectTrackableWhosePatternTheyMatch()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var imageTracker = CreateImageTrackingScene();
            var images = new List<string>();
            AddTrackable<ImageTrackable>(imageTracker, "*").OnImageRecognized.AddListener(t => images.Add(t.Name));
            var tracker = AddObjectTracker("targets.wtc");
            int loaded = 0;
            tracker.OnTargetsLoaded.AddListener(() => loaded++);
            Error loadingError = null;
            // A tracker on a missing file reports error code 2002, while OnTargetsLoaded fires
            // once, for the other tracker only.
            AddObjectTracker("missing.wtc").OnErrorLoadingTargets.AddListener(e => loadingError = e);
            // The pattern matches engine and engine2; the poster is no object, so only the image
            // trackable receives it.
            var trackable = AddTrackable<ObjectTrackable>(tracker, "engine*");
            var events = new List<string>();
            ObjectTarget engine = null;
            // engine keeps the first recognized target so its scale and drawable can be checked
            // later.
            trackable.OnObjectRecognized.AddListener(t => { events.Add("+" + t.Name); engine = engine ?? t; });
            trackable.OnObjectLost.AddListener(t => events.Add("-" + t.Name));
            SeeObject("engine", new Vector3(0, 1, 3), new Vector3(2, 4, 1));
            SeeObject("engine2", Vector3.one, Vector3.one);
            See("poster", Vector3.one);

            Engine.Step(2);

            Assert.Equal(1, loaded);
            Assert.Equal(2002, loadingError.Code);
            // Only engine is recognized although engine2 matches as well; engine2 follows once
            // engine is lost.
            Assert.Equal(new[] { "+engine" }, events);
            Assert.Equal(new[] { "poster" }, images);
            // The largest side becomes 1, and the SDK's y and z are swapped.
            Assert.Equal((0.5f, 0.25f, 1f), (engine.Scale.x, engine.Scale.y, engine.Scale.z));
            // The drawable carries the target name with a "_0" suffix, hangs under AROrigin and
            // takes the seen position.
            var drawable = engine.Drawable;
            Assert.Equal("engine_0", drawable.name);
            Assert.True(drawable.transform.parent == Object.FindObjectOfType<BelledexSDK>().AROrigin);
            AssertNear(new Vector3(0, 1, 3), drawable.transform.position);

            // Dropping engine from the seen list loses it, destroys its drawable and lets engine2
            // be recognized in the same step.
            NativeBridge.SeenTargets.RemoveAt(0);
            Engine.Step();
            Assert.Equal(new[] { "+engine", "-engine", "+engine2" }, events);
            Assert.True(drawable == null);

            // Disabling and re-enabling loses and then recognizes engine2 again without loading
            // the targets a second time.
            tracker.enabled = false;
            Engine.Step();
            tracker.enabled = true;
            Engine.Step();
            Assert.Equal(new[] { "+engine", "-engine", "+engine2", "-engine2", "+engine2" }, events);
            Assert.Equal(1, loaded);

            // Destroying the tracker removes both the tracker and its collection from the native
            // side.
            Object.Destroy(tracker.gameObject);
            Engine.Step();
            Assert.DoesNotContain(tracker.TrackerId, NativeBridge.Trackers.Keys);
            Assert.DoesNotContain(tracker.TargetCollectionResource.Identifier, NativeBridge.Collections.Keys);
        }

        [Fact]
        public void TheRecognitionTypeIsSentOnLoadingAndOnEachChangeOfAlignmentInitialization()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            CreateImageTrackingScene();
            var aligned = AddObjectTracker("targets.wtc");
            aligned.TargetNameForAlignmentInitialization = "engine";
            aligned.UseAlignmentInitialization = true;
            var unnamed = AddObjectTracker("targets.wtc");
            Engine.Step();

            aligned.UseAlignmentInitialization = false;
            // Setting the same value twice sends only one Immediate, and the unnamed tracker sends
            // nothing at all.
            aligned.UseAlignmentInitialization = false;
            unnamed.UseAlignmentInitialization = true;
            aligned.UpdateAlignmentPose(Matrix4x4.identity);

            Assert.Equal(new[] { ("engine", ObjectTrackerRecognitionType.Focus), ("engine", ObjectTrackerRecognitionType.Immediate) }, NativeBridge.Trackers[aligned.TrackerId].RecognitionTypes);
            Assert.Empty(NativeBridge.Trackers[unnamed.TrackerId].RecognitionTypes);
            // With alignment initialization off, UpdateAlignmentPose stores no pose on the native
            // side.
            Assert.Null(NativeBridge.Trackers[aligned.TrackerId].AlignmentPose);
        }

        [Fact]
        public void TheAlignmentPoseTurnsByTheScreenOrientationOnADeviceAndByTheSurfaceAngleInTheEditor()
        {
            var pose = Matrix4x4.TRS(new Vector3(0.1f, 0.2f, 0.3f), Quaternion.Euler(10, 20, 30), Vector3.one);
            Engine.SetPlatform(RuntimePlatform.Android);
            var tracker = AlignedTracker();
            Engine.Step();
            var onDevice = new Dictionary<ScreenOrientation, Matrix>();
            // On a device each of the four orientations turns the pose differently, which the
            // distinct count below confirms.
            foreach (var orientation in new[] { ScreenOrientation.Portrait, ScreenOrientation.PortraitUpsideDown, ScreenOrientation.LandscapeLeft, ScreenOrientation.LandscapeRight })
            {
                Screen.orientation = orientation;
                onDevice[orientation] = SentPose(tracker, pose);
            }
            Screen.orientation = ScreenOrientation.Portrait;
            // With this device name, Portrait sends the same pose as PortraitUpsideDown.
            SystemInfo.deviceName = "LGE Nexus 5X";
            Assert.Equal(onDevice[ScreenOrientation.PortraitUpsideDown], SentPose(tracker, pose));
            Assert.Equal(4, onDevice.Values.Distinct().Count());

            // The scene is unloaded before switching platform so the editor part starts with a
            // fresh tracker.
            Engine.UnloadScene();
            Engine.SetPlatform(RuntimePlatform.WindowsEditor);
            tracker = AlignedTracker();
            var plugin = new GameObject("Plugin").AddComponent<Plugin>();
            plugin.Identifier = "input";
            plugin.HasInputModule = true;
            Engine.Step();
            // In the editor the input plugin's CameraToSurfaceAngle picks the turn: 90 matches
            // Portrait, 270 upside down, 180 LandscapeRight and 45 LandscapeLeft.
            var inEditor = new Dictionary<float, ScreenOrientation>
            {
                [90] = ScreenOrientation.Portrait,
                [270] = ScreenOrientation.PortraitUpsideDown,
                [180] = ScreenOrientation.LandscapeRight,
                [45] = ScreenOrientation.LandscapeLeft
            };
            foreach (var angle in inEditor)
            {
                plugin.CameraToSurfaceAngle = angle.Key;
                Assert.Equal(onDevice[angle.Value], SentPose(tracker, pose));
            }
        }

        private ObjectTracker AlignedTracker()
        {
            CreateImageTrackingScene();
            var tracker = AddObjectTracker("targets.wtc");
            tracker.TargetNameForAlignmentInitialization = "engine";
            tracker.UseAlignmentInitialization = true;
            return tracker;
        }

        /// <summary>
        /// Sends the pose and returns what the native side stored; reading Value of the nullable
        /// throws if no pose was stored.
        /// </summary>
        private static Matrix SentPose(ObjectTracker tracker, Matrix4x4 pose)
        {
            tracker.UpdateAlignmentPose(pose);
            return NativeBridge.Trackers[tracker.TrackerId].AlignmentPose.Value;
        }
    }
}
