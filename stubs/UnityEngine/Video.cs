// Stand-in for the Unity engine: video clips made of the host's pictures, and a player that hands
// them out one a frame through frameReady.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        RenderTexture
    }

    public enum VideoAspectRatio
    {
        FitOutside
    }

    public enum VideoAudioOutputMode
    {
        None
    }

    public sealed class VideoClip : Object
    {
        public VideoClip(params Texture2D[] frames)
        {
            this.frames = frames;
        }

        public Texture2D[] frames { get; }
        /// <summary>
        /// Here the frame rate can be set and defaults to 30; in Unity it is read-only and comes
        /// from the clip itself.
        /// </summary>
        public double frameRate { get; set; } = 30;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event FrameReadyEventHandler frameReady;

        private double _position;

        public VideoRenderMode renderMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoClip clip { get; set; }
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool sendFrameReadyEvents { get; set; }
        public bool skipOnDrop { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPrepared { get; private set; }
        public bool canStep => isPrepared;
        public Texture texture { get; private set; }

        public double time
        {
            get { return _position / clip.frameRate; }
            set { _position = value * clip.frameRate; }
        }

        public void Play()
        {
            isPlaying = true;
            isPaused = false;
        }

        public void Pause()
        {
            isPlaying = false;
            isPaused = true;
        }

        public void StepForward()
        {
            ShowFrame();
            _position = Math.Floor(_position) + 1;
        }

        // Preparing takes until the first frame after Play; from then on each frame shows the
        // next picture, playbackSpeed pictures further on.
        private void Update()
        {
            if (clip == null || !isPlaying)
            {
                return;
            }
            isPrepared = true;
            if (ShowFrame())
            {
                _position += playbackSpeed;
            }
        }

        private bool ShowFrame()
        {
            if ((long)_position >= clip.frames.Length)
            {
                if (!isLooping)
                {
                    isPlaying = false;
                    return false;
                }
                _position %= clip.frames.Length;
            }
            var picture = clip.frames[(long)_position];
            if (texture == null || texture.width != picture.width || texture.height != picture.height)
            {
                texture = new RenderTexture(picture.width, picture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            }
            ((RenderTexture)texture).CopyFrom(picture);
            if (sendFrameReadyEvents)
            {
                frameReady?.Invoke(this, (long)_position);
            }
            return true;
        }
    }
}
