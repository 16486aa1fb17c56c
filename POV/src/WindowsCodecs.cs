namespace POV;

using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// Windows says "no codec" for a clip whose codec comes as an extension from the Store.
/// This says which extension that is and opens its Store page.
/// </summary>
public static class WindowsCodecs
{
	/// <summary>
	/// Store product IDs; OpenStore puts them into the Store link and For pairs each with a display
	/// name.
	/// </summary>
	public const string Av1Extension = "9MVZQVXJBQ9V";
	public const string HevcFreeExtension = "9N4WGH0Z6VHQ";
	public const string HevcPaidExtension = "9NMZLZ57R3T7";

	static string Fine => Loc.T("windowscodecs.the.clip.itself.is.fine.it");
	/// <summary>
	/// Takes the first video stream line ffmpeg prints, e.g. "Stream #0:0(und): Video: hevc (Main),
	/// …" gives "hevc".
	/// </summary>
	static readonly Regex VideoStream = new(@"Stream #\d+:\d+[^:]*: Video: (?<codec>[a-z0-9_]+)", RegexOptions.IgnoreCase);
	public sealed record Help(string Text, IReadOnlyList<(string Name, string Id)> Links, string Footer);

	/// <summary>Whether an extension is installed, without spawning anything to ask.</summary>
	public static bool Installed(string family)
	{
		// A registry that can't be read counts as not installed rather than failing the caller.
		try
		{
			using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
				@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
			// A package folder name starts with the family name and an underscore; the family name
			// with an "s" added is matched too.
			return key != null && key.GetSubKeyNames().Any(n =>
				n.StartsWith(family + "_", StringComparison.OrdinalIgnoreCase) ||
				n.StartsWith(family + "s_", StringComparison.OrdinalIgnoreCase));
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
	}

	public static void OpenStore(string productId)
	{
		// A ms-windows-store: link isn't a program, so it has to go through the shell to open.
		Process.Start(new ProcessStartInfo($"ms-windows-store://pdp/?ProductId={productId}") { UseShellExecute = true });
	}

	/// <summary>The right message for a codec Windows said it has no decoder for, or for none named.</summary>
	public static Help For(string? codec) => codec switch
	{
		"av1" => new(Loc.T("windowscodecs.windows.needs.microsoft.s.free.av1"),
			[("AV1 Video Extension", Av1Extension)], Fine),
		"hevc" => new(Loc.T("windowscodecs.windows.needs.microsoft.s.hevc.extension"),
			[("HEVC Video Extensions from Device Manufacturer (free)", HevcFreeExtension),
			 ("HEVC Video Extensions (if the free one won't install)", HevcPaidExtension)], Fine),
		"h264" => new(Loc.T("windowscodecs.this.clip.couldn.t.be.opened"), [], ""),
		null => new(Loc.T("windowscodecs.windows.can.t.play.this.video"),
			[("AV1 Video Extension", Av1Extension), ("HEVC Video Extensions from Device Manufacturer", HevcFreeExtension)], Fine),
		_ => new(Loc.F("windowscodecs.windows.can.t.play.this.video.2", codec.ToUpperInvariant()), [], Fine),
	};

	/// <summary>What ffmpeg said the clip's video stream is, for a Windows error that gave no name.</summary>
	public static string? CodecFrom(string ffmpegInfo)
	{
		var match = VideoStream.Match(ffmpegInfo);
		// Lower-cased so the result matches the keys For switches on.
		return match.Success ? match.Groups["codec"].Value.ToLowerInvariant() : null;
	}

	/// <summary>Asks ffmpeg, because WMF's error carries nothing to read.</summary>
	public static async Task<string?> ProbeAsync(string? ffmpeg, string clip)
	{
		// Without ffmpeg there is no codec name, and For(null) then offers both the AV1 and the
		// HEVC extension.
		if (ffmpeg == null) return null;
		// ffmpeg prints the stream list and then says an output is needed, and the stream list is all that is wanted.
		try { return CodecFrom((await Ffmpeg.RunAsync(ffmpeg, ["-hide_banner", "-i", clip], TimeSpan.FromSeconds(15))).Output); }
		catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
	}
}
