/*
 * Feeds the AR pipeline with frames from a webcam, a remote device camera, a still texture or a
 * video clip, or from an input plugin when one is present, and sets up the GL matrices for drawing
 * that frame as the background. Initialize must run first, since every later call reads the SDK
 * object it stores. UpdateLivePreview opens or switches the source when the mode changes, pins the
 * current pixels for the platform bridge under an increasing frame index and stores the texture in
 * a ring buffer under that index. UpdateRenderTexture then asks the bridge which frame id is being
 * rendered and hands over the matching ring-buffer texture. With an input plugin,
 * NotifyNewCameraFrame fills a texture that replaces the mode-based source.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Video;
using Math = Belledex.Internal.Math;

namespace Belledex
{
    /// <summary>
    /// Allows setting an image or video to be rendered as the live preview, instead of a camera feed.
    /// </summary>
    [HelpURL("https://docs.example/reference/class_live_preview.html")]
    public class LivePreview : MonoBehaviour
    {
        #region Data Members (28) 

        /// <summary>
        /// Selected source; read on every update and compared with _previousMode to decide whether
        /// the source must be reopened.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private LivePreviewMode _livePreviewMode = LivePreviewMode.WebCam;

        /// <summary>
        /// Also holds the decoded video frames in VideoClip mode, where UpdateVideoPlayer replaces
        /// it with its own texture.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Texture2D _staticImage;

        /// <summary>
        /// Null or empty means the first device in WebCamTexture.devices is opened.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string _webCamName = null;

        /// <summary>
        /// Only used in WebCam mode; SetGL reverses the x axis when it is set.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool _webCamIsMirrored = true;

        /// <summary>
        /// Picks among devices whose name contains "Remote", matched against each device's
        /// front-facing flag; Front also mirrors the image in SetGL.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private CaptureDevicePosition _remoteCameraPosition = CaptureDevicePosition.Back;

        [SerializeField]
        [HideInInspector]
        private VideoClip _videoClip = null;

        [SerializeField]
        [HideInInspector]
        private bool _videoLoop = true;

        [SerializeField]
        [HideInInspector]
        private float _videoSpeed = 1.0f;

        /// <summary>
        /// Set by Initialize; almost every method dereferences it without a null check.
        /// </summary>
        private BelledexSDK _sdk;

        /// <summary>
        /// Optional renderer on the AR camera; SetGL keeps its FlipHorizontal in step with the
        /// mirroring it applies. Stays null when there is no AR camera or no such component.
        /// </summary>
        private SceneRenderer _sceneRenderer = null;

        /// <summary>
        /// Mode the source was last opened for; null forces UpdateLivePreview to tear down and
        /// reopen the source on its next call, which is all RefreshLivePreview does.
        /// </summary>
        private LivePreviewMode? _previousMode = null;

        /// <summary>
        /// Webcam or remote camera texture; DestroyLivePreview stops it but keeps the reference.
        /// </summary>
        private WebCamTexture _feed;
        /// <summary>
        /// Pixel buffer pinned and passed to the bridge each frame; sized on a size change or
        /// replaced by the texture's own pixel array, and also written by NotifyNewCameraFrame.
        /// </summary>
        private Color32[] _pixels;
        /// <summary>
        /// Staging copy of plugin RGBA bytes, only used by NotifyNewCameraFrame.
        /// </summary>
        private byte[] _bytes;
        /// <summary>
        /// Incremented before each frame is sent, so the first frame gets index 1; the same value
        /// keys the ring buffer.
        /// </summary>
        private ulong _frameIndex = 0;
        /// <summary>
        /// Frame id reported by the bridge for rendering; -1 until UpdateRenderTexture first runs,
        /// which makes CurrentRenderTexture fall back to the newest texture.
        /// </summary>
        private long _renderFrameIndex = -1;

        /// <summary>
        /// Target for plugin frames, rebuilt by NotifyNewCameraFrame whenever the frame size
        /// changes.
        /// </summary>
        private Texture2D _inputPluginTexture = null;

        /// <summary>
        /// Both start at zero, so the first frame with a positive size always runs the size-change
        /// block in UpdateLivePreview.
        /// </summary>
        private int _previousWidth;
        private int _previousHeight;

        /// <summary>
        /// Keeps textures by frame index so the one matching the render frame id can be drawn
        /// later.
        /// </summary>
        private readonly RingBuffer _ringBuffer = new RingBuffer();

        /// <summary>
        /// Created lazily by UpdateVideoPlayer on a hidden GameObject; destroyed when the clip
        /// changes or the mode leaves VideoClip.
        /// </summary>
        private VideoPlayer _videoPlayer = null;

        #endregion Data Members 

        #region Construction (2) 

        /// <summary>
        /// The LivePreview allows the user to switch the live preview from video feed to a static image.
        /// </summary>
        public LivePreview()
        {
        }

        #endregion Construction 

        #region Properties (17) 

        /// <summary>
        /// The current mode of the LivePreview.
        /// </summary>
        public LivePreviewMode LivePreviewMode
        {
            get
            {
                return _livePreviewMode;
            }
            set
            {
                _livePreviewMode = value;
            }
        }

        /// <summary>
        /// The static image to be used as a live preview. Note: there is a read/write issue with reading pixels from this.
        /// </summary>
        public Texture2D StaticImage
        {
            get
            {
                return _staticImage;
            }
            set
            {
                _staticImage = value;
                // Only logs; nothing is reopened, and CurrentTexture picks the image up on the
                // next update.
                if (_livePreviewMode != LivePreviewMode.StaticImage)
                {
                    Debug.Log("Setting an image without using StaticImage as the Live Preview mode.");
                }
            }
        }

        /// <summary>
        /// The name of the camera to use as the live feed. The first available camera will be used if this is left null or empty.
        /// This can only be set before the first device refresh has been called.
        /// </summary>
        public string WebCamName
        {
            get
            {
                return _webCamName;
            }
            set
            {
                _webCamName = value;
                // Outside WebCam mode the name is stored but no device is reopened; in WebCam mode
                // the refresh makes the next update stop the feed and search the devices again.
                if (_livePreviewMode != LivePreviewMode.WebCam)
                {
                    Debug.Log("Setting a webcam name without using WebCam as the Live Preview mode.");
                    return;
                }
                RefreshLivePreview();
            }
        }

        private bool IsWebCamNameValid
        {
            get
            {
                // An empty string counts as no name, the same as null.
                return !string.IsNullOrEmpty(_webCamName);
            }
        }

        /// <summary>
        /// Whether to mirror the web cam image.
        /// This can only be set before the first device refresh has been called.
        /// </summary>
        public bool WebCamIsMirrored
        {
            get
            {
                return _webCamIsMirrored;
            }
            set
            {
                _webCamIsMirrored = value;
                // SetGL reads the flag fresh each time, so no refresh is needed.
                if (_livePreviewMode != LivePreviewMode.WebCam)
                {
                    Debug.Log("Setting the mirroring value for the webcam without using WebCam as the Live Preview mode.");
                }
            }
        }

        /// <summary>
        /// The capture device position to use as the live feed if it is connected to the device. Note: This script explicitly only supports Android at this time.
        /// </summary>
        public CaptureDevicePosition RemoteCameraPosition
        {
            get
            {
                return _remoteCameraPosition;
            }
            set
            {
                _remoteCameraPosition = value;
                // In RemoteCamera mode the refresh reopens the device so the new position takes
                // effect on the next update.
                if (_livePreviewMode != LivePreviewMode.RemoteCamera)
                {
                    Debug.Log("Setting the remote camera position without using RemoteCamera as the Live Preview mode.");
                    return;
                }
                RefreshLivePreview();
            }
        }

        /// <summary>
        /// The angle from the camera to the horizon.
        /// </summary>
        [Obsolete("This value is not needed anymore, as this was just needed for Instant Tracking.")]
        public float CameraToHorizonAngle { get; set; }

        /// <summary>
        /// The video to be used as a live preview.
        /// </summary>
        public VideoClip VideoClip
        {
            get
            {
                return _videoClip;
            }
            set
            {
                _videoClip = value;
                if (_livePreviewMode != LivePreviewMode.VideoClip)
                {
                    Debug.Log("Setting a video clip without using VideoClip as the Live Preview mode.");
                }
            }
        }

        /// <summary>
        /// Whether to loop the VideoClip.
        /// </summary>
        public bool VideoLoop
        {
            get
            {
                return _videoLoop;
            }
            set
            {
                _videoLoop = value;
                if (_livePreviewMode != LivePreviewMode.VideoClip)
                {
                    Debug.Log("Setting the loop value of the VideoClip without using video clip as the Live Preview mode.");
                }
            }
        }

        /// <summary>
        /// Allows changing the play speed of the VideoClip.
        /// </summary>
        public float VideoSpeed
        {
            get
            {
                return _videoSpeed;
            }
            set
            {
                // Only the lower bound matters: a negative speed such as -2 is stored as 0.
                _videoSpeed = Mathf.Clamp(value, 0.0f, Single.MaxValue);
                if (_livePreviewMode != LivePreviewMode.VideoClip)
                {
                    Debug.Log("Setting the speed of the VideoClip without using video clip as the Live Preview mode.");
                }
            }
        }

        /// <summary>
        /// Allows the user to specify if DeviceParameters and Calibration should be sent before all frames even if they are the same.
        /// </summary>
        [Obsolete("This flag is not needed anymore, as the data is now sent every frame.")]
        public bool ForceResendData { get; set; }

        private Texture CurrentTexture
        {
            get
            {
                // An input plugin overrides every mode, so its texture is returned even while it
                // is still null.
                if (_sdk.PluginManager.HasPluginsWithInputModule())
                {
                    return _inputPluginTexture;
                }
                switch (LivePreviewMode)
                {
                    // UpdateVideoTexture copies video frames into the static image, so both modes
                    // share it.
                    case LivePreviewMode.StaticImage:
                    case LivePreviewMode.VideoClip:
                        return StaticImage;
                    case LivePreviewMode.WebCam:
                    case LivePreviewMode.RemoteCamera:
                        return _feed;
                    // Any other mode value gives null, which UpdateLivePreview treats as a missing
                    // texture.
                    default:
                        return null;
                }
            }
        }

        private RenderTexture CurrentRenderTexture 
        {
            get
            {
                // -1 means no render frame id has been fetched yet, so the newest stored texture
                // is used.
                if (_renderFrameIndex == -1)
                {
                    return _ringBuffer.GetLatestTexture();
                }
                // Cast to the unsigned index type the ring buffer is keyed by.
                return _ringBuffer.GetTexture((ulong) _renderFrameIndex);
            }
        }

        private int CurrentWidth
        {
            get
            {
                // Throws if CurrentTexture is null; UpdateLivePreview only reads it after ruling
                // that out.
                return CurrentTexture.width;
            }
        }

        private int CurrentHeight
        {
            get
            {
                return CurrentTexture.height;
            }
        }

        
        #endregion Properties 

        #region Methods (4) 

        /// <summary>
        /// Must run before any update or SetGL call, since they all read _sdk.
        /// </summary>
        internal void Initialize(BelledexSDK sdk)
        {
            _sdk = sdk;

            if (_sdk.ARCamera != null)
            {
                // The scene renderer is optional; SetGL checks for null before using it.
                _sceneRenderer = _sdk.ARCamera.gameObject.GetComponent<SceneRenderer>();
            }
        }

        internal void SetGL(int width, int height)
        {
            // With no texture, a plain pixel projection with the origin at the bottom left is
            // loaded and nothing is scaled.
            if (CurrentTexture == null)
            {
                GL.LoadPixelMatrix(0, width, 0, height);
            }
            else
            {
                var scale = Vector3.one;
                float cameraToSurfaceAngle = 0;

                // Only the remote camera's rotation feeds the drawing; a local webcam is drawn
                // unrotated.
                if (LivePreviewMode == LivePreviewMode.RemoteCamera)
                {
                    cameraToSurfaceAngle = _feed.videoRotationAngle;
                }

                // For example, a 1920x1080 screen gives 1.778.
                float screenAspect = (float) width / height;
                float textureAspect;
                // Angles within 0.01 degrees of 0 or 180 count as upright; any other angle is
                // treated as a quarter turn, so width and height swap in the aspect. A 640x480
                // feed gives 1.333 upright and 0.75 turned.
                if (System.Math.Abs(cameraToSurfaceAngle) < 0.01f || System.Math.Abs(cameraToSurfaceAngle - 180f) < 0.01f)
                {
                    textureAspect = (float) CurrentTexture.width / CurrentTexture.height;
                }
                else
                {
                    textureAspect = (float) CurrentTexture.height / CurrentTexture.width;
                }
                // Upright case: one axis is stretched so that a full-screen quad drawn under this
                // matrix keeps the feed's aspect and overflows the screen on the other axis. With
                // a 1.778 screen and a 1.333 feed, scale.y becomes 1.778 / 1.333 = 1.333.
                if (System.Math.Abs(cameraToSurfaceAngle) < 0.01f || System.Math.Abs(cameraToSurfaceAngle - 180f) < 0.01f)
                {
                    // screen is wider than camera feed
                    if (screenAspect > textureAspect)
                    {
                        scale.y = screenAspect / textureAspect;
                    }
                    // screen is thinner than camera feed
                    else
                    {
                        scale.x = textureAspect / screenAspect;
                    }
                }
                else
                {
                    // screen is wider than camera feed
                    if (screenAspect > textureAspect)
                    {
                        // Turned case: the scale acts before the quarter turn, so both axes are
                        // set. For 1920x1080 and a turned 640x480 feed (0.75), scale.x = 1.333 and
                        // scale.y = 1.778, giving a 2560x1920 quad that turns into 1920 wide by
                        // 2560 tall.
                        scale.x = 1 / textureAspect;
                        scale.y = screenAspect;
                    }
                    // screen is thinner than camera feed
                    else
                    {
                        // Here the screen is narrower than the turned feed; a 1080x1920 screen
                        // (0.5625) with aspect 0.75 gives scale.x = 1.778 and scale.y = 0.75, so
                        // the turned quad is 1440 wide by 1920 tall.
                        scale.x = 1 / screenAspect;
                        scale.y = textureAspect;
                    }
                }

                // Front remote cameras and mirrored webcams swap left and right in the projection,
                // and the scene renderer gets the same flip setting.
                if (_livePreviewMode == LivePreviewMode.RemoteCamera && _remoteCameraPosition == CaptureDevicePosition.Front ||
                    _livePreviewMode == LivePreviewMode.WebCam && _webCamIsMirrored)
                {
                    GL.LoadPixelMatrix(width, 0, height, 0);
                    if (_sceneRenderer != null)
                    {
                        _sceneRenderer.FlipHorizontal = true;
                    }
                }
                else
                {
                    // Unmirrored: y runs top to bottom here, unlike the no-texture projection.
                    GL.LoadPixelMatrix(0, width, height, 0);
                    if (_sceneRenderer != null)
                    {
                        _sceneRenderer.FlipHorizontal = false;
                    }
                }
                // Read right to left: points are moved so the screen centre is the origin, scaled
                // and turned about z by the camera angle, then moved back, so scaling and rotation
                // happen around the screen centre.
                GL.MultMatrix(
                    Matrix4x4.TRS(new Vector3(width / 2f, height / 2f, 0), Quaternion.identity, Vector3.one) *
                    Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0.0f, 0.0f, cameraToSurfaceAngle), scale) *
                    Matrix4x4.TRS(new Vector3(-width / 2f, -height / 2f, 0), Quaternion.identity, Vector3.one));
            }
        }

        /// <summary>
        /// Only clears _previousMode; the source is reopened on the next UpdateLivePreview, not
        /// here.
        /// </summary>
        internal void RefreshLivePreview()
        {
            _previousMode = null;
        }

        internal void UpdateLivePreview()
        {
            // With an input plugin this block is skipped and no mode-based source is opened;
            // frames come through NotifyNewCameraFrame instead.
            if (!_sdk.PluginManager.HasPluginsWithInputModule())
            {
                // Runs on the first call, after RefreshLivePreview, or whenever the mode differs
                // from the one last opened.
                if (!_previousMode.HasValue || LivePreviewMode != _previousMode.Value)
                {
                    // The previous camera feed is stopped before a new one opens the device.
                    DestroyLivePreview();
                    // _previousMode still holds the old mode here, so the video player's object is
                    // destroyed only when leaving VideoClip mode; Unity then treats the reference
                    // as null and UpdateVideoPlayer builds a new one later.
                    if (_previousMode == LivePreviewMode.VideoClip)
                    {
                        if (_videoPlayer)
                        {
                            DestroyImmediate(_videoPlayer.gameObject);
                        }
                    }
                    switch (LivePreviewMode)
                    {
                        case LivePreviewMode.StaticImage:
                        case LivePreviewMode.VideoClip:
                            {
                                // Still and video sources need no device; the video player is made
                                // lazily further down.
                                BelledexSDK.PlatformBridge.IsUsingRemote = false;
                                break;
                            }
                        case LivePreviewMode.WebCam:
                            {
                                BelledexSDK.PlatformBridge.IsUsingRemote = false;
                                bool foundDevice = false;
                                foreach (var device in WebCamTexture.devices)
                                {
                                    // With no name the first device listed is taken; with a name
                                    // only an exact match counts.
                                    if (!IsWebCamNameValid || _webCamName == device.name)
                                    {
                                        // Requests 640x480 at 60 fps; the device may deliver
                                        // another size, which the size check below picks up.
                                        _feed = new WebCamTexture(device.name, 640, 480, 60);
                                        _feed.Play();
                                        foundDevice = true;
                                        break;
                                    }
                                }
                                // The mode is still recorded below, so a missing named camera is
                                // not searched for again until the mode changes or
                                // RefreshLivePreview is called.
                                if (!foundDevice && IsWebCamNameValid)
                                {
                                    Debug.LogError("Cannot find any webcams named '" + _webCamName + "'!");
                                }
                                break;
                            }
                        case LivePreviewMode.RemoteCamera:
                            {
                                // The gyro supplies the attitude sent through
                                // NotifyNewDeviceRotationEvent at the end of each update.
                                Input.gyro.enabled = true;
                                BelledexSDK.PlatformBridge.IsUsingRemote = true;

                                bool foundDevice = false;
                                foreach (var device in WebCamTexture.devices)
                                {
                                    // Compares two booleans: with Front requested only
                                    // front-facing devices match, with Back only the others, and
                                    // the name must contain "Remote".
                                    if (device.name.Contains("Remote") && _remoteCameraPosition == CaptureDevicePosition.Front == device.isFrontFacing)
                                    {
                                        _feed = new WebCamTexture(device.name, 640, 480);
                                        _feed.Play();
                                        foundDevice = true;
                                        break;
                                    }
                                }
                                if (!foundDevice)
                                {
                                    // Returns before _previousMode is set, so the search repeats
                                    // on every call until such a device appears.
                                    return;
                                }
                                break;
                            }
                    }
                    // Later calls skip this block until the mode changes again.
                    _previousMode = LivePreviewMode;
                }
            }

            // Typical in VideoClip mode before UpdateVideoPlayer has run, or with a plugin that
            // has not sent a frame yet.
            if (CurrentTexture == null)
            {
                if (_previousMode == LivePreviewMode.VideoClip)
                {
                    // Creates the player and its placeholder texture; while it is preparing, the
                    // call ends without an error.
                    UpdateVideoPlayer();

                    // wait for video player setup
                    if (_videoPlayer && !_videoPlayer.isPrepared)
                    {
                        return;
                    }
                }

                // A plugin without a frame yet is expected, so only mode-based sources log.
                if (!_sdk.PluginManager.HasPluginsWithInputModule())
                {
                    Debug.LogError("Invalid live preview texture.");
                }
                return;
            }

            if (!_sdk.PluginManager.HasPluginsWithInputModule())
            {
                switch (LivePreviewMode)
                {
                    case LivePreviewMode.StaticImage:
                    case LivePreviewMode.VideoClip:
                        {
                            // Guard for a static image or video texture that is not set.
                            if (StaticImage == null)
                            {
                                return;
                            }
                            break;
                        }
                    case LivePreviewMode.WebCam:
                        {
                            // Skips frames where the camera produced nothing new, so the same
                            // frame is not sent twice.
                            if (!_feed.didUpdateThisFrame)
                            {
                                return;
                            }
                            break;
                        }
                    case LivePreviewMode.RemoteCamera:
                        {
                            if (!_feed.didUpdateThisFrame)
                            {
                                return;
                            }
                            // Frames under 64 pixels on either side are dropped.
                            if (CurrentWidth < 64 || CurrentHeight < 64)
                            {
                                // garbage frame (occurs sometimes on Android remote device)
                                return;
                            }
                            break;
                        }
                }
            }

            // The error is logged but the update carries on.
            if (CurrentWidth <= 0 || CurrentHeight <= 0)
            {
                Debug.LogError(String.Format("Camera feed has unexpected size. Width: {0} Height: {1}", CurrentWidth, CurrentHeight));
            }

            // On a size change the bridge metadata, the ring buffer and the pixel buffer follow
            // the new size; a 640x480 webcam gets a 307,200-pixel buffer.
            if (CurrentWidth != _previousWidth || CurrentHeight != _previousHeight)
            {
                // Passes the new width and height to the bridge before any frame of that size is
                // sent.
                BelledexSDK.PlatformBridge.SetMetadata(58, (uint) CurrentWidth, (uint) CurrentHeight);
                _ringBuffer.SetSize(CurrentWidth, CurrentHeight);
                _previousWidth = CurrentWidth;
                _previousHeight = CurrentHeight;

                if (!_sdk.PluginManager.HasPluginsWithInputModule())
                {
                    switch (LivePreviewMode)
                    {
                        case LivePreviewMode.StaticImage:
                        case LivePreviewMode.VideoClip:
                            // Image and video pixels come straight from the texture; a null result
                            // is logged as unreadable.
                            _pixels = StaticImage.GetPixels32();
                            if (_pixels == null)
                            {
                                Debug.LogError("The selected static image is not readable!");
                            }
                            break;
                        case LivePreviewMode.WebCam:
                        case LivePreviewMode.RemoteCamera:
                            // Camera modes reuse one buffer that GetPixels32 fills in place each
                            // frame, so it has to match the feed size.
                            _pixels = new Color32[CurrentWidth * CurrentHeight];
                            break;
                    }
                }
            }

            if (!_sdk.PluginManager.HasPluginsWithInputModule())
            {

                switch (LivePreviewMode)
                {
                    case LivePreviewMode.StaticImage:
                        // Re-read every frame, so changes to the image show up without a size
                        // change.
                        _pixels = StaticImage.GetPixels32();
                        if (_pixels == null)
                        {
                            Debug.LogError("The selected static image is not readable!");
                        }
                        break;
                    case LivePreviewMode.WebCam:
                    case LivePreviewMode.RemoteCamera:
                        _feed.GetPixels32(_pixels);
                        break;
                    case LivePreviewMode.VideoClip:
                        // Keeps the player in step with the clip, loop and speed settings, then
                        // reads the newest frame UpdateVideoTexture copied into the static image.
                        UpdateVideoPlayer();
                        _pixels = StaticImage.GetPixels32();
                        break;
                }
            }

            // Plugin frames do not reach the bridge here.
            if (_pixels != null && !_sdk.PluginManager.HasPluginsWithInputModule())
            {
                GCHandle pinnedPixels = default(GCHandle);
                try
                {
                    // The array is pinned so its address stays fixed while the bridge call uses
                    // it, and it is released right after.
                    pinnedPixels = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
                    IntPtr pinnedAddress = pinnedPixels.AddrOfPinnedObject();
                    // The pre-increment gives each frame a new index; the ring buffer below stores
                    // the texture under the same value.
                    BelledexSDK.PlatformBridge.NotifyNewInputFrame(++_frameIndex, pinnedAddress);
                }
                finally
                {
                    // If Alloc threw, the handle is still default and there is nothing to free.
                    if (pinnedPixels != default(GCHandle))
                    {
                        pinnedPixels.Free();
                    }
                }
            }

            // Plugin textures are stored only when the plugins ask for camera frames to be
            // rendered.
            if (!_sdk.PluginManager.HasPluginsWithInputModule() || _sdk.PluginManager.RequestsCameraFrameRendering())
            {
                // Stored under the index just sent, or under the previous index when no pixels
                // were sent in this call.
                _ringBuffer.AddTexture(_frameIndex, CurrentTexture);
            }

            // Stays 0 for still images, video and plugins; only camera feeds report a rotation.
            var cameraToSurfaceAngle = 0f;

            if (!_sdk.PluginManager.HasPluginsWithInputModule())
            {
                switch (LivePreviewMode)
                {
                    case LivePreviewMode.WebCam:
                    case LivePreviewMode.RemoteCamera:
                        cameraToSurfaceAngle = _feed.videoRotationAngle;
                        break;
                    case LivePreviewMode.StaticImage:
                        break;
                    case LivePreviewMode.VideoClip:
                        break;
                }
                // Sent every update for mode-based sources, even when the angle has not changed.
                BelledexSDK.PlatformBridge.CameraToSurfaceAngleChanged(cameraToSurfaceAngle);
            }

            switch (LivePreviewMode)
            {
                case LivePreviewMode.WebCam:
                case LivePreviewMode.RemoteCamera:
                case LivePreviewMode.StaticImage:
                case LivePreviewMode.VideoClip:
                    {
                        // The gyro attitude is sent in each of the four modes, also with plugins.
                        NotifyNewDeviceRotationEvent(Input.gyro.attitude, cameraToSurfaceAngle);
                        break;
                    }
            }
        }

        internal void UpdateRenderTexture()
        {
            // Same condition as storing textures in UpdateLivePreview, so a texture is only looked
            // up where one was stored.
            if (!_sdk.PluginManager.HasPluginsWithInputModule() || _sdk.PluginManager.RequestsCameraFrameRendering())
            {
                _renderFrameIndex = BelledexSDK.BelledexBridge.GetRenderFrameId();
                // The texture handed over matches the render frame id and may be older than the
                // newest one stored.
                BelledexSDK.PlatformBridge.UpdateRenderTexture(CurrentRenderTexture);
            }
        }

        private void UpdateVideoPlayer()
        {
            // First call, or after the player's object was destroyed.
            if (_videoPlayer == null)
            {
                if (_videoClip == null)
                {
                    // Without a clip the static image is cleared, so CurrentTexture stays null and
                    // the update ends early.
                    _staticImage = null;
                    return;
                }
                var go = new GameObject("WKTD_VideoPlayer");
                // Keeps the helper object out of the hierarchy and out of saved scenes.
                go.hideFlags = HideFlags.HideAndDontSave;
                // Placeholder texture until the first decoded frame arrives; UpdateVideoTexture
                // resizes it to the video size, so it is a copy of the shared black texture.
                _staticImage = Instantiate(Texture2D.blackTexture);
                _videoPlayer = go.AddComponent<VideoPlayer>();
                // Frames go to the player's own render texture, which UpdateVideoTexture reads
                // back.
                _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                _videoPlayer.aspectRatio = VideoAspectRatio.FitOutside;
                // The preview plays without audio.
                _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;

                _videoPlayer.clip = _videoClip;
                _videoPlayer.isLooping = _videoLoop;
                _videoPlayer.playbackSpeed = _videoSpeed;
                // Needed for frameReady to fire, which copies each decoded frame into the static
                // image.
                _videoPlayer.sendFrameReadyEvents = true;
                _videoPlayer.frameReady += UpdateVideoTexture;
                // Lets the player drop frames to keep time when decoding falls behind.
                _videoPlayer.skipOnDrop = true;
                _videoPlayer.Play();
            }
            else
            {
                // A new clip gets a new player rather than a clip swap in place.
                if (_videoPlayer.clip != _videoClip)
                {
                    // The hidden GameObject goes with the player. The recursive call then builds
                    // a new player on a new object.
                    DestroyImmediate(_videoPlayer.gameObject);
                    UpdateVideoPlayer();
                }
                else
                {
                    if (_videoPlayer.isLooping != _videoLoop)
                    {
                        _videoPlayer.isLooping = _videoLoop;
                        // Turning looping on after the clip has ended restarts it from the start.
                        if (!_videoPlayer.isPlaying && _videoLoop)
                        {
                            _videoPlayer.time = 0;
                            _videoPlayer.Play();
                        }
                    }
                    // Compared each update, so VideoSpeed changes apply on the next update in
                    // VideoClip mode.
                    if (_videoPlayer.playbackSpeed != _videoSpeed)
                    {
                        _videoPlayer.playbackSpeed = _videoSpeed;
                    }
                }
            }
        }

        private void UpdateVideoTexture(VideoPlayer source, long frameIdx)
        {
            // The cast relies on renderMode being RenderTexture, set when the player is created.
            var videoFrame = source.texture as RenderTexture;
            // Grows the placeholder to the video size on the first frame, for example to 1280x720
            // for such a clip.
            if (_staticImage.width != videoFrame.width || _staticImage.height != videoFrame.height)
            {
                _staticImage.Resize(videoFrame.width, videoFrame.height);
            }
            // ReadPixels reads from the active render texture, so the frame is made active, read
            // into the CPU texture, uploaded with Apply, and the active target is reset.
            RenderTexture.active = videoFrame;
            _staticImage.ReadPixels(new Rect(0, 0, videoFrame.width, videoFrame.height), 0, 0);
            _staticImage.Apply();
            RenderTexture.active = null;
        }

        internal bool VideoIsPlaying()
        {
            // Unity's null check on the player also covers one that has been destroyed.
            return _videoPlayer && _videoPlayer.isPlaying;
        }

        internal void VideoPlayOrPause()
        {
            if (_videoPlayer)
            {
                // A player that is not paused, including a stopped one, gets paused.
                if (_videoPlayer.isPaused)
                {
                    _videoPlayer.Play();
                }
                else
                {
                    _videoPlayer.Pause();
                }
            }
        }

        internal void VideoReset()
        {
            if (_videoPlayer)
            {
                // Seeks only; the play or pause state stays as it is.
                _videoPlayer.time = 0;
            }
        }

        internal void VideoStep()
        {
            // Nothing happens when the player reports it cannot step.
            if (_videoPlayer && _videoPlayer.canStep)
            {
                _videoPlayer.StepForward();
            }
        }

        private void NotifyNewDeviceRotationEvent(Quaternion rotation, float cameraToSurfaceAngle)
        {
            // A quaternion with all components zero is not a valid rotation, so nothing is sent.
            if (rotation.Equals(new Quaternion()))
            {
                return;
            }

            // The transposed device rotation is combined with two rotations from MakeRotation, one
            // built from the camera angle and one from 180; the rightmost factor acts first on a
            // vector.
            var matrix = Math.MakeRotation(180, 0, 0) * Math.MakeRotation(0, 0, cameraToSurfaceAngle) * Math.MakeRotation(rotation).transpose;
            float[] m = new float[16];
            // Copies the 16 entries in Matrix4x4 index order, which runs column by column.
            for (int i = 0; i < 16; ++i)
            {
                m[i] = matrix[i];
            }
            BelledexSDK.PlatformBridge.NotifyNewDeviceRotationEvent(m);
        }

        internal void NotifyNewCameraFrame(CameraFrame cameraFrame)
        {
            // Frames in other colour spaces are dropped with a warning, and the texture keeps its
            // last frame.
            if (cameraFrame.ColorMetadata.ColorSpace != FrameColorSpace.FrameColorSpaceRgba)
            {
                Debug.LogWarning("Live Preview can only display RGBA frames when using Input Plugins!");
                return;
            }

            int width = cameraFrame.ColorMetadata.Width;
            int height = cameraFrame.ColorMetadata.Height;
            // For example, 640x480 gives 307,200 pixels and 1,228,800 bytes.
            int numberOfPixels = width * height;

            // Texture and both buffers are rebuilt only on the first frame or a size change; the
            // old texture is destroyed first so textures do not pile up.
            if (_inputPluginTexture == null || _inputPluginTexture.width != width || _inputPluginTexture.height != height)
            {
                if (_inputPluginTexture != null)
                {
                    Destroy(_inputPluginTexture);
                }
                _inputPluginTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);

                _pixels = new Color32[numberOfPixels];
                _bytes = new byte[numberOfPixels * 4]; // RGBA = 4 bytes
            }

            // Only the first colour data plane is read, and it must hold at least width * height *
            // 4 bytes.
            Marshal.Copy(cameraFrame.ColorData[0].Data, _bytes, 0, numberOfPixels * 4);

            GCHandle pinnedPixels = default(GCHandle);
            try
            {
                pinnedPixels = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
                IntPtr pinnedAddress = pinnedPixels.AddrOfPinnedObject();
                // Color32 is four bytes, so each pixel takes the next four bytes of the copy.
                Marshal.Copy(_bytes, 0, pinnedAddress, numberOfPixels * 4);
            }
            finally
            {
                if (pinnedPixels != default(GCHandle))
                {
                    pinnedPixels.Free();
                }
            }

            _inputPluginTexture.SetPixels32(_pixels);
            // Uploads to the GPU without updating mipmaps and keeps the pixels readable.
            _inputPluginTexture.Apply(false, false);
        }

        internal void DestroyLivePreview()
        {
            // Only stops the feed; the reference stays, and the next camera source replaces it.
            if (_feed != null)
            {
                _feed.Stop();
            }
        }

        #endregion Methods 
    }
}
