using System;
using System.Runtime.InteropServices;
using Belledex;
using UnityEngine;

namespace Belledex
{
	/// <summary>
	/// Enables interaction with native code via BelledexBridge, which invokes the plugin defined in the native platforms
	/// (Android, iOS, Universal Windows Platform).
	/// </summary>
    [HelpURL("https://www.belledex.example/external/doc/expertedition/reference/html/class_belledex_1_1_plugin.html")]
    public class Plugin : MonoBehaviour
	{
        private bool _initialized;

        private BelledexSDK _sdk;

        [SerializeField, HideInInspector]
		private string _identifier;
		/// <summary>
		/// The Plugin's unique string identifier.
		/// </summary>
		public string Identifier
        {
            get
            {
                return _identifier;
            }
            set
            {
                // Identifier, HasInputModule and RequestsCameraFrameRendering are passed to the
                // native side only at registration, so after that they can no longer change and a
                // change attempt only logs an error.
                if (_initialized == false)
                {
                    _identifier = value;
                }
                else
                {
                    PrintInitializationError(nameof(Identifier));
                }
            }
        }

        [SerializeField, HideInInspector]
		private bool _hasInputModule = false;
		/// <summary>
		/// Indicates whether the Plugin handles camera streaming.
		/// </summary>
        public bool HasInputModule
        {
            get
            {
                return _hasInputModule;
            }
            set
            {
                if (_initialized == false)
                {
                    _hasInputModule = value;
                }
                else
                {
                    PrintInitializationError(nameof(HasInputModule));
                }
            }
        }

        private float _cameraToSurfaceAngle = 0.0f;

        /// <summary>
        /// The angle measured between the ground (horizontal area perpendicular to gravity) and outwards direction of the camera.
        /// Usually determined by device orientation. The SDK needs this information to correctly project the world into 3D space.
        /// </summary>
        public float CameraToSurfaceAngle
        {
            set
            {
                // The angle matters only for plugins that stream camera frames.
                if (_hasInputModule == false)
                {
                    Debug.LogError("CameraToSurfaceAngle should only be set when the Plugin has an Input Module!");
                    return;
                }

                // Changes of 0.01 or less are ignored to avoid repeated bridge calls for the same
                // orientation.
                if (Math.Abs(_cameraToSurfaceAngle - value) > 0.01f)
                {
                    _cameraToSurfaceAngle = value;
                    BelledexSDK.BelledexBridge.SetInputModuleCameraToSurfaceAngle(_identifier, _cameraToSurfaceAngle);
                }
            }
        }

        /// <summary>
        /// Gets the frame id of the last frame processed for rendering.
        /// </summary>
        public long GetProcessedFrameId()
        {
            if (_initialized == false)
            {
                // -1 means no frame id is available because the plugin is not registered natively
                // yet.
                return -1;
            }
            return BelledexSDK.BelledexBridge.GetRenderFrameId();
        }

        [SerializeField, HideInInspector]
        private bool _requestsCameraFrameRendering = false;

        /// <summary>
        /// Sets whether the plugin requests Currently Processed Camera Frame Rendering which is needed for requests like
        /// <see cref="SDKBase.RequestRenderedCurrentlyProcessedCameraFrameForRendering"/>.
        /// </summary>
        public bool RequestsCameraFrameRendering
        {
            get
            {
                return _requestsCameraFrameRendering;
            }
            set
            {
                if (_initialized == false)
                {
                    _requestsCameraFrameRendering = value;
                }
                else
                {
                    PrintInitializationError(nameof(RequestsCameraFrameRendering));
                }
            }
        }

        [SerializeField, HideInInspector]
        private bool _invertFrame;

        /// <summary>
        /// Controls whether the SDK should invert the frame received by the plugin vertically before processing it.
        /// </summary>
        public bool InvertFrame
        {
            get
            {
                return _invertFrame;
            }
            set
            {
                _invertFrame = value;
            }
        }

		/// <summary>
		/// Called when an error occurred while interacting with a Plugin.
		/// </summary>
		[Serializable]
		public class OnPluginErrorEvent : UnityEngine.Events.UnityEvent<Error>
		{
		}
        
		[SerializeField, HideInInspector]
        public OnPluginErrorEvent OnPluginError = new OnPluginErrorEvent();

        /// <summary>
        /// Called every time a new <see cref="CameraFrame"/> has been passed by the Plugin to the SDK.
        /// </summary>
        [Serializable]
		public class OnCameraFrameAvailableEvent : UnityEngine.Events.UnityEvent<CameraFrame>
		{
		}

		[SerializeField, HideInInspector]
        public OnCameraFrameAvailableEvent OnCameraFrameAvailable = new OnCameraFrameAvailableEvent();

        /// <summary>
        /// Called when the camera has been released on Android.
        /// </summary>
        [Serializable]
        public class OnCameraReleasedEvent : UnityEngine.Events.UnityEvent
        {
        }

        [SerializeField, HideInInspector]
        public OnCameraReleasedEvent OnCameraReleased = new OnCameraReleasedEvent();

