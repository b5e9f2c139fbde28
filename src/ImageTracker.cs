/*
 * Registers the tracker's target source, creates or re-enables the native image tracker through
 * the SDK bridge, and turns target reports into a stable set of recognized targets. The source is
 * either a target collection resource or a cloud recognition service, chosen by TargetSourceType.
 * OnInitialize registers the source with the tracker manager. Once initialized, OnActivate
 * instantiates the native tracker the first time and later only re-enables it; OnDisable turns it
 * off and OnDestroy destroys it. UpdateTargets reuses the same target objects across reports while
 * their id and name match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Belledex
{
    [HelpURL("https://www.belledex.com/external/doc/expertedition/reference/html/class_belledex_1_1_image_tracker.html")]
    public class ImageTracker : Tracker
    {
        [SerializeField, HideInInspector]
        private TargetSourceType _targetSourceType;

        [SerializeField, HideInInspector]
        private TargetCollectionResource _targetCollectionResource;

        [SerializeField, HideInInspector]
        private CloudRecognitionService _cloudRecognitionService;

        [SerializeField, HideInInspector]
        private int _maximumNumberOfConcurrentTrackableTargets = 1;

        /// <summary>
        /// Read only when OnActivate instantiates the native tracker, like the other tracker
        /// settings here; later changes are not sent while the tracker stays registered.
        /// </summary>
        [SerializeField, HideInInspector]
        private ImageRecognitionRangeExtension _rangeExtension = ImageRecognitionRangeExtension.Auto;

        [SerializeField, HideInInspector]
        private TrackerEfficiencyMode _trackerEfficiencyMode;

        public TargetSourceType TargetSourceType
        {
            get { return _targetSourceType; }
            set { _targetSourceType = value; }
        }

        public TargetCollectionResource TargetCollectionResource
        {
            get { return _targetCollectionResource; }
            set { _targetCollectionResource = value; }
        }

        public CloudRecognitionService CloudRecognitionService
        {
            get { return _cloudRecognitionService; }
            set { _cloudRecognitionService = value; }
        }

        public int MaximumNumberOfConcurrentTrackableTargets
        {
            get { return _maximumNumberOfConcurrentTrackableTargets; }
            set { _maximumNumberOfConcurrentTrackableTargets = value; }
        }

        public ImageRecognitionRangeExtension RangeExtension
        {
            get
            {
                return _rangeExtension;
            }
            set
            {
                _rangeExtension = value;
            }
        }

        public TrackerEfficiencyMode TrackerEfficiencyMode
        {
            get { return _trackerEfficiencyMode; }
            set { _trackerEfficiencyMode = value; }
        }

        // Represents a dictionary with target names as keys and physical image height of the images in the target collection as values. 
        public Dictionary<string, float> PhysicalTargetImageHeights { get; set; }

        private TargetSource TargetSource
        {
            get
            {
                // Any TargetSourceType other than TargetCollectionResource selects the cloud
                // service. The cast to the common base gives both branches of the conditional one
                // type.
                return TargetSourceType == TargetSourceType.TargetCollectionResource
                    ? (TargetSource) TargetCollectionResource
                    : CloudRecognitionService;
            }
        }
        
        /// <summary>
        /// Targets from the last update; reused entries have their matrices overwritten in place.
        /// </summary>
        private readonly HashSet<RecognizedTarget> _recognizedTargets = new HashSet<RecognizedTarget>();
        /// <summary>
        /// Filled while _recognizedTargets is being enumerated for matches, because a HashSet
        /// cannot be changed during its own enumeration.
        /// </summary>
        private readonly HashSet<RecognizedTarget> _updatedTargets = new HashSet<RecognizedTarget>();
        
        /// <summary>
        /// Set once the native tracker is instantiated and cleared in OnDestroy. It decides whether
        /// OnActivate creates the tracker or only re-enables it.
        /// </summary>
        private bool _isRegistered;
        private bool IsRegistered
        {
            get { return _isRegistered; }
            set { _isRegistered = value; }
        }

        protected override void OnInitialize()
        {
            // Registers whichever source TargetSource selects at this moment; a later
            // TargetSourceType change does not register the other source here.
            TargetSource.Register(_sdk.TrackerManager);

        }

        protected override void OnActivate()
        {
            // Before initialization the call does nothing, not even enabling the target source.
            if (Initialized)
            {
                TargetSource.OnEnable();

                // A registered tracker is only re-enabled if needed, never instantiated again.
                if (IsRegistered)
                {
                    if (!BelledexSDK.BelledexBridge.IsImageTrackerEnabled(TrackerId))
                    {
                        BelledexSDK.BelledexBridge.SetImageTrackerEnable(TrackerId, true);
                    }
                    return;
                }
                
                // Null is sent when no heights are given. Pairs are flattened with "||" as the
                // separator, so {a:0.1, b:0.2} becomes "a||0.1||b||0.2". A target name that
                // contains "||" would break the pairing. Values are formatted with the invariant
                // culture, so 0.1 is "0.1" whatever the device's locale.
                string physicalTargetImageHeightsEncoded = null;
                if (PhysicalTargetImageHeights != null)
                {
                    var builder = new StringBuilder();
                    bool isFirstPair = true;
                    foreach (var entry in PhysicalTargetImageHeights)
                    {
                        if (isFirstPair) {
                            isFirstPair = false;
                        } else {
                            builder.Append("||");
                        }
                        
                        builder.Append(entry.Key);
                        builder.Append("||");
                        builder.Append(entry.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    physicalTargetImageHeightsEncoded = builder.ToString();
                }

                // Both calls pass the encoded heights, range extension, efficiency mode and the
                // source's identifier. Only the collection variant takes the concurrent target
                // limit.
                if (TargetSourceType == TargetSourceType.TargetCollectionResource)
                {
                    BelledexSDK.BelledexBridge.InstantiateImageTrackerWithTargetCollectionResource(TrackerId,
                        physicalTargetImageHeightsEncoded, _maximumNumberOfConcurrentTrackableTargets,
                        (int) RangeExtension, (int) TrackerEfficiencyMode, TargetSource.Identifier);
                }
                else
                {
                    BelledexSDK.BelledexBridge.InstantiateImageTrackerWithCloudRecognitionService(TrackerId,
                        physicalTargetImageHeightsEncoded,
                        (int) RangeExtension, (int) TrackerEfficiencyMode, TargetSource.Identifier);
                }

                IsRegistered = true;

            }
        }

        protected override void OnDisable()
        {
            // The base class runs its own disabling first. The native tracker is then switched
            // off, not destroyed, and IsRegistered stays true, so a later OnActivate only
            // re-enables it.
            base.OnDisable(); 
            
            BelledexSDK.BelledexBridge.SetImageTrackerEnable(TrackerId, false);
            TargetSource.OnDisable();
        }

        private void OnDestroy()
        {
            // Destroys the native tracker and the source's state. Clearing IsRegistered means a
            // later OnActivate would instantiate the tracker again.
            BelledexSDK.BelledexBridge.DestroyImageTracker(TrackerId);
            TargetSource.OnDestroy();
            IsRegistered = false;
        }

        internal override void OnTargetsLoadedInternal() {
            OnTargetsLoaded.Invoke();
        }

        internal override void OnErrorLoadingTargetsInternal (Error error) {
            OnErrorLoadingTargets.Invoke(error);
        }

        /// <summary>
        /// Keeps only reports carrying this tracker's id and matches each against the previous set
        /// by TargetId and Name. A match keeps the existing object and copies in the new model-view
        /// matrix; no match creates a new ImageTarget. Targets missing from the report drop out.
        /// Example: previous {A} and report [A, B] give {A (same object, new matrix), B (new)}, and
        /// a following report [B] gives {B}.
        /// </summary>
        internal void UpdateTargets(MarshalImageTarget[] targets, float fov)
        {
            _updatedTargets.Clear();

            foreach (var target in targets)
            {
                if (target.TrackerId == TrackerId)
                {
                    bool matchFound = false;
                    foreach (var existingImageTarget in _recognizedTargets)
                    {
                        if (target.TargetId == existingImageTarget.TargetId && string.Equals(target.Name, existingImageTarget.Name))
                        {
                            Matrix.CopyMatrix(target.ModelViewMatrix, existingImageTarget.ModelViewMatrix);
                            _updatedTargets.Add(existingImageTarget);
                            matchFound = true;
                            break;
                        }
                    }

                    if (!matchFound)
                    {
                        // The new target gets its own 16-element array, which CopyMatrix fills
                        // from the report.
                        float[] modelViewMatrix = new float[16];
                        Matrix.CopyMatrix(target.ModelViewMatrix, modelViewMatrix);
                        ImageTarget newImageTarget = new ImageTarget(target.Name, target.TargetId, modelViewMatrix, target.TargetScale, target.PhysicalTargetHeight, target.TargetType, target.TargetCircumferenceBase, target.TargetCircumferenceTop);
                        _updatedTargets.Add(newImageTarget);
                    }
                }
            }

            // The field is readonly, so the set is emptied and refilled; any target not placed in
            // _updatedTargets is dropped at this point.
            _recognizedTargets.Clear();

            foreach (var updatedTarget in _updatedTargets) {
                _recognizedTargets.Add(updatedTarget);
            }
            
            // The field of view and the rebuilt set go to the base class, which receives the same
            // set instance on every call.
            TrackablesChanged(fov, _recognizedTargets);
        }
    }
}
