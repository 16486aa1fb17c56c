using System.Windows.Media.Imaging;

namespace POV;

public static partial class CaptureDevices
{
    /// <summary>One frame from the camera, decoded, to be saved as a JPEG.</summary>
    public sealed class Still(BitmapSource picture)
    {
        int quality = 90;
        /// <summary>Width over height, after the rotation the settings ask for.</summary>
        public double Aspect => (double)picture.PixelWidth / Math.Max(1, picture.PixelHeight);
        public void SetJpegQuality(int value) => quality = Math.Clamp(value, 1, 100);
        public void Save(string file)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using var stream = File.Create(file);
            encoder.Save(stream);
        }
    }

    /// <summary>One frame from the camera the settings name (or the one POV would pick), turned
    /// and mirrored as they say and fitted into <paramref name="size"/> ("WxH"); null when no
    /// camera answers.</summary>
    public static async Task<Still?> StillAsync(string ffmpeg, Settings settings, string size)
    {
        var file = Path.Combine(Path.GetTempPath(), $"pov-camera-{Guid.NewGuid():N}.png");
        var (w, h) = size.Split('x') is [var a, var b] && int.TryParse(a, out var sw) && int.TryParse(b, out var sh) ? (sw, sh) : (426, 240);
        try
        {
            // While CameraRecorder records, it holds the camera and a second open would fail, so
            // its own latest frame is taken, already turned as the settings say.
            var held = await App.CameraPreviewAsync(file) is not null;
            if (!held)
            {
                var device = settings.CameraDevice is { Length: > 0 } named ? named
                    : CameraMath.DefaultDevice(await ListAsync(ffmpeg), settings.CaptureDevice);
                if (device is null) return null;
                var mode = Mode.Parse(settings.CameraMode);
                var orient = CameraMath.Orientation(settings.CameraRotation, settings.CameraMirror);
                var filter = (orient.Length > 0 ? orient + "," : "") + $"scale={w}:{h}:force_original_aspect_ratio=decrease";
                var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
                args.AddRange(InputArgs(device, mode));
                args.AddRange(["-frames:v", "1", "-vf", filter, "-update", "1", "-y", file]);
                var (code, _) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromSeconds(10));
                if (code != 0 || !File.Exists(file)) return null;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // Read whole now, so the temp file can go at once.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            bitmap.Freeze();
            if (!held) return new Still(bitmap);
            // The recorder's frame is 360 high: scaled to fit w×h keeping its shape, as the
            // device's filter does.
            var fit = Math.Min((double)w / bitmap.PixelWidth, (double)h / bitmap.PixelHeight);
            var fitted = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(fit, fit));
            fitted.Freeze();
            return new Still(fitted);
        }
        finally
        {
            try { File.Delete(file); } catch (IOException) { }
        }
    }
}
