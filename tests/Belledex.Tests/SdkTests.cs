/*
 * Checks, on scenes built through SceneTest, how the SDK component starts, follows the application
 * and stops: which bridge serves each platform, which settings reach NativeBridge, when
 * OnSDKInitialized fires, and how BridgeFactory finds registered bridges. Each test sets the
 * platform first, passes settings through CreateSdk's set-up action before any frame runs, then
 * steps frames or calls the SDK's callbacks directly and reads the static NativeBridge state.
 */
using System.Collections.Generic;
using System.Linq;
using BelledexNative;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class SdkTests : SceneTest
    {
        /// <summary>
        /// None of these cases adds a Live Preview, so the editor cases fall back as an unsupported
        /// platform does; a disabled AR bridge on Linux falls back the same way.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.LinuxEditor, ArBridgeProvider.Disabled)]
        [InlineData(RuntimePlatform.LinuxEditor, ArBridgeProvider.Internal)]
        [InlineData(RuntimePlatform.WindowsEditor, ArBridgeProvider.Internal)]
        public void OnAnUnsupportedPlatformOrInAnEditorWithoutLivePreviewTheFallbackBridgeReportsItsTestTarget(RuntimePlatform platform, ArBridgeProvider arBridge)
        {
            // The platform is set before the SDK exists so that its start already sees it.
            Engine.SetPlatform(platform);
            var sdk = CreateSdk(s => s.ArBridge = arBridge);
            bool initialized = false;
            sdk.OnSDKInitialized.AddListener(() => initialized = true);
            var tracker = AddTracker<ImageTracker>();
            tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = "targets.wtc" };
            // The wildcard pattern "Test*" should take the fallback's target while "Other" does
            // not; both share one list, so Assert.Single proves only one of them fired.
            var test = AddTrackable<ImageTrackable>(tracker, "Test*");
            var other = AddTrackable<ImageTrackable>(tracker, "Other");
            var recognized = new List<ImageTarget>();
            test.OnImageRecognized.AddListener(recognized.Add);
            other.OnImageRecognized.AddListener(recognized.Add);

            Engine.Step(3);

            Assert.True(initialized);
            // Only LinuxEditor logs the unsupported-platform message; WindowsEditor falls back
            // silently because it lacks a Live Preview, not because the platform is unsupported.
            Assert.Equal(platform == RuntimePlatform.LinuxEditor, Logs.Any(l => l.Message == "The current platform (LinuxEditor) is not supported by the Belledex Unity Plugin"));
            var target = Assert.Single(recognized);
            Assert.Equal("TestImageTarget", target.Name);
            // The drawable carries the target's name with "_0" appended and hangs under the AR
            // origin.
            Assert.Equal("TestImageTarget_0", target.Drawable.name);
            Assert.True(target.Drawable.transform.parent == sdk.AROrigin);
        }

        [Theory]
        [InlineData(RuntimePlatform.Android)]
        [InlineData(RuntimePlatform.WindowsEditor)]
        public void TheSdkStartsOnTheNativeLibraryAndFollowsTheApplication(RuntimePlatform platform)
        {
            Engine.SetPlatform(platform);
            // Explicit update mode holds initialization back: after two frames OnSDKInitialized
            // has not fired and no platform update ran, yet the key, identifier and configuration
            // have already reached the native side.
            var sdk = CreateSdk(s =>
            {
                s.BelledexLicenseKey = "key-1";
                s.CustomTrackerConfiguration = "configuration-1";
                s.ArBridge = ArBridgeProvider.Internal;
                s.UpdateMode = UpdateMode.Explicit;
                AddLivePreviewInTheEditor(s);
            });
            int initialized = 0;
            sdk.OnSDKInitialized.AddListener(() => initialized++);

            Engine.Step(2);
            Assert.Equal(0, initialized);
            Assert.Equal(0, NativeBridge.PlatformUpdates);
            Assert.Equal("key-1", NativeBridge.LicenseKey);
            Assert.Equal(Application.identifier, NativeBridge.ApplicationIdentifier);
            // An invalid key only logs an error; the SDK still starts on the next ExplicitUpdate.
            Assert.Contains(Errors, e => e.Contains("license key is not valid"));
            Assert.Equal("configuration-1", NativeBridge.CustomTrackerConfiguration);

            sdk.ExplicitUpdate();
            Assert.Equal(1, initialized);
            Assert.Equal(ArBridgeAvailability.Disabled, sdk.ArBridgeAvailability);
            Assert.True(NativeBridge.SdkRunning);
            Assert.Equal("stand-in", BelledexSDK.BuildInformation.BuildConfiguration);
            Assert.Equal("0.0.0-stand-in", BelledexSDK.BuildInformation.SDKVersion);

            // After start the license key is locked, so the old value stays and an error is
            // logged, while a new tracker configuration goes straight through to NativeBridge.
            sdk.BelledexLicenseKey = "key-2";
            sdk.CustomTrackerConfiguration = "configuration-2";
            Assert.Equal("key-1", sdk.BelledexLicenseKey);
            Assert.Contains(Errors, e => e.StartsWith("Cannot change the value of the BelledexLicenseKey"));
            Assert.Equal("configuration-2", NativeBridge.CustomTrackerConfiguration);

            // Pausing the application and disabling the component both stop the SDK, and resuming
            // or enabling starts it again.
            Engine.Pause(true);
            Assert.False(NativeBridge.SdkRunning);
            Engine.Pause(false);
            Assert.True(NativeBridge.SdkRunning);
            sdk.enabled = false;
            Assert.False(NativeBridge.SdkRunning);
            sdk.enabled = true;
            Assert.True(NativeBridge.SdkRunning);

            // The bridge is kept so that the test can show a new one replaces it; Object.Destroy
            // takes effect only at the end of a frame, hence the step before the checks.
            var bridge = BelledexSDK.BelledexBridge;
            Object.Destroy(sdk.gameObject);
            Engine.Step();
            Assert.False(NativeBridge.SdkInstantiated);
            Assert.False(NativeBridge.PlatformRunning);
            Assert.NotSame(bridge, BelledexSDK.BelledexBridge);

            // A fresh scene with the default update mode starts running after a single frame.
            Engine.UnloadScene();
            CreateSdk(AddLivePreviewInTheEditor);
            Engine.Step();
            Assert.True(NativeBridge.SdkRunning);
        }

        /// <summary>
        /// No key is set on the SDK, so the SDKLicenseKey asset's value is taken; destroying the
        /// asset after the first frame shows the key was read by then.
        /// </summary>
        [Fact]
        public void TheKeyOfTheLicenseKeyAssetIsUsedWhenNoneIsSetAndExplicitUpdatesNeedTheExplicitMode()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var asset = ScriptableObject.CreateInstance<SDKLicenseKey>();
            asset.Value = "asset-key";
            var sdk = CreateSdk();

            Engine.Step();
            Object.DestroyImmediate(asset);
            sdk.ExplicitUpdate();

            Assert.Equal("asset-key", NativeBridge.LicenseKey);
            Assert.Contains("The ExplicitUpdate method cannot be called unless the UpdateMode is set to Explicit!", Errors);
        }

        [Fact]
        public void OnlyTheFirstKnownArBridgeAvailabilityFinishesInitialization()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var sdk = CreateSdk(s =>
            {
                s.ArBridge = ArBridgeProvider.Internal;
                s.UpdateMode = UpdateMode.Explicit;
            });
            int initialized = 0;
            sdk.OnSDKInitialized.AddListener(() => initialized++);
            Engine.Step();

            // Unknown availability leaves initialization open: no event fires and the SDK does not
            // run.
            sdk.OnArBridgeEnabledCheckFinished(ArBridgeAvailability.Unknown);
            Assert.Equal(0, initialized);
            Assert.False(NativeBridge.SdkRunning);

            // The first known availability, ARCore here, finishes initialization on the internal
            // AR bridge.
            sdk.OnArBridgeEnabledCheckFinished(ArBridgeAvailability.ARCore);
            Assert.Equal(1, initialized);
            Assert.Equal(ArBridge.Internal, NativeBridge.ArBridge);

            // A later report is refused with an error and the first availability is kept.
            sdk.OnArBridgeEnabledCheckFinished(ArBridgeAvailability.ARKit);
            Assert.Equal(1, initialized);
            Assert.Equal(ArBridgeAvailability.ARCore, sdk.ArBridgeAvailability);
            Assert.Contains("AR Bridge check callback called after Belledex SDK finished initialization.", Errors);
        }

        /// <summary>
        /// The attribute lets the factory run this static constructor, which registers the "Marked"
        /// bridge.
        /// </summary>
        [StaticBelledexBridgeInitializer]
        private class MarkedBridges
        {
            static MarkedBridges()
            {
                BridgeFactory.RegisterBelledexBridgeConstructor("Marked", () => new UnityBelledexBridge());
            }
        }

        /// <summary>
        /// Without the attribute the factory never reaches this registration, so looking up
        /// "Unmarked" gives null.
        /// </summary>
        private class UnmarkedBridges
        {
            static UnmarkedBridges()
            {
                BridgeFactory.RegisterBelledexBridgeConstructor("Unmarked", () => new UnityBelledexBridge());
            }
        }

        [Fact]
        public void TheFactoryFindsOnlyBridgesThatAMarkedTypeRegisters()
        {
            Assert.IsType<UnityBelledexBridge>(BridgeFactory.ConstructBelledexBridge("Marked"));
            Assert.Null(BridgeFactory.ConstructBelledexBridge("Unmarked"));
            Assert.IsType<NativeBridge>(BridgeFactory.ConstructPlatformBridge("Android"));
        }
    }
}
