using System.Collections.Generic;
using UnityEngine;
// ReSharper disable once FormalParameterTypeCanBeEnumerable.Global
// ReSharper disable once InconsistentNaming

namespace Belledex
{
    /// <summary>
    /// Tracks <see cref="ObjectTarget"/>s from a <see cref="TargetCollectionResource"/>.
    /// </summary>
    [HelpURL("https://www.belledex.example/external/doc/expertedition/reference/html/class_belledex_1_1_object_tracker.html")]
    public class ObjectTracker : Tracker
    {
        [SerializeField, HideInInspector]
        private TargetCollectionResource _targetCollectionResource;

        /// <summary>
        /// The resource containing the <see cref="ObjectTarget"/>s to be recognized.
        /// </summary>
        public TargetCollectionResource TargetCollectionResource
        {
            get
            {
                return _targetCollectionResource;
            }
            set
            {
                _targetCollectionResource = value;
            }
        }

        [SerializeField, HideInInspector]
        private int _maximumNumberOfConcurrentTrackableTargets = 1;

        /// <summary>
        /// The maximum number of <see cref="Trackable"/>s which can be retrieved by the <see cref="Belledex.AROrigin"/> for processing
        /// (fewer <see cref="Trackable"/>s might be passed if processed on a single cycle).
        /// </summary>
        public int MaximumNumberOfConcurrentTrackableTargets
        {
            get
            {
                return _maximumNumberOfConcurrentTrackableTargets;
            }
            set
            {
                _maximumNumberOfConcurrentTrackableTargets = value;
            }
        }

        [SerializeField, HideInInspector]
        private TrackerEfficiencyMode _trackerEfficiencyMode;

        /// <summary>
        /// Controls the <see cref="Tracker"/>'s efficiency, which in turn affects FPS, CPU and battery consumption.
        /// </summary>
        public TrackerEfficiencyMode TrackerEfficiencyMode
        {
            get
            {
                return _trackerEfficiencyMode;
            }
            set
            {
                _trackerEfficiencyMode = value;
            }
        }

        [SerializeField, HideInInspector]
        private string _targetNameForAlignmentInitialization = "";

        /// <summary>
        /// The name of a target that will be used to align the world (see useAlignmentInitialization to enable this feature).
        /// </summary>
        public string TargetNameForAlignmentInitialization
        {
            get
            {
                return _targetNameForAlignmentInitialization;
            }
            set
            {
                _targetNameForAlignmentInitialization = value;
            }
        }

        [SerializeField, HideInInspector]
        private bool _useAlignmentInitialization;

        /// <summary>
        /// Indicates whether alignment initialization should be used to align the world brefore recognizing the target specified by <see cref="TargetNameForAlignmentInitialization"/>.
        /// When enabled, the user needs to rotate the physical target on the y-axis to perfectly match the target and on-screen bar indicator.
        /// After this first interaction the content will be aligned correctly with regards to the physical target.
        /// </summary>
        public bool UseAlignmentInitialization
        {
            get
            {
                return _useAlignmentInitialization;
            }
            set
            {
                // Only a real change re-sends the recognition type to the native tracker, so
                // assigning the same value again makes no bridge call.
                if (_useAlignmentInitialization != value)
                {
                    _useAlignmentInitialization = value;
                    UpdateRecognitionType();
                }
            }
        }

        private bool IsRegistered { get; set; }

        protected override void OnInitialize()
        {
            TargetCollectionResource.Register(_sdk.TrackerManager);
        }

