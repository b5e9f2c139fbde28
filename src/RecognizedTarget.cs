using UnityEngine;

namespace Belledex {
    /// <summary>
    /// Provides access to properties of a recognized or possibly tracked target.
    /// </summary>
    public abstract class RecognizedTarget
    {
        /// <summary>
        /// The GameObject that's used to represent this target when it is recognized by the SDK.
        /// </summary>
        public GameObject Drawable;

        /// <summary>
        /// The name of this image target. It is assigned by the developer at build time.
        /// </summary>

        internal readonly string Name;

        /// <summary>
        /// The id of this target. It is assigned by the SDK at build time.
        /// </summary>
        internal readonly long TargetId;

        /// <summary>
        /// Holds the model view matrix in which this target was recognized.
        /// </summary>
        internal readonly float[] ModelViewMatrix;

        /// <summary>
        /// Starts false for every new target. Other code sets it later.
        /// </summary>
        internal bool IsKnown;
        /// <summary>
        /// The scale of this target along its vertical axis.
        /// </summary>
        protected float _physicalTargetHeight = 1000f;

        internal RecognizedTarget(string name, long targetId, float[] modelViewMatrix)
        {
            Name = name;
            TargetId = targetId;
            ModelViewMatrix = modelViewMatrix;
            IsKnown = false;
        }

        internal abstract string DisplayName { get;}

        /// <summary>
        /// Get the scale of this target along its vertical axis.
        /// </summary>
        internal float GetPhysicalTargetHeight()
        {
            return _physicalTargetHeight;
        }

    }
}
