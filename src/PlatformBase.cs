namespace Belledex
{
    /// <summary>
    /// What the SDK asks of the application's platform. The Platform script sets the instance.
    /// </summary>
    internal abstract class PlatformBase
    {
        internal static PlatformBase Instance { get; set; }

        internal abstract string GetApplicationIdentifier();
    }
}