        protected override void OnActivate()
        {
            // Before initialization nothing is sent to the native side.
            if (Initialized)
            {
                TargetCollectionResource.OnEnable();
                // A tracker that was already created natively and is only switched off is
                // re-enabled rather than created a second time.
                if (IsRegistered && !BelledexSDK.BelledexBridge.IsObjectTrackerEnabled(TrackerId))
                {
                    BelledexSDK.BelledexBridge.SetObjectTrackerEnable(TrackerId, true);
                }
                else if (!IsRegistered)
                {
                    // Only the first activation creates the native tracker with the current
                    // limits and efficiency mode; IsRegistered then records that a native
                    // instance exists.
                    BelledexSDK.BelledexBridge.InstantiateObjectTrackerWithTargetCollectionResource(TrackerId, _maximumNumberOfConcurrentTrackableTargets,
                        (int)_trackerEfficiencyMode, TargetCollectionResource.Identifier);
                    IsRegistered = true;
                }
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Native tracking is switched off before the resource is told it is disabled.
            BelledexSDK.BelledexBridge.SetObjectTrackerEnable(TrackerId, false);
            TargetCollectionResource.OnDisable ();
        }

        private void OnDestroy()
        {
            // The native tracker is destroyed and IsRegistered cleared, so a later activation
            // would create it again.
            BelledexSDK.BelledexBridge.DestroyObjectTracker(TrackerId);
            TargetCollectionResource.OnDestroy ();
            IsRegistered = false;
        }

        internal override void OnTargetsLoadedInternal()
        {
            OnTargetsLoaded.Invoke();
            // The recognition type is applied only once targets are loaded, so the alignment
            // target name can be resolved.
            UpdateRecognitionType();
        }

        internal override void OnErrorLoadingTargetsInternal(Error error)
        {
            OnErrorLoadingTargets.Invoke(error);
        }

        private readonly HashSet<RecognizedTarget> _recognizedTargets = new HashSet<RecognizedTarget>();
        private readonly HashSet<RecognizedTarget> _updatedTargets = new HashSet<RecognizedTarget>();
        /// <summary>
        /// Rebuilds the set of recognized targets from one native update: entries for other
        /// trackers are ignored, known targets keep their object and get a new pose, unknown ones
        /// become new ObjectTargets, and targets absent from this update are dropped.
        /// </summary>
        internal void UpdateTargets(MarshalObjectTarget[] targets, float fov)
        {
            _updatedTargets.Clear();
            foreach (var target in targets)
            {
                if (target.TrackerId == TrackerId)
                {
                    var found = false;
                    foreach (var recognizedTarget in _recognizedTargets)
                    {
                        // A match needs both the same id and the same name.
                        if (target.TargetId == recognizedTarget.TargetId && string.Equals(target.Name, recognizedTarget.Name))
                        {
                            Matrix.CopyMatrix(target.ModelViewMatrix, recognizedTarget.ModelViewMatrix);
                            _updatedTargets.Add(recognizedTarget);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // The native matrix is copied into a fresh 16-element array so the new
                        // target owns its pose.
                        var newObjectPose = new float[16];
                        Matrix.CopyMatrix(target.ModelViewMatrix, newObjectPose);

                        var newTarget = new ObjectTarget(target.Name, target.TargetId, newObjectPose, target.TargetScale);
                        _updatedTargets.Add(newTarget);
                    }
                }
            }

            // Copying back into the long-lived set keeps the same set instance handed to
            // TrackablesChanged on every call.
            _recognizedTargets.Clear();
            foreach (var updatedTarget in _updatedTargets)
            {
                _recognizedTargets.Add(updatedTarget);
            }

            TrackablesChanged(fov, _recognizedTargets);
        }

        /// <summary>
        /// If alignment initialization is enabled, invokes native code to update the alignment of the content with respect to the user's interactions.
        /// </summary>
        /// <param name="pose">The Unity pose matrix that indicates the user's interaction progress and orientation with respect to the actual physical target.</param>
        public void UpdateAlignmentPose(Matrix4x4 pose)
        {
            // Does nothing unless alignment initialization is enabled.
            if (!_useAlignmentInitialization)
            {
                return;
            }

            float cameraToSurfaceAngle;
            // In the editor the angle comes from the bridge in 90-degree steps and is remapped to
            // the signed convention used on device, for example 90 becomes -90 and 270 becomes 90;
            // any other value falls back to 0.
            if (Application.isEditor)
            {
                cameraToSurfaceAngle = BelledexSDK.BelledexBridge.GetCameraToSurfaceAngle();
                switch (cameraToSurfaceAngle)
                {
                    case 0:
                        cameraToSurfaceAngle = 0;
                        break;
                    case 90:
                        cameraToSurfaceAngle = -90;
                        break;
                    case 180:
                        cameraToSurfaceAngle = 180;
                        break;
                    case 270:
                        cameraToSurfaceAngle = 90;
                        break;
                    default:
                        cameraToSurfaceAngle = 0;
                        break;
                }
            }
            else
            {
                cameraToSurfaceAngle = Screen.orientation switch
                {
                    ScreenOrientation.Portrait => -90,
                    ScreenOrientation.PortraitUpsideDown => 90,
                    ScreenOrientation.LandscapeLeft => 0,
                    ScreenOrientation.LandscapeRight => 180,
                    _ => 0
                };
                // This device model gets an extra half turn, so Portrait gives -90 + 180 = 90.
                if (SystemInfo.deviceName.Contains("Nexus 5X"))
                {
                    cameraToSurfaceAngle += 180;
                }
            }

            var arOrigin = Matrix4x4.Rotate(Quaternion.Euler(90, 0, 0));
            var initial = Matrix4x4.Rotate(Quaternion.Euler(-90, 0, 0));
            var scale = Matrix4x4.Scale(new Vector3(1, 1, -1));
            // Rotates 90 degrees about x and flips z, converting between Unity's left-handed space
            // and the right-handed pose space expected natively.
            var unitySpaceTransform = arOrigin * scale;
            var rotationTransform = Matrix4x4.Rotate(Quaternion.Euler(0, 0, -cameraToSurfaceAngle));
            // The screen rotation is applied before the pose, and the space conversion on both
            // ends keeps the result in the native convention.
            var jsStylePoseWithAdjustment = unitySpaceTransform * initial * rotationTransform * pose * unitySpaceTransform;
            // The fields are transposed, mNM taking mMN, to match the native matrix layout.
            var unityPose = new Matrix
            {
                m00 = jsStylePoseWithAdjustment.m00,
                m01 = jsStylePoseWithAdjustment.m10,
                m02 = jsStylePoseWithAdjustment.m20,
                m03 = jsStylePoseWithAdjustment.m30,
                m10 = jsStylePoseWithAdjustment.m01,
                m11 = jsStylePoseWithAdjustment.m11,
                m12 = jsStylePoseWithAdjustment.m21,
                m13 = jsStylePoseWithAdjustment.m31,
                m20 = jsStylePoseWithAdjustment.m02,
                m21 = jsStylePoseWithAdjustment.m12,
                m22 = jsStylePoseWithAdjustment.m22,
                m23 = jsStylePoseWithAdjustment.m32,
                m30 = jsStylePoseWithAdjustment.m03,
                m31 = jsStylePoseWithAdjustment.m13,
                m32 = jsStylePoseWithAdjustment.m23,
                m33 = jsStylePoseWithAdjustment.m33
            };
            BelledexSDK.BelledexBridge.UpdateAlignmentPose(TrackerId, unityPose);
        }

        internal void UpdateRecognitionType()
        {
            // With no alignment target name nothing is sent; Focus is used while alignment
            // initialization is on, Immediate otherwise.
            if (_targetNameForAlignmentInitialization != "")
            {
                var mode = _useAlignmentInitialization ? ObjectTrackerRecognitionType.Focus : ObjectTrackerRecognitionType.Immediate;
                BelledexSDK.BelledexBridge.ChangeRecognitionType(TrackerId, _targetNameForAlignmentInitialization, mode);
            }
        }

    }
}
