using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Math = Belledex.Internal.Math;

namespace Belledex
{
	/// <summary>
	/// Base class for all trackers.
	/// </summary>
	public abstract class Tracker : MonoBehaviour
	{
		[Serializable]
		public class OnTargetsLoadedEvent : UnityEvent {}
		[Serializable]
		public class OnErrorLoadingTargetsEvent : UnityEvent<Error> {}
		[Serializable]
		public class OnInitializationErrorEvent : UnityEvent<Error> {}

		private readonly Dictionary<Trackable, HashSet<RecognizedTarget>> _registeredTrackables =
			new Dictionary<Trackable, HashSet<RecognizedTarget>>();

		private readonly HashSet<RecognizedTarget>
			_cachedTrackedTargets = new HashSet<RecognizedTarget>();

		private readonly HashSet<RecognizedTarget>
			_cachedTargetsToAdd = new HashSet<RecognizedTarget>();

		private readonly HashSet<RecognizedTarget>
			_cachedTargetsToRemove = new HashSet<RecognizedTarget>();

		private readonly Dictionary<Trackable, HashSet<RecognizedTarget>> _targetsAddedThisFrame =
			new Dictionary<Trackable, HashSet<RecognizedTarget>>();

		[HideInInspector]
		public OnTargetsLoadedEvent OnTargetsLoaded = new OnTargetsLoadedEvent();

		[HideInInspector]
		public OnErrorLoadingTargetsEvent OnErrorLoadingTargets = new OnErrorLoadingTargetsEvent();

		[HideInInspector]
		public OnInitializationErrorEvent OnInitializationError = new OnInitializationErrorEvent();

		protected BelledexSDK _sdk;

		protected bool Initialized { get; private set; }

		internal long TrackerId { get; private set; }

		/// <summary>
		/// Awake is called when the script instance is being loaded.
		/// </summary>
		protected virtual void Awake()
		{
			_sdk = FindObjectOfType<BelledexSDK>();
			if (_sdk)
			{
				_sdk.RegisterTracker(this);
				return;
			}

			Debug.LogError("Tracker was unable to find the BelledexSDK object.");
		}

		private void Start()
		{
			// Trackers can be added at runtime, making sure they are properly initialized
			if (_sdk.Initialized && !Initialized)
			{
				Initialize();
				OnEnable();
			}
		}

		/// <summary>
		/// Register the trackable as a child of this tracker.
		/// Tracking this object's position and using it as a parent for all targets this trackable 
		/// is enabled to track.
		/// </summary>
		internal void RegisterTrackable(Trackable trackable)
		{
			if (!trackable.transform.IsChildOf(transform))
			{
				Debug.LogError("The available trackable does not belong to this tracker!");
				return;
			}
			
			// Dictionary.Add throws if the same trackable registers twice. A trackable outside
			// this tracker's hierarchy is never added.
			_registeredTrackables.Add(trackable, new HashSet<RecognizedTarget>());
		}

		protected virtual void OnEnable()
		{
			if (Initialized)
			{
				OnActivate();
			}
		}

		private void Initialize()
		{
			if (!Initialized)
			{
				TrackerId = _sdk.TrackerManager.RegisterTracker(this);

				OnInitialize();
				Initialized = true;
			}
		}

		internal void OnBelledexSDKInitialized()
		{
			Initialize();

			if (enabled)
			{
				OnEnable();
			}
		}

		protected virtual void OnDisable()
		{
			if (_sdk.TrackerManager != null)
			{
				foreach (var trackableIndexList in _registeredTrackables)
				{
					//call the LOST events for currently tracked objects
					foreach (var target in trackableIndexList.Value)
					{
						trackableIndexList.Key.OnTargetLost(target);
						trackableIndexList.Key.DestroyDrawable(target);
					}

					//clear the list since they are not active anymore
					trackableIndexList.Value.Clear();
				}
			}
		}

		private void OnDestroy()
		{
			_sdk.TrackerManager?.DeregisterTracker(this);
		}

