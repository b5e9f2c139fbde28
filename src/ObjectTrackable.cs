using System;
using UnityEngine;
using UnityEngine.Events;

namespace Belledex
{
    /// <summary>
    /// The ObjectTrackable component is used to detect and track object targets. It must be attached to a GameObject with the ObjectTracker component.
    /// </summary>
    [HelpURL("https://docs.example/reference/class_object_trackable.html")]
    public class ObjectTrackable : Trackable
    {
        /// <summary>
        /// This event notifies the main application if a new object is detected.
        /// </summary>
        [HideInInspector]
        public OnObjectRecognizedEvent OnObjectRecognized = new OnObjectRecognizedEvent();

        /// <summary>
        /// This event notifies the main application if a new object is lost.
        /// </summary>
        [HideInInspector]
        public OnObjectLostEvent OnObjectLost = new OnObjectLostEvent();

        /// <summary>
        /// Internal method called when a new object is detected.
        /// </summary>
        /// <param name="recognizedTarget">recognizedTarget is passed to the main application.</param>
        internal override void OnTargetRecognized(RecognizedTarget recognizedTarget)
        {
            // The `as` cast gives null if the target is not an ObjectTarget, and listeners then
            // receive null instead of an exception.
            OnObjectRecognized.Invoke(recognizedTarget as ObjectTarget);
        }

        /// <summary>
        /// Internal method called when an object is lost.
        /// </summary>
        /// <param name="lostTarget">lostTarget is passed to the main application.</param>
        internal override void OnTargetLost(RecognizedTarget lostTarget)
        {
            // The same cast applies here, so listeners on lost events must also handle a null
            // target.
            OnObjectLost.Invoke(lostTarget as ObjectTarget);
        }

        /// <summary>
        /// Custom UnityEvent for notifying the main application when an object is detected.
        /// </summary>
        [Serializable]
        public class OnObjectRecognizedEvent : UnityEvent<ObjectTarget>
        {
        }

        /// <summary>
        /// Custom UnityEvent for notifying the main application if an object is lost.
        /// </summary>
        [Serializable]
        public class OnObjectLostEvent : UnityEvent<ObjectTarget>
        {
        }
    }
}
