namespace POV;

/// <summary>How picture-in-picture and the stacked layout are drawn into an encode.</summary>
public static class CameraComposite
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in filter text, and at most three decimals
    /// are kept, so 160 becomes "160" and 12.3456 becomes "12.346".
    /// </summary>
    static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Picture-in-picture into a corner. Round corners are a <c>geq</c> alpha
    /// mask with the radius written into it as a number.</summary>
    public static string Corner(List<string> chains, Func<string> next,
        string game, string camera, (int x, int y, int w, int h) rect,
        bool round, bool mirror, int fps = 30)
    {
        var scaled = next();
        var output = next();
        // Scaling with "increase" and then cropping fills the rect exactly. A 1280x720 camera
        // going into 320x320 scales to about 569x320, then loses its sides.
        var scale = $"fps={fps}:start_time=0,scale={rect.w}:{rect.h}:force_original_aspect_ratio=increase:flags=bicubic,crop={rect.w}:{rect.h}{(mirror ? ",hflip" : "")}";
        if (round)
        {
            var alpha = next();
            var shaped = next();
            // With a square rect, a radius of half the width gives a full circle. For 320 wide,
            // the radius is 160.
            var radius = rect.w / 2.0;
            // Only one short frame of the mask is computed, then looped forever and restamped at
            // fps to match the camera. The clip() term gives a one-pixel soft edge.
            chains.Add($"color=c=black:s={rect.w}x{rect.h}:r={fps}:d=0.04,format=gray,geq=lum='255*clip({F(radius)}+0.5-hypot(X+0.5-{F(radius)},Y+0.5-{F(radius)}),0,1)',loop=loop=-1:size=1:start=0,setpts=N/{fps}/TB[{alpha}]");
            // alphamerge needs a format with an alpha plane to write the mask into.
            chains.Add($"[{camera}]{scale},format=yuva420p[{shaped}]");
            chains.Add($"[{shaped}][{alpha}]alphamerge[{scaled}]");
        }
        else chains.Add($"[{camera}]{scale}[{scaled}]");
        // eof_action=pass keeps the game going without the overlay once the camera runs out.
        chains.Add($"[{game}][{scaled}]overlay={rect.x}:{rect.y}:eof_action=pass:format=auto[{output}]");
        return output;
    }

    /// <summary>Stacked: the camera on top, the game below, each cropped to fill its band.</summary>
    public static string Vertical(List<string> chains, Func<string> next,
        string game, string camera, int w, int h, double split, bool mirror, int fps = 30)
    {
        var (cameraHeight, gameHeight) = CameraMath.Bands(h, split);
        var scaled = next();
        var gameScaled = next();
        var output = next();
        // Both bands are scaled to the same width w, which vstack requires. setsar=1 gives both
        // square pixels.
        chains.Add($"[{camera}]fps={fps}:start_time=0,scale={w}:{cameraHeight}:force_original_aspect_ratio=increase:flags=bicubic,crop={w}:{cameraHeight}{(mirror ? ",hflip" : "")},setsar=1[{scaled}]");
        chains.Add($"[{game}]scale={w}:{gameHeight}:force_original_aspect_ratio=increase:flags=bicubic,crop={w}:{gameHeight},setsar=1[{gameScaled}]");
        // shortest=0 runs until the longer input ends, not the shorter.
        chains.Add($"[{scaled}][{gameScaled}]vstack=inputs=2:shortest=0[{output}]");
        return output;
    }
}
