using System.Diagnostics;

namespace POV;

/// <summary>Shows a file in its folder, in Explorer, with the file selected.</summary>
public static class InFolder
{
    public static void Show(string path)
    {
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        else if (Path.GetDirectoryName(path) is { } folder && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }
}
