/*
 * Tests the cloud recognition service of an image tracker on Android. The first test covers
 * initialization, one-off and continuous recognition, and teardown; the second covers how failures
 * reach the service's events and the error log. Each test builds a scene with CreateSdk and
 * AddCloudTracker and registers listeners that collect into local variables. It then steps the
 * engine and asserts on what was collected, on the Errors log and on the state recorded by
 * NativeBridge.
 */
using System.Collections.Generic;
using System.Linq;
using BelledexNative;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class CloudTests : SceneTest
    {
        /// <summary>
        /// Builds a tracker whose targets come from the cloud service with the given credentials;
        /// the error test passes an empty token to one tracker and an empty collection to another.
        /// </summary>
        private static ImageTracker AddCloudTracker(string clientToken, string targetCollectionId)
        {
            var tracker = AddTracker<ImageTracker>("Cloud Tracker");
            tracker.TargetSourceType = TargetSourceType.CloudRecognitionService;
            tracker.CloudRecognitionService = new CloudRecognitionService { ClientToken = clientToken, TargetCollectionId = targetCollectionId };
            return tracker;
        }

        [Fact]
        public void TheCloudRecognisesWhatTheCameraSeesAndTheTrackerThenTracksIt()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            CreateSdk();
            var tracker = AddCloudTracker("client-token", "collection");
            var service = tracker.CloudRecognitionService;
            bool initialized = false;
            service.OnInitialized.AddListener(() => initialized = true);
            var responses = new List<CloudRecognitionServiceResponse>();
            service.OnRecognitionResponse.AddListener(responses.Add);
            var recognized = new List<ImageTarget>();
            AddTrackable<ImageTrackable>(tracker, "*").OnImageRecognized.AddListener(recognized.Add);
            // After two steps the service has reported initialization; nothing is seen yet, so the
            // first Recognize answers with a single response that is not recognized.
            Engine.Step(2);
            Assert.True(initialized);

            service.Recognize();
            Engine.Step();
            Assert.False(Assert.Single(responses).Recognized);

            var poster = See("poster", new Vector3(0, 0, 2));
            poster.Rating = 4;
            poster.Metadata = "{\"shop\":1}";
            // Seeing the poster alone tells the trackable nothing; it is recognized only after the
            // explicit Recognize below.
            Engine.Step();
            Assert.Empty(recognized);
            service.Recognize();
            Engine.Step();
            var response = responses.Last();
            Assert.True(response.Recognized);
            // The rating set as the number 4 comes back in Info as the string "4", and the
            // metadata comes back unchanged under the "metadata" key.
            Assert.Equal(("poster", "4", "{\"shop\":1}"), (response.Info["name"], response.Info["rating"], response.Metadata["metadata"]));
            Assert.Equal("poster", Assert.Single(recognized).Name);
            Assert.True(recognized[0].Drawable.transform.parent == Object.FindObjectOfType<BelledexSDK>().AROrigin);

            responses.Clear();
            service.StartContinuousRecognition(1000);
            // Three steps of continuous recognition give three responses in all, and the two steps
            // after stopping add none.
            Engine.Step(3);
            service.StopContinuousRecognition();
            Engine.Step(2);
            Assert.Equal(3, responses.Count);

            service.StartContinuousRecognition(1000);
            // Disabling the tracker halts continuous recognition: no responses arrive and the
            // bridge shows it switched off for this service.
            tracker.enabled = false;
            Engine.Step(2);
            Assert.Equal(3, responses.Count);
            Assert.False(NativeBridge.Services[service.Identifier].ContinuousRecognition);

            // The tracker is enabled again first, so the last assertion shows that destroying its
            // object alone removes the service from the bridge.
            tracker.enabled = true;
            Object.Destroy(tracker.gameObject);
            Engine.Step();
            Assert.Empty(NativeBridge.Services);
        }

        [Fact]
        public void CloudErrorsReachTheServicesEvents()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            CreateSdk();
            var tokenless = AddCloudTracker("", "collection").CloudRecognitionService;
            var tracker = AddCloudTracker("client-token", "");
            var unanswerable = tracker.CloudRecognitionService;
            Error initializationError = null;
            Error recognitionError = null;
            var interruptions = new List<double>();
            int responses = 0;
            tokenless.OnInitializationError.AddListener(e => initializationError = e);
            unanswerable.OnRecognitionError.AddListener(e => recognitionError = e);
            unanswerable.OnInterruption.AddListener(interruptions.Add);
            unanswerable.OnRecognitionResponse.AddListener(r => responses++);
            // The tokenless service fails at initialization with 3001 wrapping 3002; the
            // collection-less one initializes, but every recognition it makes fails with 3003.
            Engine.Step();

            unanswerable.Recognize();
            // Continuous recognition is started twice with 100 and stopped, yet only one
            // interruption is reported, carrying NativeBridge.MinimumRecognitionInterval. Only one
            // "Response Failed" line is logged, and the Recognize on the disabled tracker logs
            // that an enabled tracker is needed. No response ever arrives.
            unanswerable.StartContinuousRecognition(100);
            unanswerable.StartContinuousRecognition(100);
            unanswerable.StopContinuousRecognition();
            tracker.enabled = false;
            unanswerable.Recognize();
            // The native recognition thread's interruption reaches the listeners in the frame loop.
            Assert.Empty(interruptions);
            Engine.Step();

            Assert.Equal((3001, 3002), (initializationError.Code, initializationError.UnderlyingError.Code));
            Assert.Contains(Errors, e => e.StartsWith("Cloud Recognition Service Failed"));
            Assert.Equal(3003, recognitionError.Code);
            Assert.Single(Errors, e => e.StartsWith("Cloud Recognition Service Response Failed"));
            Assert.Equal(new[] { NativeBridge.MinimumRecognitionInterval }, interruptions);
            Assert.Contains("Recognize can only be called on an enabled tracker!", Errors);
            Assert.Equal(0, responses);
        }
    }
}
