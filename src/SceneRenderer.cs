using UnityEngine;
using UnityEngine.Rendering;
// ReSharper disable FormalParameterTypeCanBeEnumerable.Global
// ReSharper disable InconsistentNaming

namespace Belledex
{
    /// <summary>
    /// Is used for 3D rendering effects, controls the rendering of the <see cref="Camera"/> in the <see cref="SDKBase.SceneRoot"/>.
    /// </summary>
    [HelpURL("https://www.belledex.example/external/doc/expertedition/reference/html/class_belledex_1_1_scene_renderer.html")]
    [RequireComponent(typeof(Camera))]
    public class SceneRenderer : MonoBehaviour
    {
        /// <summary>
        /// Inverts the culling so that <see cref="GameObject"/>s in the <see cref="SDKBase.SceneRoot"/> GameObject will be displayed correctly
        /// when the <see cref="SDKBase.InvertCulling"/> option is active.
        /// </summary>
		public bool InvertCulling { get; internal set; }

        /// <summary>
        /// Flips the rendering of objects horizontally.
        /// </summary>
        public bool FlipHorizontal { get; internal set; }

        private bool _wasCullingInverted;

        private Camera _sceneCamera;
        private void Awake()
        {
            _sceneCamera = GetComponent<Camera>();
            if (GraphicsSettings.renderPipelineAsset)
            {
                // Under a scriptable render pipeline the built-in OnPreRender/OnPostRender
                // messages are not sent, so they are driven from the pipeline's camera callbacks.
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
            // Only callbacks for this renderer's own enabled camera switch the culling state.
            if (camera.enabled &&
                camera.GetInstanceID() == _sceneCamera.GetInstanceID())
            {
                OnPreRender();
            }
        }

        private void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera.enabled &&
                camera.GetInstanceID() == _sceneCamera.GetInstanceID())
            {
                OnPostRender();
            }
        }
        
        /// <summary>
        /// The previous global culling flag is saved so it can be restored after this camera
        /// renders and other cameras are left untouched.
        /// </summary>
        private void OnPreRender()
        {
            _wasCullingInverted = GL.invertCulling;
            // Flipping horizontally mirrors the triangle winding, so culling is also inverted then
            // to keep front faces visible.
            GL.invertCulling = InvertCulling || FlipHorizontal;
        }

        private void OnPostRender()
        {
            GL.invertCulling = _wasCullingInverted;
        }

    }
}
