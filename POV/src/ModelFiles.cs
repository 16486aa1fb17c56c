using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace POV;

/// <summary>
/// Fetches the models POV needs when something that wants one is turned on, rather than POV shipping with all of them. Downloaded into POV's own folder, checked against a size and a hash, and given a second place to come from.
/// </summary>
public static class ModelFiles
{
	// Each model can be fetched from two places, tried in order. The download checks the hash whichever one it came from, so the second answer is as good as the first.
	private const string HuggingFace = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
	private const string PovMirror = "https://mirror.example/updates/";

	/// <summary>The small Whisper model the setting that offers it ships with. Security: the preparation download verifies the SHA-256 below, so only a complete file of this exact size and hash is accepted.</summary>
	public static readonly ModelFile CaptionsStandard = Whisper("standard", "ggml-base-q5_1.bin", 59_707_625, "422f1ae452ade6f30a004d7e5c6a43195e4433bc370bf23fac9cc591f01a8898");
	/// <summary>The middle Whisper model the setting that offers it ships with.</summary>
	public static readonly ModelFile CaptionsBetter = Whisper("better", "ggml-small-q5_1.bin", 190_085_487, "ae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb");
	/// <summary>The large Whisper model the setting that offers it ships with.</summary>
	public static readonly ModelFile CaptionsBest = Whisper("best", "ggml-large-v3-turbo-q5_0.bin", 574_041_195, "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2");

	/// <summary>The model for the setting the person has chosen — the small one until they change it.</summary>
	public static ModelFile Captions(string choice) => choice switch
	{
		"small" => CaptionsBetter,
		"turbo" => CaptionsBest,
		_ => CaptionsStandard
	};

	/// <summary>
	/// Both addresses end in the same file name, and the Hugging Face one is listed first, so it is
	/// always tried before the mirror.
	/// </summary>
	private static ModelFile Whisper(string name, string file, long bytes, string sha) => new(name, file, bytes, sha, [HuggingFace + file, PovMirror + file]);

	/// <summary>The folder these are kept in.</summary>
	public static string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POV", "addons", "models");

	/// <summary>Where one is on disk — it might not be there yet.</summary>
	public static string PathOf(ModelFile model) => Path.Combine(Folder, model.FileName);

	/// <summary>Whether one is there and complete — the size is checked, not the hash, which would mean reading the half a gigabyte of it every time something asked. A download that was cut short is another one.</summary>
	public static bool Installed(ModelFile model)
	{
		FileInfo info = new(PathOf(model));
		return info is not null && info.Exists && info.Length == model.Bytes;
	}

	/// <summary>How much one takes on disk — what removing it would give back, zero when it is not there.</summary>
	public static long SizeOnDisk(ModelFile model)
	{
		FileInfo info = new(PathOf(model));
		return info is null || !info.Exists ? 0 : info.Length;
	}

	/// <summary>Takes one away, where it is.</summary>
	public static void Remove(ModelFile model)
	{
		try
		{
			File.Delete(PathOf(model));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// Something is still using it — it will be left, and the screen carries on.
		}
	}

	/// <summary>
	/// This is one client for every download; EnsureAsync uses it unless it is given another.
	/// </summary>
	private static readonly HttpClient Http = CreateHttp();

	private static HttpClient CreateHttp()
	{
		HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };
		http.DefaultRequestHeaders.UserAgent.ParseAdd("POV");
		return http;
	}

	/// <summary>
	/// Makes sure a finished copy of it is on disk, fetching it if not and putting it in place only once it has the size and the hash it should have. Progress runs from zero to one as it comes down, the caller's to show or not.
	/// </summary>
	public static async Task<string> EnsureAsync(ModelFile model, IProgress<double>? progress, System.Threading.CancellationToken cancel, HttpClient? http = null)
	{
		string path = PathOf(model);
		if (Installed(model))
			return path;

		// The folder is created first because enumerating a folder that does not exist throws.
		Directory.CreateDirectory(Folder);
		// Whatever an earlier attempt left that did not get as far as the file it was becoming.
		foreach (string partial in Directory.EnumerateFiles(Folder, "*.part"))
			try { File.Delete(partial); }
			catch (IOException) { }

		// The .part file sits beside the final file in the same folder.
		string part = path + ".part";
		Exception? last = null;
		http ??= Http;
		foreach (string url in model.Urls)
		{
			try
			{
				// File.Create truncates the .part file, so each address starts from an empty file.
				await DownloadAsync(http, url, part, model.Bytes, progress, cancel);
				// A truncated or damaged download is deleted and the next place is tried from the start.
				if (new FileInfo(part).Length != model.Bytes)
					throw new InvalidDataException("the download was cut short");
				string hash;
				await using (FileStream file = File.OpenRead(part))
				{
					// The hex is lowercased to match the lowercase constants. That gives 64 characters
					// for the 32-byte digest.
					hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancel)).ToLowerInvariant();
				}
				if (hash != model.Sha256)
					throw new InvalidDataException("the download was damaged");
				await FileRetry.MoveAsync(part, path, overwrite: true, cancel);
				return path;
			}
			catch (OperationCanceledException)
			{
				TryDelete(part);
				throw;
			}
			catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
			{
				// Only the most recent failure is kept. Its message is what the final error shows.
				last = exception;
				TryDelete(part);
			}
		}
		throw new InvalidOperationException(Loc.F("modelfiles.couldn.t.download.the.0.model", model.Name, last?.Message));
	}

	// A file:// address is read straight from disk; anything else is fetched over HTTP.
	private static async Task DownloadAsync(HttpClient http, string url, string part, long expected, IProgress<double>? progress, System.Threading.CancellationToken cancel)
	{
		if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
		{
			await using Stream source = File.OpenRead(new Uri(url).LocalPath);
			await using FileStream destination = File.Create(part);
			await Copy(source, destination, expected, progress, cancel);
			return;
		}
		using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
		// A status that is not a success becomes an HttpRequestException, and the loop moves on to
		// the next address.
		response.EnsureSuccessStatusCode();
		await using Stream stream = await response.Content.ReadAsStreamAsync(cancel);
		await using FileStream file = File.Create(part);
		await Copy(stream, file, expected, progress, cancel);
	}

	private static async Task Copy(Stream from, Stream to, long expected, IProgress<double>? progress, System.Threading.CancellationToken cancel)
	{
		byte[] buffer = new byte[1 << 20];
		long done = 0;
		int n;
		while ((n = await from.ReadAsync(buffer, cancel)) > 0)
		{
			await to.WriteAsync(buffer.AsMemory(0, n), cancel);
			done += n;
			// Longer than the file is the other way a download can be damaged, and it is cheaper to stop the read and fail than to download until what landed disagrees.
			if (done > expected)
				throw new InvalidDataException("the download is bigger than it should be");
			// Math.Max keeps this from dividing by zero. For example, 29,853,812 of 59,707,625
			// bytes reports about 0.5. When the second address is tried, progress starts again
			// from zero.
			progress?.Report((double)done / Math.Max(1, expected));
		}
	}

	private static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
	}
}
