/*
 * Declares the option sets used by the SDK's components and its bridge calls. Every member has no
 * explicit value, so each member's number is its place in the list, counting from 0. Many settings
 * cross the bridge as plain ints (resolutionMode, focusMode, rangeExtension, region,
 * loggingLevel), so reordering or inserting members changes what a number already passed means.
 */
namespace Belledex
{
    public enum UpdateMode
    {
        Automatic,
        Explicit
    }

    /// <summary>
    /// Has the same three members in the same order as ArBridge, so casting one type to the other
    /// maps each member to its namesake.
    /// </summary>
    public enum ArBridgeProvider
    {
        Disabled,
        Internal,
        Plugin
    }

    /// <summary>
    /// The AR bridge setting the native SDK is started with.
    /// </summary>
    public enum ArBridge
    {
        Disabled,
        Internal,
        Plugin
    }

    /// <summary>
    /// Unknown is 0, which is the value of an unset field of this type.
    /// </summary>
    public enum ArBridgeAvailability
    {
        Unknown,
        Disabled,
        Available,
        ARKit,
        ARCore,
        ARKitWithARCoreNotInstalled
    }

    /// <summary>
    /// If passed as an int, Error is 0, Warning 1 and Info 2.
    /// </summary>
    public enum LoggingLevel
    {
        Error,
        Warning,
        Info
    }

    public enum TargetSourceType
    {
        TargetCollectionResource,
        CloudRecognitionService
    }

    public enum ScalingMode
    {
        Scaled,
        FullScale
    }

    public enum ImageTargetType
    {
        Flat,
        Cylinder,
        Cone,
        Spatial
    }

    /// <summary>
    /// Off is 0, On 1 and Auto 2, if passed as the int rangeExtension.
    /// </summary>
    public enum ImageRecognitionRangeExtension
    {
        Off,
        On,
        Auto
    }

    public enum TrackerEfficiencyMode
    {
        HighAccuracy,
        PowerSaving
    }

    /// <summary>
    /// Europe is 0 and Custom is 3; InstantiateCloudRecognitionService takes the region as an int
    /// next to a separate customServerURL.
    /// </summary>
    public enum CloudRecognitionServerRegion
    {
        Europe,
        Americas,
        China,
        Custom
    }

    public enum ObjectTrackerRecognitionType
    {
        Immediate,
        Focus
    }

    public enum LivePreviewMode
    {
        WebCam,
        StaticImage,
        VideoClip,
        RemoteCamera
    }

    public enum CaptureDevicePosition
    {
        Back,
        Front
    }

    /// <summary>
    /// The names carry the pixel size. Only the position, 0 to 2, crosses as resolutionMode.
    /// </summary>
    public enum CaptureDeviceResolution
    {
        SD_640x480,
        HD_1280x720,
        FullHD_1920x1080
    }

    public enum CaptureDeviceFramerate
    {
        Framerate_30,
        Framerate_60
    }

    public enum CaptureFocusMode
    {
        Locked,
        AutoFocus,
        ContinuousAutoFocus
    }

    public enum CaptureExposureMode
    {
        Locked,
        ContinuousAutoExpose
    }

    public enum CaptureAutoFocusRestriction
    {
        None,
        Near,
        Far
    }

    public enum CaptureFlashMode
    {
        Off,
        On
    }

    public enum Camera2SupportLevel
    {
        Legacy,
        Limited,
        Full
    }
}