        /// <summary>
        /// Called when the camera failed to release on Android.
        /// </summary>
        [Serializable]
        public class OnCameraReleaseFailedEvent : UnityEngine.Events.UnityEvent<Error>
        {
        }

        [SerializeField, HideInInspector]
        public OnCameraReleaseFailedEvent OnCameraReleaseFailed = new OnCameraReleaseFailedEvent();

        /// <summary>
        /// Registers the plugin with the native side using the current parameters.
        /// </summary>
        internal void Initialize()
		{
			// A null or empty identifier reports error 10001 and leaves the plugin uninitialized,
			// so every later call that checks _initialized stays inert.
			if (string.IsNullOrEmpty(_identifier) == true)
			{
                var error = new Error(10001, Error.PluginErrorDomain, "Cannot initialize plugin with null or empty identifier!");
				OnPluginError.Invoke(error);
				return;
            }

			BelledexSDK.BelledexBridge.RegisterPlugin(_identifier, _hasInputModule, _requestsCameraFrameRendering);
            _initialized = true;
		}

		internal void CameraFrameAvailable(CameraFrame cameraFrame)
		{
            OnCameraFrameAvailable.Invoke(cameraFrame);
		}

        internal void CameraReleased()
        {
            OnCameraReleased.Invoke();
        }

        internal void CameraReleaseFailed(Error error)
        {
            OnCameraReleaseFailed.Invoke(error);
        }

        internal void ErrorRegisteringPlugin(Error error)
        {
            OnPluginError.Invoke(error);
        }

        /// <summary>
        /// Sends a new camera frame to the Belledex SDK
        /// </summary>
        /// <param name="cameraFrame">The descriptor of the camera frame</param>
        public void NotifyNewCameraFrame(CameraFrame cameraFrame)
        {
            if (_initialized == false)
            {
                var error = new Error(10002, Error.PluginErrorDomain, "Cannot notify new camera frame when the plugin isn't initialized yet!");
                OnPluginError.Invoke(error);
                return;
            }

            if (_hasInputModule == false)
            {
                var error = new Error(10003, Error.PluginErrorDomain, "Cannot notify new camera frame when the plugin doesn't have an input module!");
                OnPluginError.Invoke(error);
                Debug.LogError("Cannot notify new camera frame when the plugin is not yet initialized or it doesn't have an input module!");
                return;
            }

            // Without a pose the frame carries an empty matrix and HasPose false.
            var unityFrame = new UnityFrame
            {
                FrameId = cameraFrame.FrameId,
                Timestamp = cameraFrame.ColorTimestamp,
                ColorMetadata = cameraFrame.ColorMetadata,
                SizeOfPlaneData = Marshal.SizeOf(typeof(CameraFramePlane)),
                PlaneCount = cameraFrame.ColorData.Count,
                HasPose = false,
                Matrix = new Matrix()
            };
            if (cameraFrame._hasPose)
            {
                unityFrame.HasPose = true;
                unityFrame.Matrix = cameraFrame.Matrix;
            }

            // The plane descriptors are packed one after another into unmanaged memory, each of
            // struct size; for 3 planes of size S the block is 3*S bytes with plane i at offset
            // i*S.
            unityFrame.Planes = Marshal.AllocHGlobal(unityFrame.SizeOfPlaneData * unityFrame.PlaneCount);
            for (var i = 0; i < unityFrame.PlaneCount; i++)
            {
                var target = new IntPtr(unityFrame.Planes.ToInt64() + i * unityFrame.SizeOfPlaneData);
                Marshal.StructureToPtr(cameraFrame.ColorData[i], target, false);
            }

            if (_sdk.IsLivePreviewRunning == true)
            {
                _sdk.LivePreview.NotifyNewCameraFrame(cameraFrame);
            }

            // Vertical inversion is applied only to RGBA frames; other color spaces only raise a
            // warning and are still sent.
            if (_invertFrame == true && cameraFrame.ColorMetadata.ColorSpace != FrameColorSpace.FrameColorSpaceRgba)
            {
                Debug.LogWarning("InvertFrame option selected on plugin " + _identifier + ", but a non-RGBA frame was sent. This is not supported!");
            }

            BelledexSDK.BelledexBridge.NotifyNewCameraFrame(_identifier, unityFrame, _invertFrame);
            // The unmanaged plane block lives only for the duration of this call and is freed
            // right after the bridge returns.
            Marshal.FreeHGlobal(unityFrame.Planes);
        }

        private void OnDestroy()
        {
			// Removal from the manager happens even when native registration never succeeded; only
			// registered plugins are deregistered natively.
			_sdk.PluginManager.DeregisterPlugin(this);
            if (_initialized == true)
            {
                BelledexSDK.BelledexBridge.DeregisterPlugin(_identifier);
            }
        }

        private void PrintInitializationError(string field)
        {
            Debug.LogError("Cannot assign to the " + field + " field of a Plugin after it was initialized!");
        }

        private void Start()
        {
            // The SDK must exist in the scene when Start runs, since the result is used without a
            // null check.
            _sdk = FindObjectOfType<BelledexSDK>();
            _sdk.PluginManager.RegisterPlugin(this);
        }
    }
}
