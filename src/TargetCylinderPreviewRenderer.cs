/*
 * Draws a preview of a cylindrical image target as a textured, double-sided curved band. The mesh
 * is built lazily from CircumferenceBase and CircumferenceTop the first time PreviewMesh is read.
 * UpdateCylinderMesh marks it so that the next read recomputes the vertex positions in place. Each
 * Update places the band at the AR origin and scales x and z so the curved width matches the
 * texture's aspect ratio. It hides the mesh when there is no texture or the trackable is inactive,
 * and destroys the preview object once the trackable is gone.
 */
using UnityEngine;

namespace Belledex
{
    [ExecuteInEditMode]
    internal class TargetCylinderPreviewRenderer : TargetPreviewRenderer
    {
        private const float CYLINDER_HEIGHT = 1f;
        private const float CYLINDER_RADIUS = 0.5f;
        private const int SIDES_NUMBER = 64;
        private const float TWO_TIMES_PI = 2 * Mathf.PI;

	    /// <summary>
	    /// Both must be positive before a mesh is built. Each scales its ring's radius by 0.5, and
	    /// CircumferenceBase also sets the arc angle to 2π divided by its value, so 2 gives a half
	    /// cylinder.
	    /// </summary>
	    internal float CircumferenceBase { get; set; }
	    internal float CircumferenceTop { get; set; }
        
        private bool _updateCylinderMesh;

        /// <summary>
        /// Adds the MeshFilter and MeshRenderer that UpdateCylinderMesh and SetMeshEnabled later
        /// fetch, so it has to run first.
        /// </summary>
        internal void Initialize (ImageTrackable trackable) {
			_trackable = trackable;
			gameObject.AddComponent<MeshFilter> ().mesh = PreviewMesh;
			_meshRenderer = gameObject.AddComponent<MeshRenderer>();
			_meshRenderer.material = PreviewMaterial;
		}

        internal void UpdateCylinderMesh()
        {
            // The flag is set before PreviewMesh is read so that, when a mesh with vertices
            // exists, the getter takes the in-place update branch.
            _updateCylinderMesh = true;
            gameObject.GetComponent<MeshFilter>().mesh = PreviewMesh;
            _meshRenderer = gameObject.GetComponent<MeshRenderer>();
        }

        private Mesh PreviewMesh
        {
            get
            {
                // A mesh with no vertices counts as missing, so an empty placeholder made while a
                // circumference was not positive is replaced by a real mesh on a later read.
                if (_previewMesh == null || (_previewMesh != null && _previewMesh.vertices.Length == 0))
                {
                    if (CircumferenceBase <= 0 || CircumferenceTop <= 0)
                    {
                        _previewMesh = new Mesh();
                        return _previewMesh;
                    }

                    _previewMesh = CreateNewMesh();
                }
                else
                {
                    if (_updateCylinderMesh)
                    {
                        _updateCylinderMesh = false;
                        _previewMesh = UpdateMesh();
                    }
                }
                return _previewMesh;
            }
        }

