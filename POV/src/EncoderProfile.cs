namespace POV;

/// <summary>
/// How an encoder is driven: its codec and its parameters, described as data.
/// </summary>
public sealed record EncoderProfile(
    string Name,
    string Codec,
    string PrepareFilter,
    string[] CodecArgs)
{
    /// <summary>
    /// The driver a preference names. The -nobf/-copy NVENC variants belong to the same
    /// driver as the plain name.
    /// </summary>
    public string Family => Name is "nvencnobf" or "nvenccopy" ? "nvenc" : Name;

    /// <summary>The encoder's readable name followed by its codec.</summary>
    public string DisplayName =>
        (Name switch
        {
            "nvenc" or "nvencnobf" or "nvenccopy" => "NVIDIA NVENC",
            "amf" or "amfcopy" => "AMD AMF",
            "qsv" => "Intel Quick Sync",
            _ => "CPU",
        }) + Codec switch { "hevc" => " HEVC", "av1" => " AV1", _ => " H.264" };
}
