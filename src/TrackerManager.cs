/*
 * Routes callbacks from the native bridges into managed objects and owns the id registries they
 * are addressed by. Init publishes this object through a static field, builds a table of function
 * pointers to the static callbacks, and hands a pinned copy of that table to both bridges. Most
 * callbacks turn their raw arguments into managed values right away and queue a closure that runs
 * only when ExecuteQueue is called; the closure then looks up the target by id and raises its
 * event. The Register methods hand out those ids from per-kind counters. UpdateTrackables places
 * the AR camera from a view matrix and passes the target arrays to each tracker by type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

using AOT;
using Math = Belledex.Internal.Math;

namespace Belledex {
    internal class TrackerManager {
        /// <summary>
        /// Next id for each kind of registered object. Each starts at 0 and only grows, so ids
        /// within one kind never repeat and Dictionary.Add in the Register methods does not meet an
        /// existing key.
        /// </summary>
        private long _targetCollectionResourceId = 0;
        private long _cloudRecognitionServiceId = 0;
        private long _trackerId = 0;
        private BelledexSDK _sdk;
        private TrackerManagerQueue _queue;
        /// <summary>
        /// Each map goes from an id handed out by a Register method to its object, and the queued
        /// callbacks look targets up here. Only trackers are ever removed, through
        /// DeregisterTracker.
        /// </summary>
        private readonly Dictionary<long, TargetCollectionResource> _registeredTargetCollectionResources = new Dictionary<long, TargetCollectionResource>();
        private readonly Dictionary<long, CloudRecognitionService> _registeredCloudRecognitionServices = new Dictionary<long, CloudRecognitionService>();
        private readonly Dictionary<long, Tracker> _trackers = new Dictionary<long, Tracker>();

#region Native to managed functions
        /// <summary>
        /// The callbacks are static so they can be turned into native function pointers, so they
        /// reach the dictionaries, queue and SDK through this field. It is set in Init, and any
        /// callback that arrives before then would dereference null.
        /// </summary>
        private static TrackerManager Instance;

        /// <summary>
        /// Each delegate type gives the native signature of one callback, and MonoPInvokeCallback
        /// on the matching method names it. Error callbacks pass a count and a pointer that Error
        /// turns into a managed error.
        /// </summary>
        private delegate void NativeToManagedCallback_DebugLogError(String message);
        private delegate void NativeToManagedCallback_TargetCollectionResourceFailed(long identifier, int errorCount, IntPtr errorData);
        private delegate void NativeToManagedCallback_TargetCollectionResourceInitialized(long identifier);
        private delegate void NativeToManagedCallback_CloudRecognitionServiceFailed(long identifier, int errorCount, IntPtr errorData);
        private delegate void NativeToManagedCallback_CloudRecognitionServiceInitialized(long identifier);
        private delegate void NativeToManagedCallback_CloudRecognitionServiceResponseSuccessful(long identifier, int recognized, String name, int rating, String metadata);
        private delegate void NativeToManagedCallback_CloudRecognitionServiceResponseFailed(long identifier, int errorCount, IntPtr errorData);
        private delegate void NativeToManagedCallback_CloudRecognitionServiceResponseInterruption(long identifier, double suggestedInterval);

        private delegate void NativeToManagedCallback_TrackerInitializationError(long id, int errorCount, IntPtr errorData);
        private delegate void NativeToManagedCallback_ImageTrackerFinishedLoading(long id);
        private delegate void NativeToManagedCallback_ErrorLoadingImageTracker(int id, int errorCount, IntPtr errorData);

        private delegate void NativeToManagedCallback_ObjectTrackerFinishedLoading(long id);
        private delegate void NativeToManagedCallback_ErrorLoadingObjectTracker(long id, int errorCount, IntPtr errorData);

        private delegate void NativeToManagedCallback_IsArBridgeSupported(int arBridgeAvailability);

        private delegate void NativeToManagedCallback_OnCameraError(int errorCount, System.IntPtr errorData);
        private delegate void NativeToManagedCallback_OnCameraOpened();
        private delegate void NativeToManagedCallback_CameraFrameAvailable(string identifier, UnityFrame unityFrame);
        private delegate void NativeToManagedCallback_OnCameraReleased(string identifier);
        private delegate void NativeToManagedCallback_OnCameraReleaseFailed(string identifier, int errorCount, IntPtr errorData);
        private delegate void NativeToManagedCallback_OnErrorRegisteringPlugin(string identifier, int errorCount, IntPtr errorData);

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_DebugLogError))]
        private static void DebugLogError(String message) {
            Debug.LogError(message);
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_TargetCollectionResourceFailed))]
        private static void TargetCollectionResourceFailed(long identifier, int errorCount, IntPtr errorData) {
            // The Error is built here, during the native call, so the queued closure captures the
            // converted object and not the raw errorData pointer.
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Target Collection Resource Failed", error);
                // The lookup happens when the queued job runs, not when the callback arrives. An
                // id with no registered resource is skipped silently; the tracker callbacks
                // further down log an error in that case.
                if (Instance._registeredTargetCollectionResources.TryGetValue(identifier, out TargetCollectionResource targetCollectionResource)) {
                    targetCollectionResource.OnErrorLoading.Invoke(error);
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_TargetCollectionResourceInitialized))]
        private static void TargetCollectionResourceInitialized(long identifier) {
            Instance.AddToQueue(() => {
                if (Instance._registeredTargetCollectionResources.TryGetValue(identifier, out TargetCollectionResource targetCollectionResource)) {
                    targetCollectionResource.OnFinishLoading.Invoke();
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CloudRecognitionServiceFailed))]
        private static void CloudRecognitionServiceFailed(long identifier, int errorCount, IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Cloud Recognition Service Failed", error);
                if (Instance._registeredCloudRecognitionServices.TryGetValue(identifier, out CloudRecognitionService cloudRecognitionService)) {
                    cloudRecognitionService.OnInitializationError.Invoke(error);
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CloudRecognitionServiceInitialized))]
        private static void CloudRecognitionServiceInitialized(long identifier) {
            Instance.AddToQueue(() => {
                if (Instance._registeredCloudRecognitionServices.TryGetValue(identifier, out CloudRecognitionService cloudRecognitionService)) {
                    cloudRecognitionService.OnInitialized.Invoke();
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CloudRecognitionServiceResponseSuccessful))]
        private static void CloudRecognitionServiceResponseSuccessful(long identifier, int recognized, String name, int rating, String metadata) {
        // Runs when the service returns a result, whether or not the image was recognized. The
        // closure captures the marshalled strings and ints, so it needs nothing from native memory
        // later.
        Instance.AddToQueue(() => {
            if(Instance._registeredCloudRecognitionServices.TryGetValue(identifier, out CloudRecognitionService cloudRecognitionService)) {
              // The rating arrives as an int and is stored as text, so a rating of 3 becomes "3"
              // under the "rating" key next to the recognized name.
              var requestInfo = new Dictionary<string, string>()
              {
                { "name", name },
                { "rating", rating.ToString() }
              };

              // Metadata is not parsed; the whole string goes under one "metadata" key.
              var requestMetaData = new Dictionary<string, string>()
              {
                { "metadata", metadata }
              };
              var response = new CloudRecognitionServiceResponse
              {
                Recognized = (recognized != 0),
                Info = requestInfo,
                Metadata = requestMetaData
              };
              cloudRecognitionService.OnRecognitionResponse.Invoke(response);
            }
        });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CloudRecognitionServiceResponseFailed))]
        private static void CloudRecognitionServiceResponseFailed(long identifier, int errorCount, IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Cloud Recognition Service Response Failed", error);
                if (Instance._registeredCloudRecognitionServices.TryGetValue(identifier, out CloudRecognitionService cloudRecognitionService)) {
                    cloudRecognitionService.OnRecognitionError.Invoke(error);
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CloudRecognitionServiceResponseInterruption))]
        private static void CloudRecognitionServiceResponseInterruption (long identifier, double suggestedInterval)
        {
            Instance.AddToQueue(() => {
                if (Instance._registeredCloudRecognitionServices.TryGetValue (identifier, out CloudRecognitionService cloudRecognitionService)) {
                    cloudRecognitionService.OnInterruption.Invoke (suggestedInterval);
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_TrackerInitializationError))]
        private static void TrackerInitializationError(long id, int errorCount, IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Tracker Initialization Error", error);
                // An id that is no longer registered, for example a tracker deregistered between
                // the callback arriving and ExecuteQueue running, is logged as not found instead
                // of being ignored.
                if (Instance._trackers.TryGetValue(id, out Tracker tracker)) {
                    tracker.OnInitializationError.Invoke(error);
                } else {
                    Debug.LogError(String.Format("TrackerInitializationError callback called, but tracker with ID {0} was not found!", id));
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_ImageTrackerFinishedLoading))]
        private static void ImageTrackerFinishedLoading(long id) {
            Instance.AddToQueue(() => {
                if (Instance._trackers.TryGetValue(id, out Tracker tracker)) {
                    // Image and object trackers use the same completion hook on the Tracker base,
                    // so both finished-loading callbacks end up here.
                    tracker.OnTargetsLoadedInternal();
                } else {
                    Debug.LogError(String.Format("ImageTrackerFinishedLoading callback called, but tracker with ID {0} was not found!", id));
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_ErrorLoadingImageTracker))]
        private static void ErrorLoadingImageTracker(int id, int errorCount, IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Error Loading Image Tracker", error);
                if (Instance._trackers.TryGetValue(id, out Tracker tracker)) {
                    tracker.OnErrorLoadingTargetsInternal(error);
                } else {
                    Debug.LogError(String.Format("ErrorLoadingImageTracker callback called, but tracker with ID {0} was not found!", id));
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_ObjectTrackerFinishedLoading))]
        private static void ObjectTrackerFinishedLoading(long id) {
            Instance.AddToQueue(() => {
                if (Instance._trackers.TryGetValue(id, out Tracker tracker)) {
                    tracker.OnTargetsLoadedInternal();
                } else {
                    Debug.LogError(String.Format("ObjectTrackerFinishedLoading callback called, but tracker with ID {0} was not found!", id));
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_ErrorLoadingObjectTracker))]
        private static void ErrorLoadingObjectTracker(long id, int errorCount, IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("Error Loading Object Tracker", error);
                if (Instance._trackers.TryGetValue(id, out Tracker tracker)) {
                    tracker.OnErrorLoadingTargetsInternal(error);
                } else {
                    Debug.LogError(String.Format("ErrorLoadingObjectTracker callback called, but tracker with ID {0} was not found!", id));
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_IsArBridgeSupported))]
        private static void IsArBridgeSupported(int arBridgeAvailability) {
            Instance.AddToQueue(() => {
                // The raw int is cast straight to ArBridgeAvailability. A C# enum cast accepts any
                // int, so a value the enum does not name passes through without an error.
                Instance._sdk.OnArBridgeEnabledCheckFinished((ArBridgeAvailability)arBridgeAvailability);
                });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_OnCameraError))]
        private static void OnCameraError(int errorCount, System.IntPtr errorData) {
            Error error = new Error(errorCount, errorData);
            Instance.AddToQueue(() => {
                Instance.PrintError("On Camera Error", error);
                // Unlike the other camera callbacks, this one still logs through PrintError when
                // no SDK object was found and then skips the event.
                if (Instance._sdk != null) {
                    Instance._sdk.DeviceCamera.OnCameraError.Invoke(error);
                }
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_OnCameraOpened))]
        private static void OnCameraOpened() {
            Instance.AddToQueue(() => {
                Instance._sdk.DeviceCamera.OnCameraOpened.Invoke();
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_CameraFrameAvailable))]
        private static void CameraFrameAvailable(string identifier, UnityFrame unityFrame) {
            // Not queued: the frame goes to PluginManager right away, on whatever thread the
            // native side calls from. It is wrapped in a CameraFrame first.
            Instance._sdk.PluginManager.CameraFrameAvailable(identifier, new CameraFrame(unityFrame));
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_OnCameraReleased))]
        private static void OnCameraReleased(string identifier) {
            Instance.AddToQueue(() => {
                Instance._sdk.PluginManager.OnCameraReleased(identifier);
            });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_OnCameraReleaseFailed))]
        private static void OnCameraReleaseFailed(string identifier, int errorCount, IntPtr errorData) {
          Error error = new Error(errorCount, errorData);
          Instance.AddToQueue (() => {
              Instance.PrintError ("On Camera Released Failed", error);
              // The error has already been printed when PluginManager receives it, so the plugin
              // code does not need to log it again.
              Instance._sdk.PluginManager.OnCameraReleaseFailed(identifier, error);
          });
        }

        [MonoPInvokeCallback(typeof(NativeToManagedCallback_OnErrorRegisteringPlugin))]
        private static void OnErrorRegisteringPlugin(string identifier, int errorCount, IntPtr errorData) {
          // Like CameraFrameAvailable, this runs at once on the calling thread instead of being
          // queued. PrintError and PluginManager therefore run outside ExecuteQueue.
          Error error = new Error(errorCount, errorData);
          Instance.PrintError ("On Error Registering Plugin", error);
          Instance._sdk.PluginManager.OnErrorRegisteringPlugin (identifier, error);
        }
#endregion

        public TrackerManager() {
        }

        internal void Init() {
            // Order matters. Instance and _queue must exist before the function table reaches
            // native code, because every callback goes through Instance and most call AddToQueue.
            // Calling Init again replaces both, and jobs still waiting in the old queue are no
            // longer executed by ExecuteQueue.
            Instance = this;
            _queue = new TrackerManagerQueue();
            // _sdk can be null if no BelledexSDK is in the scene. PrintError and OnCameraError
            // check for null; the other callbacks that use _sdk do not.
            _sdk = UnityEngine.Object.FindObjectOfType<BelledexSDK>();
            // One pointer for each static callback, in a struct whose field names match the
            // callbacks. Adding a callback means adding a delegate type, a static method and a
            // field here.
            var unmanagedFunctions = new CSharpFunctions {
                DebugLogError = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_DebugLogError>(DebugLogError), 
                TargetCollectionResourceFailed = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_TargetCollectionResourceFailed>(TargetCollectionResourceFailed), 
                TargetCollectionResourceInitialized = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_TargetCollectionResourceInitialized>(TargetCollectionResourceInitialized), 
                CloudRecognitionServiceFailed = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CloudRecognitionServiceFailed>(CloudRecognitionServiceFailed), 
                CloudRecognitionServiceInitialized = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CloudRecognitionServiceInitialized>(CloudRecognitionServiceInitialized), 
                CloudRecognitionServiceResponseInterruption = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CloudRecognitionServiceResponseInterruption>(CloudRecognitionServiceResponseInterruption),
                CloudRecognitionServiceResponseSuccessful = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CloudRecognitionServiceResponseSuccessful>(CloudRecognitionServiceResponseSuccessful),
                CloudRecognitionServiceResponseFailed = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CloudRecognitionServiceResponseFailed>(CloudRecognitionServiceResponseFailed),
                TrackerInitializationError = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_TrackerInitializationError>(TrackerInitializationError),
                ImageTrackerFinishedLoading = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_ImageTrackerFinishedLoading>(ImageTrackerFinishedLoading),
                ErrorLoadingImageTracker = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_ErrorLoadingImageTracker>(ErrorLoadingImageTracker),
                ObjectTrackerFinishedLoading = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_ObjectTrackerFinishedLoading>(ObjectTrackerFinishedLoading),
                ErrorLoadingObjectTracker = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_ErrorLoadingObjectTracker>(ErrorLoadingObjectTracker),
                IsArBridgeSupported = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_IsArBridgeSupported>(IsArBridgeSupported),
                OnCameraError = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_OnCameraError>(OnCameraError),
                OnCameraOpened = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_OnCameraOpened>(OnCameraOpened),
                CameraFrameAvailable = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_CameraFrameAvailable>(CameraFrameAvailable),
                OnCameraReleased = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_OnCameraReleased>(OnCameraReleased),
                OnCameraReleaseFailed = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_OnCameraReleaseFailed>(OnCameraReleaseFailed),
                OnErrorRegisteringPlugin = Marshal.GetFunctionPointerForDelegate<NativeToManagedCallback_OnErrorRegisteringPlugin>(OnErrorRegisteringPlugin)
            };

            // Starts as the default handle so the finally block can tell whether Alloc succeeded
            // before it frees anything.
            GCHandle pinnedCSharpCallbacks = new GCHandle();
            try
            {
                // The table stays pinned only until the finally block frees it. Both
                // InitializeCSharpFunctions calls therefore get an address that is valid only for
                // the length of their call, and the same table serves both bridges.
                pinnedCSharpCallbacks = GCHandle.Alloc(unmanagedFunctions, GCHandleType.Pinned);
                var pinnedAddress = pinnedCSharpCallbacks.AddrOfPinnedObject();
                BelledexSDK.PlatformBridge.InitializeCSharpFunctions(pinnedAddress);
                BelledexSDK.BelledexBridge.InitializeCSharpFunctions(pinnedAddress);
            }
            catch (System.Exception exception)
            {
                Debug.LogError(String.Format("Error initializing C# functions! {0}", exception));
            }
            finally
            {
                if (pinnedCSharpCallbacks != default(GCHandle))
                {
                    pinnedCSharpCallbacks.Free();
                }
            }
        }

        /// <summary>
        /// Every deferred callback goes through this one queue, so queued jobs run only when
        /// ExecuteQueue is called, on the thread that calls it.
        /// </summary>
        private void AddToQueue(System.Action job) {
            _queue.Add(job);
        }

        /// <summary>
        /// Queued callback events, such as finished loading, recognition responses and camera open
        /// or error, take effect only when this runs.
        /// </summary>
        internal void ExecuteQueue() {
            _queue.Execute();
        }

        internal void RegisterTargetCollectionResource(TargetCollectionResource targetCollectionResource) {
            // Post-increment: the object is stored and initialized under the current id, then the
            // counter moves on. The first resource gets 0, the next gets 1.
            _registeredTargetCollectionResources.Add(_targetCollectionResourceId, targetCollectionResource);
            targetCollectionResource.OnInitialize(_targetCollectionResourceId++);
        }

        internal void RegisterCloudRecognitionService(CloudRecognitionService cloudRecognitionService) {
            // Same scheme as resources but with its own counter, so a service and a resource can
            // both have id 0 without clashing.
            _registeredCloudRecognitionServices.Add(_cloudRecognitionServiceId, cloudRecognitionService);
            cloudRecognitionService.OnInitialize(_cloudRecognitionServiceId++);
        }

        /// <summary>
        /// Unlike the other two Register methods, this returns the new id to the caller instead of
        /// passing it to an OnInitialize method. DeregisterTracker later reads it back from
        /// tracker.TrackerId.
        /// </summary>
        internal long RegisterTracker(Tracker tracker) {
            _trackers.Add(_trackerId, tracker);
            return _trackerId++;
        }

        public void DeregisterTracker(Tracker tracker) {
            // Dictionary.Remove returns false on an unknown id, so deregistering twice or
            // deregistering an unregistered tracker does nothing. Queued callbacks for that id
            // then log "not found".
            _trackers.Remove(tracker.TrackerId);
        }

        internal void UpdateTrackables(MarshalImageTarget[] imageTargets, MarshalObjectTarget[] objectTargets, float fov, Matrix viewMatrix) {
            // Only when the SDK drives the camera pose is the AR camera transform overwritten from
            // the view matrix. Otherwise the camera is left alone and only the targets are
            // updated.
            if (_sdk.ShouldDriveCameraPose()) {
                // The 16-element array holds the full 4x4 matrix. It is transposed, and
                // DecomposeMatrix splits the result into a position and a rotation for the camera
                // transform.
                float[] viewMatrixArray = new float[16];
                Matrix.CopyMatrix(viewMatrix, viewMatrixArray);   
                var viewTransposeMatrix = Math.CreateTransposeMatrix(viewMatrixArray);
                Math.DecomposeMatrix(ref viewTransposeMatrix, out var cameraPosition, out var cameraRotation);

                var cameraObject = _sdk.ARCamera.transform;
                cameraObject.position = cameraPosition;
                cameraObject.rotation = cameraRotation;
            }

            // Each image tracker gets the whole imageTargets array and each object tracker the
            // whole objectTargets array, both with the same fov. A tracker of any other type gets
            // nothing. UpdateTargets must not register or deregister trackers, because changing
            // _trackers during this foreach throws.
            foreach (var tracker in _trackers.Values) {
                if (tracker is ImageTracker imgTracker) {
                    imgTracker.UpdateTargets(imageTargets, fov);
                }
                else if (tracker is ObjectTracker objTracker) {
                    objTracker.UpdateTargets(objectTargets, fov);
                }
            }
        }

        private void PrintError (string message, Error error)
        {
            // With no SDK object found, errors are always logged. With an SDK object, its
            // PrintErrorsToConsole setting decides.
            if (_sdk == null || _sdk.PrintErrorsToConsole) {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine (message);
                AppendError (builder, error);
                Debug.LogError(builder.ToString());
            }
        }

        /// <summary>
        /// Recurses through the chain of underlying errors and nests each one under an "Underlying
        /// Error:" header. An error with one underlying error gives three detail lines, the header,
        /// then three more lines.
        /// </summary>
        private void AppendError (StringBuilder stringBuilder, Error error)
        {
            stringBuilder.AppendLine(String.Format("        Error Code: {0}", error.Code));
            stringBuilder.AppendLine("        Error Domain: " + error.Domain);
            stringBuilder.AppendLine("        Error Message: " + error.Message);
            if (error.UnderlyingError != null)
            {
                stringBuilder.AppendLine("    Underlying Error: ");
                AppendError(stringBuilder, error.UnderlyingError);
            }
        }
    }
}