		/// <summary>
		/// Notifies the tracker whenever something was changed in the recognized targets list
		/// </summary>
		internal void TrackablesChanged(float fov, HashSet<RecognizedTarget> currentTargets)
		{
			// If any model-view matrix fails the check, the whole frame is skipped. No targets are
			// added or removed and no poses change.
			foreach (var target in currentTargets)
			{
				if (!Math.CheckMatrix(target.ModelViewMatrix))
				{
					return;
				}
			}

			//clear the caches
			_cachedTrackedTargets.Clear();

			if (_registeredTrackables.Count > 0)
			{
				_targetsAddedThisFrame.Clear();

				foreach (var trackableIndexList in _registeredTrackables)
				{
					_cachedTargetsToAdd.Clear();
					_cachedTargetsToRemove.Clear();
					//get the targets to remove for this trackable
					foreach (var knownTarget in trackableIndexList.Value)
					{
						if (!currentTargets.Contains(knownTarget))
						{
							_cachedTargetsToRemove.Add(knownTarget);
						}
					}


					//get the targets to add for this trackable
					//look for all new targets which are compatible with this trackable
					foreach (var target in currentTargets)
					{
						//by checking the targets, we evaluate all targets since the recognized list is ordered than unknown to known
						//this also ensures that the added list is ordered as well
						if (!target.IsKnown)
						{
							//found a new target which was not added and matches this trackable
							if (!trackableIndexList.Value.Contains(target) && trackableIndexList.Key.IncludesTargetName(target.Name))
							{
								_cachedTargetsToAdd.Add(target);
								target.IsKnown = true;
							}
						}
					}

					//call the events for the changed targets
					//remove them first so we can handle all removed drawables first
					foreach (var target in _cachedTargetsToRemove)
					{
						trackableIndexList.Value.Remove(target);
						trackableIndexList.Key.OnTargetLost(target);
						trackableIndexList.Key.DestroyDrawable(target);
					}

					foreach (var target in _cachedTargetsToAdd)
					{
						trackableIndexList.Value.Add(target);
						trackableIndexList.Key.CreateDrawable(target);

						HashSet<RecognizedTarget> addedTargetsPerTrackable;
						if (_targetsAddedThisFrame.TryGetValue(trackableIndexList.Key, out addedTargetsPerTrackable))
						{
							addedTargetsPerTrackable.Add(target);
						}
						else
						{
							var newStore = new HashSet<RecognizedTarget> { target };
							_targetsAddedThisFrame.Add(trackableIndexList.Key, newStore);
						}
					}
				}

				// merge all targets
				foreach (var trackableIndexList in _registeredTrackables)
				{
					if (trackableIndexList.Value.Count > 0)
					{
						foreach (var target in trackableIndexList.Value)
						{
							_cachedTrackedTargets.Add(target);
						}
					}
				}

				// The projection is reset before poses are applied and the camera is set up again
				// afterwards. Each frame therefore starts from the default projection rather than
				// stacking flips.
				PrepareCamera();
				//apply the model view matrix 
				foreach (var target in _cachedTrackedTargets)
				{
					Trackable trackable;
					var drawable = GetDrawableForTarget(target, out trackable);
					var absolutTransform = Math.CreateTransposeMatrix(target.ModelViewMatrix);

					Vector3 targetPosition = Math.ExtractTranslationFromMatrix(ref absolutTransform);

					var imageTrackable = trackable as ImageTrackable;
					var imageTarget = target as ImageTarget;
					if (imageTarget != null && imageTrackable != null && imageTrackable.ScalingMode == ScalingMode.FullScale)
					{
						//if the image trackable is a full scale image trackable, the distance of the object should be changed to 
						//match the height of the targets physical height
						Vector3 vectorToTarget = targetPosition - _sdk.ARCamera.transform.position;
						float distanceToTarget = vectorToTarget.magnitude;
						float targetPhysicalHeight = imageTarget.GetPhysicalTargetHeight();

						if (targetPhysicalHeight <= 0)
						{
							//use meter as reference unit if we do not know the actual physical height
							targetPhysicalHeight = 1000;
						}

						
						//adapt the physical height according to the target aspect ratio
						Vector2 targetSize = imageTarget.Scale;
						// For wide targets, the height is multiplied by the aspect ratio. For
						// example, a scale of (2,1) doubles the height.
						if (targetSize.x > targetSize.y)
						{
							float ratio = targetSize.x / targetSize.y;
							targetPhysicalHeight = targetPhysicalHeight * ratio;
						}

						// The distance is scaled by physical height in millimetres over 1000. For
						// example, a 200 mm target seen 5 units away is placed 1 unit away.
						float distanceToPlane = distanceToTarget * targetPhysicalHeight / 1000.0f;

						if (imageTarget.TargetType == ImageTargetType.Spatial)
						{
							distanceToPlane /= targetSize.x;
						}
						
						targetPosition = _sdk.ARCamera.transform.position + vectorToTarget.normalized * distanceToPlane;
					}

					drawable.transform.localPosition = targetPosition;
					drawable.transform.localRotation = Math.ExtractRotationFromMatrix(ref absolutTransform);
				}

				//call new target events
				foreach (var pair in _targetsAddedThisFrame)
				{
					foreach (var target in pair.Value)
					{
						pair.Key.OnTargetRecognized(target);
					}
				}

				FinalizeCamera(fov);
			}
		}

