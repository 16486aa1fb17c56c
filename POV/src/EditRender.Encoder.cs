namespace POV;

// Apart from the rendering, because it reaches into the recorder's encoder choice and settings.
public static partial class EditRender
{
    /// <summary>The encoder arguments a recording made on this machine gets (the chosen GPU
    /// encoder, else the CPU one), so a converted clip matches the clips recorded here.</summary>
    public static async Task<string[]> MasterEncoderAsync(string ffmpeg)
    {
        var settings = App.CurrentSettings;
        var profile = await Encoders.SelectAsync(ffmpeg, settings, _ => { });
        return (profile ?? Encoders.Build("cpu", "h264", settings)).CodecArgs;
    }
}
