using System;

namespace Belledex
{
    /// <summary>
    /// Where a tracker's targets come from. The tracker that owns the source drives it: it
    /// registers it, then enables, disables and destroys it with itself.
    /// </summary>
    [Serializable]
    public abstract class TargetSource
    {
        internal long Identifier { get; private set; }

        internal bool IsEnabled { get; private set; }

        internal abstract void Register(TrackerManager manager);

        internal void OnInitialize(long identifier)
        {
            Identifier = identifier;
            OnInitializeInternal();
        }

        internal void OnEnable()
        {
            IsEnabled = true;
            OnEnableInternal();
        }

        internal void OnDisable()
        {
            IsEnabled = false;
            OnDisableInternal();
        }

        internal void OnDestroy()
        {
            IsEnabled = false;
            OnDestroyInternal();
        }

        protected abstract void OnInitializeInternal();

        protected abstract void OnEnableInternal();

        protected abstract void OnDisableInternal();

        protected abstract void OnDestroyInternal();
    }
}
