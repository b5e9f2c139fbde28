using System;
using System.Runtime.InteropServices;

namespace Belledex
{
    internal struct ImageTargetScale
    {
        public float x;
        public float y;
    }

    internal struct ObjectTargetScale
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// An image target as the native SDK reports it for one frame.
    /// </summary>
    internal struct MarshalImageTarget
    {
        public long TrackerId;
        public long TargetId;
        public string Name;
        public Matrix ModelViewMatrix;
        public ImageTargetScale TargetScale;
        public float PhysicalTargetHeight;
        public ImageTargetType TargetType;
        public float TargetCircumferenceBase;
        public float TargetCircumferenceTop;
    }

    /// <summary>
    /// An object target as the native SDK reports it for one frame.
    /// </summary>
    internal struct MarshalObjectTarget
    {
        public long TrackerId;
        public long TargetId;
        public string Name;
        public Matrix ModelViewMatrix;
        public ObjectTargetScale TargetScale;
    }

    /// <summary>
    /// One element of the native error arrays that the callbacks receive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BridgeError
    {
        public int Code;
        public string Domain;
        public string Message;
    }

    /// <summary>
    /// The function pointers of the managed callbacks, handed to both bridges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CSharpFunctions
    {
        public IntPtr DebugLogError;
        public IntPtr TargetCollectionResourceFailed;
        public IntPtr TargetCollectionResourceInitialized;
        public IntPtr CloudRecognitionServiceFailed;
        public IntPtr CloudRecognitionServiceInitialized;
        public IntPtr CloudRecognitionServiceResponseInterruption;
        public IntPtr CloudRecognitionServiceResponseSuccessful;
        public IntPtr CloudRecognitionServiceResponseFailed;
        public IntPtr TrackerInitializationError;
        public IntPtr ImageTrackerFinishedLoading;
        public IntPtr ErrorLoadingImageTracker;
        public IntPtr ObjectTrackerFinishedLoading;
        public IntPtr ErrorLoadingObjectTracker;
        public IntPtr IsArBridgeSupported;
        public IntPtr OnCameraError;
        public IntPtr OnCameraOpened;
        public IntPtr CameraFrameAvailable;
        public IntPtr OnCameraReleased;
        public IntPtr OnCameraReleaseFailed;
        public IntPtr OnErrorRegisteringPlugin;
    }

    /// <summary>
    /// A camera frame as it crosses the bridge: Planes points to PlaneCount CameraFramePlane
    /// structs of SizeOfPlaneData bytes each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UnityFrame
    {
        public long FrameId;
        public long Timestamp;
        public ColorCameraFrameMetadata ColorMetadata;
        public int SizeOfPlaneData;
        public int PlaneCount;
        public IntPtr Planes;
        public bool HasPose;
        public Matrix Matrix;
    }
}