		/// <summary>
		/// Returns the drawable for a target.
		/// </summary>
		/// <returns>The drawable.</returns>
		/// <param name="target">Target.</param>
		private Transform GetDrawableForTarget(RecognizedTarget target, out Trackable parentTrackable)
		{
			foreach (var trackableIndexList in _registeredTrackables)
			{
				GameObject drawable = trackableIndexList.Key.GetDrawable(target);

				if (drawable != null)
				{
					parentTrackable = trackableIndexList.Key;
					return drawable.transform;
				}
			}

			parentTrackable = null;
			return null;
		}

		private void PrepareCamera()
		{
			if (_sdk.CameraFrameRenderer != null && _sdk.ARCamera != null)
			{
				_sdk.ARCamera.ResetProjectionMatrix();
			}
		}

		private void FinalizeCamera(float fieldOfView)
		{
			if (_sdk.CameraFrameRenderer == null)
			{
				return;
			}

			var arCameraComponent = _sdk.ARCamera;
			if (arCameraComponent == null)
			{
				return;
			}
			
			arCameraComponent.fieldOfView = fieldOfView;

			//invert the projection when something was rendered onto a RenderTexture
			if (_sdk.CameraFrameRenderer.SceneRenderer.FlipHorizontal)
			{
				arCameraComponent.ResetProjectionMatrix();

				float cameraToSurfaceAngle = BelledexSDK.BelledexBridge.GetCameraToSurfaceAngle();
				Vector3 newScale;
				// At surface angles near 0 or 180 degrees, the editor and Direct3D11 flip X and
				// other devices flip Y. At other angles, only Direct3D11 flips Y.
				if (Mathf.Approximately(cameraToSurfaceAngle, 0) || Mathf.Approximately(cameraToSurfaceAngle, 180))
				{
					//for the editor and DX11 any rotation which equals portrait landscape switches X verus Y axis
					if (Application.isEditor || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
					{
						newScale = new Vector3(-1, 1, 1);
					}
					else
					{
						newScale = new Vector3(1, -1, 1);
					}
				}
				else
				{
					//for the editor and DX11 any rotation which equals landscape portrait switches Y verus X axis
					if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
					{
						newScale = new Vector3(1, -1, 1);
					}
					else
					{
						newScale = new Vector3(-1, 1, 1);
					}
				}

				// Multiplying by a negative-axis scale mirrors the projection along one axis.
				// Which axis depends on the surface angle and on the editor or Direct3D11 case.
				arCameraComponent.projectionMatrix *= Matrix4x4.Scale(newScale);
			}
		}

		/// <summary>
		/// Called after the BelledexSDK is initialized.
		/// Recognition will not start until this method has returned. 
		/// At this point targets, trackables and their transformations are available for recognition.
		/// </summary>
		protected abstract void OnInitialize();


		/// <summary>
		/// Called when this tracker becomes active.
		///
		/// Recognition can start at this point and will start immediately if nothing else is recognised.
		/// </summary>
		protected abstract void OnActivate();

		internal abstract void OnTargetsLoadedInternal();
		
		internal abstract void OnErrorLoadingTargetsInternal(Error error);
	}
}
