using System.Collections.Generic;
using UnityEngine;

namespace Belledex
{
    /// <summary>
    /// Holds multiple rendertextures that can be used interchangeably.
    /// </summary>
    internal class RingBuffer
    {
        private readonly List<WrappedTexture> _ringBuffer = new List<WrappedTexture>();
        private int _current = 0;

        /// <summary>
        /// There are always five slots, so at most the five most recent textures can be looked up
        /// by id.
        /// </summary>
        private const int TEXTURE_COUNT = 5;

        /// <summary>
        /// Clears the list and fills it with new render textures. Until this is called, AddTexture
        /// and the getters do nothing and return null.
        /// </summary>
        public void SetSize(int width, int height)
        {
            _ringBuffer.Clear();
            for (int i = 0; i < TEXTURE_COUNT; i++)
            {
                _ringBuffer.Add(new WrappedTexture(new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)));
            }
        }

        /// <summary>
        /// Adds a new texture to the ring buffer.
        /// </summary>
        /// <param name="id">Unique id of the texture to be added.</param>
        /// <param name="texture">The created texture that will be added to the buffer.</param>
        public void AddTexture(ulong id, Texture texture)
        {
            if (_ringBuffer.Count > 0)
            {
                // Advances only when the current slot is already used, so the first texture goes
                // into slot 0. After that the slots cycle, and after slot 4 the next write wraps
                // to slot 0, overwriting the oldest.
                if (_ringBuffer[_current].Initialized)
                {
                    _current = (_current + 1) % TEXTURE_COUNT;
                }

                Graphics.Blit(texture, _ringBuffer[_current].Texture);
                _ringBuffer[_current].TextureId = id;
                _ringBuffer[_current].Initialized = true;
            }
        }

        /// <summary>
        /// Gets the texture identified by the supplied id.
        /// </summary>
        /// <param name="id">The unique id of the requested RenderTexture</param>
        /// <returns>The RenderTexture that matches the id or null if the RenderTexture was not found.</returns>
        public RenderTexture GetTexture(ulong id)
        {
            if (_ringBuffer.Count > 0)
            {
                foreach (var textureWrap in _ringBuffer)
                {
                    // The Initialized check keeps an unused slot, whose TextureId is 0, from
                    // matching a lookup for id 0.
                    if (textureWrap.TextureId == id && textureWrap.Initialized)
                    {
                        return textureWrap.Texture;
                    }
                }
            }
            return null;
        }
 

        /// <summary>
        /// Gets the latest inserted texture.
        /// </summary>
        /// <returns>The latest RenderTexture.</returns>
        public RenderTexture GetLatestTexture()
        {
            return (_ringBuffer.Count > 0 && _ringBuffer[_current].Initialized) ? _ringBuffer[_current].Texture : null;
        }

        internal class WrappedTexture
        {
            public ulong TextureId;

            public readonly RenderTexture Texture;

            public bool Initialized;

            public WrappedTexture(RenderTexture texture)
            {
                TextureId = 0;
                Texture = texture;
                Initialized = false;
            }    
        }
    }
}
