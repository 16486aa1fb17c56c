using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;

namespace POV;

/// <summary>
/// Hands things to other programs: text and files through the clipboard (a clip pastes into
/// Discord or a chat as the file itself), and files by dragging. Clipboard calls run on the UI
/// thread.
/// </summary>
public static class FileShareOut
{
    // Another program (a clipboard manager, a remote desktop) can hold the clipboard for a
    // moment; a copy tries for about a second, then reports it rather than waiting on.
    const int Tries = 10;
    static readonly TimeSpan Between = TimeSpan.FromMilliseconds(100);

    static bool Retry(Action put)
    {
        for (var i = 0; ; i++)
        {
            try { put(); return true; }
            catch (COMException) when (i < Tries - 1) { Thread.Sleep(Between); }
            catch (COMException) { return false; }
            catch (ExternalException) when (i < Tries - 1) { Thread.Sleep(Between); }
            catch (ExternalException) { return false; }
        }
    }

    /// <summary>Puts text on the clipboard; false when it stayed busy.</summary>
    public static bool CopyText(string text) => Retry(() => Clipboard.SetDataObject(text, true));

    /// <summary>The clipboard's text, or "" when it holds none or is busy.</summary>
    public static string ReadText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (ExternalException) { return ""; }
    }

    /// <summary>
    /// Puts files on the clipboard, marked as a copy (so pasting into Explorer never moves the
    /// clip). A single picture also goes as the picture, for programs that paste images.
    /// </summary>
    static bool CopyFiles(IReadOnlyList<string> files)
    {
        var data = new DataObject();
        var list = new StringCollection();
        list.AddRange(files.ToArray());
        data.SetFileDropList(list);
        // "Preferred DropEffect" is 4 bytes; 1 is DROPEFFECT_COPY.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        if (files.Count == 1 && IsPicture(files[0]))
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;   // the file isn't held open
            image.UriSource = new Uri(files[0]);
            image.EndInit();
            image.Freeze();
            data.SetImage(image);
        }
        return Retry(() => Clipboard.SetDataObject(data, true));
    }

    static bool IsPicture(string file) =>
        Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp";

    /// <summary>Puts one file on the clipboard; false when the clipboard stayed busy.</summary>
    public static bool CopyFile(string file) => CopyFiles([file]);

    /// <summary>
    /// Puts clips on the clipboard to paste as files. A video in a codec that doesn't play
    /// everywhere (HEVC, AV1) goes as an H.264 copy made with ffmpeg; a copy that can't be made
    /// throws InvalidOperationException with the reason.
    /// </summary>
    public static async Task<bool> CopyClipsAsync(IEnumerable<string> clips, string? ffmpeg)
    {
        var files = new List<string>();
        foreach (var clip in clips)
        {
            var file = clip;
            // A clip whose length can't be read goes as it is.
            if (ffmpeg != null && !IsPicture(clip) && await WindowsCodecs.ProbeAsync(ffmpeg, clip) is { } codec && codec != "h264"
                && await ClipLibrary.ProbeSecondsAsync(ffmpeg, clip) is double seconds)
                file = await SharePrep.PrepareAsync(ffmpeg, App.CurrentSettings, new SharePrep.Request(clip, 0, seconds));
            files.Add(file);
        }
        return files.Count > 0 && CopyFiles(files);
    }

    /// <summary>Copies a clip (the tray's "copy last", the editor's button) and says how it went.</summary>
    public static async Task CopyClipAndSayAsync(string clip, Settings settings, string? ffmpeg)
    {
        var picture = IsPicture(clip);
        try
        {
            var copied = await CopyClipsAsync([clip], ffmpeg);
            if (copied)
                Feedback.Overlay(picture ? Loc.T("share.picture.copied") : Loc.T("share.clip.copied"),
                    Loc.T("share.paste.it.into.a.chat.or"), settings);
            else
                Feedback.Overlay(Loc.T("share.couldn.t.copy"), Loc.T("share.the.clipboard.is.busy.try.again"), settings, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Feedback.Overlay(Loc.T("share.couldn.t.copy"), ex.Message, settings, true);
        }
    }

    /// <summary>Starts dragging files out of the app (into Discord, a folder, a browser).</summary>
    public static void DragOut(DependencyObject source, IEnumerable<string> files)
    {
        var data = new DataObject(DataFormats.FileDrop, files.ToArray());
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
    }
}

/// <summary>Copying a bit of text so it's ready to paste elsewhere.</summary>
public static class TextForPaste
{
    /// <summary>Puts the text on the clipboard; false when the clipboard stayed busy.</summary>
    public static bool CopyForPaste(this string text) => FileShareOut.CopyText(text);
}
