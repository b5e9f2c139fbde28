/*
 * Declares the calls into the native SDK as one interface, so the SDK code can use whichever
 * implementation BridgeFactory builds for the current platform name. The caller passes in long ids
 * that name the native target collection resources, cloud recognition services and trackers. Later
 * calls use those ids to refer to the same objects. Most calls return void, so their results
 * arrive through the function pointers handed over by InitializeCSharpFunctions. Plugins are named
 * by string identifiers instead of ids.
 */
using System;

namespace Belledex
{
    /// <summary>
    /// The calls into the native Belledex SDK. BridgeFactory hands out an implementation by
    /// platform name.
    /// </summary>
    internal interface IBelledexBridge
    {
        /// <summary>
        /// csharpFunctions points to a CSharpFunctions struct of function pointers. The results of
        /// the void calls below arrive through those pointers.
        /// </summary>
        void InitializeCSharpFunctions(IntPtr csharpFunctions);
        bool SetCustomTrackerConfiguration(string customTrackerConfiguration);
        void InstantiateBelledexNativeSDK(string licenseKey, IntPtr platformComponent, IntPtr sdkMutex);
        void DestroyBelledexNativeSDK();
        void StartBelledexNativeSDK(ArBridge arBridge, bool loggingEnabled, int loggingLevel);
        void StopBelledexNativeSDK();

        /// <summary>
        /// id becomes the resource's name for later calls, such as the targetCollectionResourceId
        /// passed to the tracker calls.
        /// </summary>
        void InstantiateTargetCollectionResource(string path, long id);
        void InstantiateCloudRecognitionService(string clientToken, string groupId, string targetCollectionId, int region, string customServerURL, long id);
        /// <summary>
        /// One string carries the physical heights of all targets.
        /// maximumNumberOfConcurrentTrackableTargets caps how many targets the tracker follows at
        /// once.
        /// </summary>
        void InstantiateImageTrackerWithTargetCollectionResource(long trackerId, string physicalTargetImageHeights, int maximumNumberOfConcurrentTrackableTargets, int rangeExtension, int trackerEfficiencyMode, long targetCollectionResourceId);
        /// <summary>
        /// A cloud-backed tracker takes no maximum target count.
        /// </summary>
        void InstantiateImageTrackerWithCloudRecognitionService(long trackerId, string physicalTargetImageHeights, int rangeExtension, int trackerEfficiencyMode, long cloudRecognitionServiceId);
        void InstantiateObjectTrackerWithTargetCollectionResource(long trackerId, int maximumNumberOfConcurrentTrackableTargets, int trackerEfficiencyMode, long targetCollectionResourceId);
        void SetImageTrackerEnable(long trackerId, bool value);
        bool IsImageTrackerEnabled(long trackerId);
        void SetObjectTrackerEnable(long trackerId, bool value);
        bool IsObjectTrackerEnabled(long trackerId);
        void DestroyTargetCollectionResource(long id);
        void DestroyCloudRecognitionService(long id);
        void DestroyImageTracker(long trackerId);
        void DestroyObjectTracker(long trackerId);
        /// <summary>
        /// Sets the recognition type of one named target inside the given tracker.
        /// </summary>
        void ChangeRecognitionType(long trackerId, string targetName, ObjectTrackerRecognitionType recognitionType);
        void UpdateAlignmentPose(long trackerId, Matrix pose);

        /// <summary>
        /// Recognize sends one request. StartContinuousRecognition keeps sending requests at
        /// interval until it is stopped. The answers come back through the CloudRecognitionService
        /// callbacks.
        /// </summary>
        void Recognize(long id);
        void StartContinuousRecognition(double interval, long id);
        void StopContinuousRecognition(long id);

        /// <summary>
        /// The targets come back as plain structs with ModelViewMatrix in the native Matrix layout,
        /// where the translation is m30, m31 and m32.
        /// </summary>
        MarshalImageTarget[] GetImageTargets();
        MarshalObjectTarget[] GetObjectTargets();
        Matrix GetViewMatrix();
        float GetFov();
        float GetCameraToSurfaceAngle();

        /// <summary>
        /// A plugin is named by its identifier in every later call, including NotifyNewCameraFrame
        /// and DeregisterPlugin.
        /// </summary>
        void RegisterPlugin(string identifier, bool hasInputModule, bool requestsCameraFrameRendering);
        void NotifyNewCameraFrame(string identifier, UnityFrame unityFrame, bool invertFrame);
        void SetInputModuleCameraToSurfaceAngle(string identifier, float cameraToSurfaceAngle);
        void DeregisterPlugin(string identifier);

        string GetSDKBuildConfiguration();
        string GetSDKBuildNumber();
        string GetSDKBuildDate();
        string GetSDKBuildVersion();

        /// <summary>
        /// Each target is picked by both its name and its id, so two instances of one image target
        /// stay apart.
        /// </summary>
        float ComputeDistanceBetweenTargets(string firstImageTargetName, long firstImageTargetId, string secondImageTargetName, long secondImageTargetId);
        float ComputeCameraDistanceToTarget(string imageTargetName, long imageTargetId);
        long GetRenderFrameId();
    }
}
