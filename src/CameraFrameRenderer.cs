/*
 * Draws the live camera frame behind the AR scene, using a second Camera on this GameObject that
 * renders no objects and runs just before the ARCamera. Initialize must run first: it stores the
 * SDK and device camera, adds a SceneRenderer to the ARCamera, and corrects the ARCamera's clear
 * flags and projection. After this camera renders, the platform bridge's texture is painted over
 * its full viewport. Under a scriptable render pipeline, the begin and end camera events stand in
 * for Unity's own pre and post render callbacks. The three Update methods push screen size,
 * capture settings and front-camera mirroring outward.
 */
using UnityEngine;
using UnityEngine.Rendering;


namespace Belledex
{
    [RequireComponent(typeof(Camera))]
    [HelpURL("https://docs.example/reference/camera_frame_renderer.html")]
    public class CameraFrameRenderer : MonoBehaviour
    {
        private BelledexSDK _sdk;
        private SceneRenderer _sceneRenderer;
        private DeviceCamera _deviceCamera;
        private Camera _currentCamera;


        internal SceneRenderer SceneRenderer => _sceneRenderer;


        /// <summary>
        /// Returns the current camera texture.
        /// </summary>
        public Texture CameraTexture
        {
            get
            {
                // The texture is fetched from the bridge on every read rather than cached, so each
                // access returns whatever texture the bridge holds at that moment.
                return BelledexSDK.PlatformBridge.GetRenderTexture();
            }
        }


        internal void Initialize(BelledexSDK sdk, DeviceCamera deviceCamera)
        {
            _sdk = sdk;
            _deviceCamera = deviceCamera;

            if (_sdk.ARCamera != null)
            {
                _sceneRenderer = _sdk.ARCamera.gameObject.AddComponent<SceneRenderer>();
                _currentCamera = GetComponent<Camera>();
                // One depth below the ARCamera makes this camera render first, so the frame it
                // draws lies beneath the AR content. For example, an ARCamera at depth 0 puts this
                // camera at -1.
                _currentCamera.depth = _sdk.ARCamera.depth - 1;
                // A culling mask of 0 renders no scene objects, so this camera exists only to get
                // the pre and post render callbacks.
                _currentCamera.cullingMask = 0;

                // Any clear flag other than DepthOnly would overwrite the colour drawn by the
                // earlier camera. Only the built-in pipeline path is corrected here.
                if(_sdk.IsCameraFrameRenderingEnabled && !GraphicsSettings.renderPipelineAsset && _sdk.ARCamera.clearFlags != CameraClearFlags.Depth)
                {
                    Debug.LogWarning("ARCamera Clear Flags need to be set to DepthOnly in order to work correctly. Automatically switching to DepthOnly.");
                    _sdk.ARCamera.clearFlags = CameraClearFlags.Depth;
                }

                if(_sdk.ARCamera.orthographic)
                {
                    Debug.LogWarning("ARCamera needs to be set to perspective in order to work correctly. Automatically switching to perspective.");
                    _sdk.ARCamera.orthographic = false;
                }
            }
            else
            {
                Debug.LogError("No ARCamera assigned to the BelledexSDK script, but CameraFrameRenderer is present!");
                // Disabling stops Update-style callbacks. _currentCamera stays null, so the
                // pipeline hooks below, which compare against it, are not registered.
                enabled = false;
                return;
            }

            // Scriptable pipelines do not call OnPreRender or OnPostRender, so these events route
            // to them instead. OnDestroy removes both handlers, which has no effect when none were
            // added.
            if(GraphicsSettings.renderPipelineAsset)
            {
                RenderPipelineManager.beginCameraRendering += BeginCameraRendering;
                RenderPipelineManager.endCameraRendering += EndCameraRendering;
            }
        }


        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= EndCameraRendering;
        }


        private void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // The pipeline raises this event for every camera, so comparing instance IDs limits it
            // to this component's camera.
            if (camera.enabled && camera.GetInstanceID() == _currentCamera.GetInstanceID())
            {
                OnPreRender();
            }
        }


        private void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera.enabled && camera.GetInstanceID() == _currentCamera.GetInstanceID())
            {
                OnPostRender();
            }
        }


        private void OnPreRender()
        {
            BelledexSDK.PlatformBridge.OnPreRender();
        }


        private void OnPostRender()
        {
            // The bridge's pre-render hook still runs when frame rendering is disabled; only the
            // drawing here is skipped.
            if(!_sdk.IsCameraFrameRenderingEnabled)
            {
                return;
            }

            int pixelWidth = _currentCamera.pixelWidth;
            int pixelHeight = _currentCamera.pixelHeight;

            GL.Viewport(new Rect(0, 0, pixelWidth, pixelHeight));
            GL.PushMatrix();

            // Live preview sets its own matrices. Otherwise the pixel matrix depends on the
            // graphics API: for a 1920x1080 camera, Metal and Direct3D 11 get bottom 0 and top
            // 1080, while others get bottom 1080 and top 0, which flips the image vertically.
            if (_sdk.IsLivePreviewRunning)
            {
                _sdk.LivePreview.SetGL(pixelWidth, pixelHeight);
            }
            else if(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11)
            {
                GL.LoadPixelMatrix(0, pixelWidth, 0, pixelHeight);
            }
            else
            {
                GL.LoadPixelMatrix(0, pixelWidth, pixelHeight, 0);
            }

            // The texture fills the whole viewport, and PopMatrix then restores the matrices
            // pushed above so later rendering is unaffected.
            Graphics.DrawTexture(new Rect(0, 0, pixelWidth, pixelHeight), CameraTexture);
            GL.PopMatrix();
        }


        internal void UpdateCameraFrameRenderer()
        {
            // Kinda dirty hack to ensure Belledex knows if the surface changed
            if (CameraTexture.width != Screen.width || CameraTexture.height != Screen.height)
            {
                // A size mismatch, such as a 1080x1920 texture after the screen turns to
                // 1920x1080, reports the new screen size. It is sent again on every call until the
                // two sizes agree.
                BelledexSDK.PlatformBridge.SurfaceChanged((uint)Screen.width, (uint)Screen.height);
            }
        }

        internal void UpdateRenderTexture()
        {
            // The device camera is optional; without one no capture settings are sent.
            if (_deviceCamera == null)
            {
                return;
            }
            BelledexSDK.PlatformBridge.SetCaptureDeviceResolution((int)_deviceCamera.DesiredCameraResolution);
            BelledexSDK.PlatformBridge.SetCaptureDeviceFramerate((int)_deviceCamera.DesiredCameraFramerate);
        }


        internal void UpdateCulling()
        {
            if (_sceneRenderer != null && _deviceCamera != null)
            {
                // The front camera sets both flags and the back camera clears both. Nothing
                // changes when either object is missing.
                _sceneRenderer.InvertCulling = _deviceCamera.CachedDevicePosition == CaptureDevicePosition.Front;
                _sceneRenderer.FlipHorizontal = _deviceCamera.CachedDevicePosition == CaptureDevicePosition.Front;
            }
        }
    }
}
