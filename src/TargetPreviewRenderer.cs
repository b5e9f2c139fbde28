/*
 * Shows an image target's texture on a flat plane at the AR origin's position, rotation and scale,
 * including in edit mode. Initialize attaches the mesh and an unlit material, and setting Preview
 * swaps the texture and turns the renderer on or off. Each Update reshapes the plane to the
 * texture's aspect ratio and, for full-scale trackables, to the target's physical height. The
 * protected fields are shared with the cylinder subclass, which builds its own mesh.
 */
using UnityEngine;

namespace Belledex
{
    [ExecuteInEditMode]
    internal class TargetPreviewRenderer : MonoBehaviour
    {
        protected ImageTrackable _trackable;
        
        /// <summary>
        /// Must run before Preview is set or Update runs, since both reach _meshRenderer through
        /// SetMeshEnabled.
        /// </summary>
        internal void Initialize (ImageTrackable trackable) {
			_trackable = trackable;
			gameObject.AddComponent<MeshFilter> ().mesh = PreviewMesh;
			_meshRenderer = gameObject.AddComponent<MeshRenderer>();
			_meshRenderer.material = PreviewMaterial;
		}

	    protected Texture2D _preview;
        internal Texture2D Preview
        {
            get
            {
                return _preview;
            }
            set
            {
                _preview = value;
                if(_preview != null)
                {
                    PreviewMaterial.mainTexture = _preview;
                    SetMeshEnabled(true);
                }
                else
                {
                    SetMeshEnabled(false);
                }
            }
        }

		internal float ImageTargetHeight { get; set; }

	    protected Material _previewMaterial;

        protected Material PreviewMaterial
        {
            get
            {
                if (_previewMaterial == null)
                {
                    _previewMaterial = new Material(Shader.Find("Unlit/Texture"));
					
                }
				// The texture is reapplied on every read, so the material always shows the current
				// Preview even if it was created earlier.
				_previewMaterial.mainTexture = Preview;
                return _previewMaterial;
			}
        }

		protected Mesh _previewMesh;
		private Mesh PreviewMesh {
			get {
                if (_previewMesh == null)
                {
                    // Borrows the shared mesh of Unity's built-in plane primitive and removes the
                    // temporary object at once. DestroyImmediate is used because the component
                    // also runs in edit mode.
                    var quad = GameObject.CreatePrimitive(PrimitiveType.Plane);
                    _previewMesh = quad.GetComponent<MeshFilter>().sharedMesh;
                    DestroyImmediate(quad);
                }

                return _previewMesh;
			}
		}

	    protected MeshRenderer _meshRenderer;

        protected BelledexSDK _sdk;

        private void Update()
        {
            // A destroyed trackable compares as false through Unity's object check, and the
            // preview object then deletes itself.
            if (!_trackable)
            {
                DestroyImmediate(gameObject);
                return;
            }

            var preview = Preview;
            if (preview != null && _trackable.enabled
                && _trackable.gameObject.activeInHierarchy)
            {
                SetMeshEnabled(true);
                if (!_sdk)
                {
                    _sdk = FindObjectOfType<BelledexSDK>();

                    if (_sdk == null)
                    {
                        Debug.LogError("Unable to draw preview because the BelledexSDK script was not found!");
                        return;
                    }
                }

                var parentScale = Vector3.one;
                var parentPos = Vector3.zero;
                var parentRot = Quaternion.identity;

                //this check needs to happen because in the SDKInspector the _belledexSdk is null,
                // the prefab needs to be instantiated in order to have an AROrigin
                if (_sdk.AROrigin != null)
                {
                    parentScale = _sdk.AROrigin.lossyScale;
                    parentPos = _sdk.AROrigin.position;
                    parentRot = _sdk.AROrigin.rotation;
                }

                var textureWidth = preview.width;
                var textureHeight = preview.height;
                // Only the shorter side is shrunk: 1024×512 halves z, 512×1024 halves x, and a
                // square texture leaves both unchanged.
                if (textureWidth > textureHeight)
                {
                    parentScale.z = (textureHeight / (float)textureWidth) * parentScale.z; // scaling on the z axis
                }
                else
                {
                    parentScale.x = (textureWidth / (float)textureHeight) * parentScale.x; // scaling on the x axis
                }

                // The built-in plane spans 10 units, so dividing by 10 brings its longer side to
                // one unit before any height scaling.
                parentScale = parentScale / 10; // hard coded to be the same size than the AROrigin
                parentRot *= Quaternion.Euler(0, 180, 0); //to adjust the image to the correct oriantation with the AROrigin

                //Must only use ImageTargetHeight when the trackable has a FullScale scaling mode
                if (_trackable.ScalingMode == ScalingMode.FullScale
                    && !(ImageTargetHeight <= 0))
                {
                    // Reached only for FullScale with a positive height; a height of 300 scales
                    // every axis by 0.3.
                    parentScale *= ImageTargetHeight / 1000f; // convert mm to m
                }

                var previewTransform = transform;
                previewTransform.position = parentPos;
                previewTransform.rotation = parentRot;
                previewTransform.localScale = parentScale;

            }
            else
            {
                SetMeshEnabled(false);
            }
        }

        protected void SetMeshEnabled(bool meshEnabled)
        {
            // Requires the MeshRenderer that Initialize adds.
            _meshRenderer.enabled = meshEnabled;
        }
    }
}
