using UnityEngine;

namespace Belledex {
    /// <summary>
    /// Provides access to properties of a recognized and possibly tracked image target.
    /// </summary>
    public class ImageTarget : RecognizedTarget 
    {
        /// <summary>
        /// The name of this image target. It is assigned by the developer at build time.
        /// </summary>
        public new string Name
        {
            get { return base.Name; }
        }

        /// <summary>
        /// The id of this image target. It is assigned by the SDK at build time.
        /// </summary>
        public new long TargetId
        {
            get { return base.TargetId; }
        }
                
        /// <summary>
        /// This is a readonly struct field, so assigning its components in the constructor is
        /// allowed; after construction it never changes.
        /// </summary>
        private readonly Vector2 _scale = Vector2.one;

        private readonly ImageTargetType _targetType;

        /// <summary>
        /// The top circumference is stored, but no public property exposes it.
        /// </summary>
        private readonly float _targetCircumferenceBase;
	    private float _targetCircumferenceTop;

        /// <summary>
        /// The scale of this image target. It is assigned by the developer at build time.
        /// </summary>
        public float PhysicalTargetHeight
        {
            get { return _physicalTargetHeight; }
        }

        /// <summary>
        /// Specifies whether the recognized target is flat or extruded. Extruded targets will have a cylindrical form, based on different parameters calculated during tracking.
        /// This has to be set when creating the target collection resource in the Belledex Studio.
        /// </summary>
        public ImageTargetType TargetType
        {
            get { return _targetType; }
        }

        /// <summary>
        /// Specifies the circumference of the cylindrical shape at the bottom of the Image Target.
        /// For this value to be defined, the ImageTargetType has to be Cylinder or Cone, and the targetCircumferenceBaseAndTop parameter has to be set in the manifest.
        /// </summary>
        public float TargetCircumferenceBase
        {
            get { return _targetCircumferenceBase; }
        }


	    /// <summary>
	    /// The scale of this image target along its horizontal and vertical axis. It is a value that is normalized to the target's height and it is assigned by the Belledex SDK at
	    /// target build time.
	    /// 
	    /// </summary>
	    public Vector2 Scale
	    {
	        get { return _scale; }
	    }

        /// <summary>
        /// Returns the 3D cartesian distance between this image target and another image target.
        /// </summary>
        /// <param name="otherTarget">The second target to use for computing the distance between two image targets.</param>
        /// <returns>The distance between this image target and another. </returns>
        public float ComputeDistanceToImageTarget(ImageTarget otherTarget)
        {
            // The native SDK identifies a target by its name and TargetId together, so both are
            // passed for each target.
            return BelledexSDK.BelledexBridge.ComputeDistanceBetweenTargets(Name, TargetId, otherTarget.Name, otherTarget.TargetId);
        }

        /// <summary>
        /// Returns the camera distance to this image target.
        /// </summary>
        /// <returns>The camera distance to this image target</returns>
        public float ComputeCameraDistanceToTarget ()
        {
            return BelledexSDK.BelledexBridge.ComputeCameraDistanceToTarget(Name, TargetId);
        }

        internal ImageTarget(string name, long targetId, float[] modelViewMatrix, ImageTargetScale scale, float physicalTargetHeight, ImageTargetType imageTargetType, float targetCircumferenceBase,  float targetCircumferenceTop) :
        base (name, targetId, modelViewMatrix)
        {
            _scale.x = scale.x;
            _scale.y = scale.y;
            _physicalTargetHeight = physicalTargetHeight;
            _targetType = imageTargetType;
            _targetCircumferenceBase = targetCircumferenceBase;
            _targetCircumferenceTop = targetCircumferenceTop;
        }

        /// <summary>
        /// Combines name and id, so targets that share a name still get distinct names. For
        /// example, "box" with id 3 becomes "box_3".
        /// </summary>
        internal override string DisplayName { get { return string.Format("{0}_{1}", Name, TargetId); } }
    }
}
