namespace AldeRex.Imaging;

/// <summary>
/// The on-media format the image is written in. <see cref="Raw"/> keeps the source bytes
/// verbatim as a flat file; <see cref="Vhd"/> wraps them in a Virtual Hard Disk container.
/// </summary>
public enum ImageFormat
{
    /// <summary>A raw image file, a verbatim byte-for-byte mirror of the source disk.</summary>
    Raw,

    /// <summary>A VHD container.</summary>
    Vhd,

    /// <summary>The name the clone page uses for the VHD container.</summary>
    Compressed = Vhd,
}
