// Stand-in for the Unity engine: cameras, textures holding pixels, meshes and materials, and the
// GL and Graphics calls. Nothing is rendered: what would be drawn is recorded for the host to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox,
        SolidColor,
        Depth,
        Nothing
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public enum RenderTextureReadWrite
    {
        Default
    }

    public sealed class Camera : Behaviour
    {
        private Matrix4x4? _projectionMatrix;

        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Pixel size is always the screen size here, while in Unity it follows the camera's
        /// viewport rect and its target texture.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        public Matrix4x4 projectionMatrix
        {
            get { return _projectionMatrix ?? Matrix4x4.Perspective(fieldOfView, (float)pixelWidth / pixelHeight, 0.3f, 1000f); }
            set { _projectionMatrix = value; }
        }

        public void ResetProjectionMatrix()
        {
            _projectionMatrix = null;
        }
    }

    public class Texture : Object
    {
        internal Color32[] _pixels = new Color32[0];
        internal int _width;
        internal int _height;

        public int width => _width;
        public int height => _height;

        internal void Allocate(int width, int height)
        {
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        // Nearest-neighbour copy of a whole texture into another of any size.
        internal void CopyFrom(Texture source)
        {
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    _pixels[y * _width + x] = source._pixels[y * source._height / _height * source._width + x * source._width / _width];
                }
            }
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
        }

        // One texture shared by every script, as in Unity.
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4);

        public Color32[] GetPixels32()
        {
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>
        /// SetPixels32 already writes the pixels that are read, so Apply has nothing to do here,
        /// while Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public bool Resize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this throws, while Unity reads from the screen
            // instead.
            var active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    _pixels[(destY + y) * _width + destX + x] = active._pixels[((int)source.y + y) * active._width + (int)source.x + x];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
        }

        public static RenderTexture active { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        public void RecalculateBounds()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // The getter hands back the shared mesh itself, while Unity's mesh getter gives the
            // filter its own copy on first use.
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public sealed class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// A shader is made for any name, while Unity returns null when no shader of that name
        /// exists.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
    }

    public static class GL
    {
        private static readonly Stack<(Matrix4x4, Matrix4x4)> _stack = new Stack<(Matrix4x4, Matrix4x4)>();

        public static bool invertCulling { get; set; }
        public static Rect viewport { get; private set; }
        public static Matrix4x4 projection { get; private set; } = Matrix4x4.identity;
        public static Matrix4x4 modelview { get; private set; } = Matrix4x4.identity;

        public static void Viewport(Rect pixelRect)
        {
            viewport = pixelRect;
        }

        public static void PushMatrix()
        {
            _stack.Push((projection, modelview));
        }

        public static void PopMatrix()
        {
            (projection, modelview) = _stack.Pop();
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            projection = Matrix4x4.Ortho(left, right, bottom, top, -1, 100);
            modelview = Matrix4x4.identity;
        }

        public static void MultMatrix(Matrix4x4 m)
        {
            modelview = modelview * m;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// The textures drawn in the last frame, each with the matrix from pixel coordinates to
        /// the screen (-1 to 1 on both axes) that it was drawn with.
        /// </summary>
        public static List<(Rect ScreenRect, Texture Texture, Matrix4x4 Matrix)> Drawn { get; } = new List<(Rect, Texture, Matrix4x4)>();

        public static void DrawTexture(Rect screenRect, Texture texture)
        {
            Drawn.Add((screenRect, texture, GL.projection * GL.modelview));
        }

        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left as it was, while Unity's Blit leaves dest as the active
            // render target.
            dest.CopyFrom(source);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES2,
        OpenGLES3,
        OpenGLCore,
        Metal,
        Direct3D11
    }

    public class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Render(Camera camera)
        {
            beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
            endCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
        }

        internal static void Reset()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}