        private void Update()
        {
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
                // The base arc always has length π (radius 0.5·C times angle 2π/C). Scaling x and
                // z by width/(π·height) therefore makes the arc width/height long against a height
                // of 1. For example, a 1024×512 texture gives m ≈ 0.637 and an arc of 2.
                var m = textureWidth / Mathf.PI / textureHeight;
                parentScale.x = m * parentScale.x;
                parentScale.z = m * parentScale.z;

                //Must only use ImageTargetHeight when the trackable has a FullScale scaling mode
                if (_trackable.ScalingMode == ScalingMode.FullScale
                    && !(ImageTargetHeight <= 0))
                {
                    // Reached only for FullScale with a positive height; a height of 200 scales
                    // every axis by 0.2.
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


        private Mesh CreateNewMesh()
        {
            var mesh = new Mesh();
            var radiusTop = CYLINDER_RADIUS * CircumferenceTop;
            var radiusBase = CYLINDER_RADIUS * CircumferenceBase;
            // alpha equals π − π/CircumferenceBase, which centres the arc on angle π, the +z side.
            // With 2 the arc runs from π/2 to 3π/2; with 1 it is a full circle starting at 0.
            var alpha = (TWO_TIMES_PI - TWO_TIMES_PI / CircumferenceBase) / 2; // 2PI - angle of cut on cylinder

            const int numberOfVertexes = (SIDES_NUMBER + 1) * 2; // outer sides + one vertex to close the shape + two vertices for each vertex

            var vertices = new Vector3[numberOfVertexes];
            var uvs = new Vector2[numberOfVertexes];

            // Visits 65 vertex pairs, with the top ring at even indices and the base ring at odd
            // ones. The last pair sits at the end of the arc; for a full circle it coincides with
            // the first pair but carries u = 1 instead of 0.
            for (var j = 0; j <= numberOfVertexes - 2; j += 2)
            {
                // for couples
                var percent = j / 2 / (float)SIDES_NUMBER;
                var fullAngle = TWO_TIMES_PI / CircumferenceBase; // angle for full circumference
                var angle = percent * fullAngle; // angle of one current face

                vertices[j] = new Vector3(Mathf.Sin(angle + alpha) * radiusTop, CYLINDER_HEIGHT,
                    -Mathf.Cos(angle + alpha) * radiusTop);
                vertices[j + 1] = new Vector3(Mathf.Sin(angle + alpha) * radiusBase, 0,
                    -Mathf.Cos(angle + alpha) * radiusBase);

                var xUVTexture = j / 2 / (float)SIDES_NUMBER;
                uvs[j] = new Vector2(xUVTexture, 1);
                uvs[j + 1] = new Vector2(xUVTexture, 0);
            }

            // triangles for side faces from faces couple
            var facesNumber = SIDES_NUMBER * 2; // every second face is discarded

            var tri = new int[facesNumber * 3 * 2]; // for 2 sides (front and back)

            // Each of the 64 iterations joins pair j/2 to the next pair with two triangles,
            // writing six indices starting at (j/2)·6, and the highest index used is 129. The
            // copies at offset 384 swap two indices to reverse the winding, so the band shows from
            // both sides.
            for (int j = 0; j < facesNumber; j += 2)
            {
                // for each triangle there are 3 variable which set counter clock wise the corner vertexs
                var firstIndexTri = j / 2 * 6;
                // first face (width top and base side)
                tri[firstIndexTri] = j + 2;
                tri[firstIndexTri + 1] = j + 1;
                tri[firstIndexTri + 2] = j;
                // seconde face ( width top and base side)
                tri[firstIndexTri + 3] = j + 2;
                tri[firstIndexTri + 4] = j + 3;
                tri[firstIndexTri + 5] = j + 1;

                // for back
                tri[firstIndexTri + facesNumber * 3] = tri[firstIndexTri];
                tri[firstIndexTri + 1 + facesNumber * 3] = tri[firstIndexTri + 2];
                tri[firstIndexTri + 2 + facesNumber * 3] = tri[firstIndexTri + 1];

                tri[firstIndexTri + 3 + facesNumber * 3] = tri[firstIndexTri + 3];
                tri[firstIndexTri + 4 + facesNumber * 3] = tri[firstIndexTri + 5];
                tri[firstIndexTri + 5 + facesNumber * 3] = tri[firstIndexTri + 4];
            }

            mesh.vertices = vertices;
            mesh.uv = uvs;
            // Triangles are assigned after vertices because Unity checks their indices against the
            // current vertex count.
            mesh.triangles = tri;

            mesh.RecalculateBounds();
            return mesh;
        }

        private Mesh UpdateMesh()
        {
            var radiusTop = CYLINDER_RADIUS * CircumferenceTop;
            var radiusBase = CYLINDER_RADIUS * CircumferenceBase;
            var alpha = (TWO_TIMES_PI - TWO_TIMES_PI / CircumferenceBase) / 2;
            // The vertices getter returns a copy, so the array is edited and assigned back. UVs
            // and triangles are left as CreateNewMesh built them, so the vertex count must stay
            // the same.
            var vertices = _previewMesh.vertices;

            for (var j = 0; j <= vertices.Length - 2; j += 2)
            {
                // for couples
                var percent = j / 2 / (float)SIDES_NUMBER;
                var fullAngle = TWO_TIMES_PI / CircumferenceBase;
                var angle = percent * fullAngle;

                vertices[j] = new Vector3(Mathf.Sin(angle + alpha) * radiusTop, CYLINDER_HEIGHT,
                    -Mathf.Cos(angle + alpha) * radiusTop);
                vertices[j + 1] = new Vector3(Mathf.Sin(angle + alpha) * radiusBase, 0,
                    -Mathf.Cos(angle + alpha) * radiusBase);
            }

            _previewMesh.vertices = vertices;

            //the front side of the cylinder will created dynamically,
            //therefore we have to recalculate the filters
            _previewMesh.RecalculateBounds();
            return _previewMesh;
        }
    }
}
