/*
 * Holds one camera frame's id, timestamp, size, colour space and pixel planes as it passes between
 * a Plugin and the SDK. The public constructors take these values directly, with or without a
 * pose. The internal constructor unpacks a UnityFrame that crossed the bridge by copying each
 * CameraFramePlane out of its native array. _hasPose records whether Matrix holds a real pose,
 * because a frame without one still has the default Matrix there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Belledex
{
    public enum FrameColorSpace
    {
        FrameColorSpaceRgba,
        FrameColorSpaceYuv420
    }

    /// <summary>
    /// Sequential layout, because this struct sits inside UnityFrame and crosses the bridge field
    /// by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorCameraFrameMetadata
    {
        public int Width;
        public int Height;
        public FrameColorSpace ColorSpace;
    }

    /// <summary>
    /// One plane of pixel data of a camera frame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CameraFramePlane
    {
        /// <summary>
        /// Copying a plane copies this pointer and not the pixels behind it, so the pixels stay
        /// wherever the sender put them.
        /// </summary>
        public IntPtr Data;
    }

    /// <summary>
    /// A camera frame that a Plugin sends to the SDK or receives from it.
    /// </summary>
    public class CameraFrame
    {
        public long FrameId { get; }
        public long ColorTimestamp { get; }
        public ColorCameraFrameMetadata ColorMetadata { get; }
        public List<CameraFramePlane> ColorData { get; }

        /// <summary>
        /// The camera pose of this frame, where it has one.
        /// </summary>
        public Matrix Matrix { get; }

        /// <summary>
        /// False when a frame is built without a pose; Matrix then carries no meaning.
        /// </summary>
        internal readonly bool _hasPose;

        public CameraFrame(long frameId, long colorTimestamp, ColorCameraFrameMetadata colorMetadata, List<CameraFramePlane> colorData)
        {
            FrameId = frameId;
            ColorTimestamp = colorTimestamp;
            ColorMetadata = colorMetadata;
            ColorData = colorData;
        }

        public CameraFrame(long frameId, long colorTimestamp, ColorCameraFrameMetadata colorMetadata, List<CameraFramePlane> colorData, Matrix pose)
            : this(frameId, colorTimestamp, colorMetadata, colorData)
        {
            Matrix = pose;
            _hasPose = true;
        }

        internal CameraFrame(UnityFrame unityFrame)
            : this(unityFrame.FrameId, unityFrame.Timestamp, unityFrame.ColorMetadata, new List<CameraFramePlane>())
        {
            for (int i = 0; i < unityFrame.PlaneCount; i++)
            {
                // Steps by the sender's SizeOfPlaneData, not by the size of this struct. For
                // example, with 8-byte planes and PlaneCount 3 it reads at Planes+0, +8 and +16. A
                // PlaneCount of 0 leaves ColorData empty.
                var plane = new IntPtr(unityFrame.Planes.ToInt64() + i * unityFrame.SizeOfPlaneData);
                ColorData.Add(Marshal.PtrToStructure<CameraFramePlane>(plane));
            }
            Matrix = unityFrame.Matrix;
            _hasPose = unityFrame.HasPose;
        }
    }
}
