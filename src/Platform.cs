using UnityEngine;

namespace Belledex
{
    /// <summary>
    /// Sets PlatformBase.Instance when the application loads, as long as this script is part of
    /// the build.
    /// </summary>
    internal class Platform : PlatformBase
    {
        [RuntimeInitializeOnLoadMethod]
        private static void Initialize()
        {
            Instance = new Platform();
        }

        internal override string GetApplicationIdentifier()
        {
            return Application.identifier;
        }
    }
}
