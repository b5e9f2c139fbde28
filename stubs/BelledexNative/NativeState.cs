// Stand-in for the Belledex SDK's native library: the state it keeps, which the host can read.
using System.Collections.Generic;
using Belledex;
using UnityEngine;

namespace BelledexNative
{
    /// <summary>
    /// A target in front of the camera, as the host places it.
    /// </summary>
    public class SeenTarget
    {
        public string Name;
        public long Id;
        public Matrix4x4 Pose = Matrix4x4.identity;
        public Vector3 Scale = Vector3.one;
        public bool IsObject;
        public ImageTargetType Type;
        public int Rating;
        public string Metadata = "";
    }

    public class NativeCollection
    {
        public string Path;
        public bool Loaded;
    }

    public class NativeTracker
    {
        public bool IsObjectTracker;
        public bool IsCloudTracker;
        public long SourceId;
        public int MaximumTargets;
        public Dictionary<string, float> PhysicalHeights = new Dictionary<string, float>();
        public bool Enabled = true;
        public List<(string TargetName, ObjectTrackerRecognitionType Type)> RecognitionTypes = new List<(string, ObjectTrackerRecognitionType)>();
        public Matrix? AlignmentPose;
    }

    public class NativeService
    {
        public string TargetCollectionId;
        public bool Initialized;
        public bool ContinuousRecognition;
        public HashSet<string> Recognized = new HashSet<string>();
    }

    public class NativePlugin
    {
        public string Identifier;
        public bool HasInputModule;
        public long LastFrameId = -1;
    }
}
