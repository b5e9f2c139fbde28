using UnityEngine;

namespace Belledex
{
    /// <summary>
    /// Provides access to properties of a recognized object target.
    /// </summary>
    public class ObjectTarget : RecognizedTarget
    {
        /// <summary>
        /// The name of this object target. It is assigned by the developer at build time.
        /// </summary>
        public new string Name
        {
            get { return base.Name; }
        }

        /// <summary>
        /// The id of this object target. It is assigned by the Belledex SDK at build time.
        /// </summary>
        public new long TargetId
        {
            get { return base.TargetId; }
        }

        /// <summary>
        /// The scale of this object target along its horizontal and depth axis. It is a value that is normalized to the target's height.
        /// </summary>
        public Vector3 Scale
        {
            get { return _scale; }
        }
        
        /// <summary>
        /// The scale of this object target along its horizontal and depth axis. It is a value that is normalized to the target's height. It is assigned by the Belledex SDK at
        /// target build time.
        /// </summary>
        private readonly Vector3 _scale = Vector3.one;

        internal ObjectTarget(string name, long targetId, float[] modelViewMatrix, ObjectTargetScale scale) :
            base(name, targetId, modelViewMatrix)
        {            
            // Normalizes so the largest dimension becomes 1. For example, a scale of (2, 4, 1)
            // becomes x 0.5, z 1, y 0.25.
            float max = Mathf.Max(Mathf.Max(scale.x, scale.y), scale.z);

            _scale.x = scale.x / max;
            // The SDK's y and z are swapped into Unity's axes: SDK y becomes Unity depth z, and
            // SDK z becomes Unity height y.
            _scale.z = scale.y / max;
            _scale.y = scale.z / max;
        }

        internal override string DisplayName { get { return string.Format("{0}_{1}", Name, TargetId); } }
    }
}
