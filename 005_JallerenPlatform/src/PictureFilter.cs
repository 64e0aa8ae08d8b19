namespace Jalleren.Platform;

/// <summary>A menu picture's upscale filter.</summary>
public enum PictureFilter
{
    /// <summary>
    /// Sharp is zero, so it is the default of an unset value.
    /// </summary>
    Sharp,
    Even,
    Soft,
    SoftCrt,
    Hq,
    Crt,
    CrtPlus,
}

/// <summary>How a menu picture is filled into its frame.</summary>
public enum PictureSampling
{
    /// <summary>
    /// Centre is zero, the default of an unset value.
    /// </summary>
    Centre,

    SdlSoftware,
}
