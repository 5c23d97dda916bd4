namespace BoxFiles
{
    /// <summary>
    /// Thumbnail sizes, sent by name: small 32x32, medium 64x64, large 128x128, s 64x64,
    /// m 128x128, l 640x480, xl 1024x768.
    /// </summary>
    public enum FileSize
    {
        small,
        medium,
        large,
        s,
        m,
        l,
        xl
    }

    public enum FileFormat
    {
        JPEG,
        PNG
    }
}
