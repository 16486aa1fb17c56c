using System.Windows;
using System.Windows.Controls;

namespace POV;

/// <summary>The settings page's own small controls that its sections name, beside those of SettingsView.cs.</summary>
public sealed partial class SettingsView : UserControl
{
    // What the phone remote's card last showed, so the every-second refresh rebuilds it only on a change.
    string? shownState;

    /// <summary>A resource of the theme by key, as the type it is (a brush, a style).</summary>
    T Res<T>(string key) => (T)FindResource(key);

    /// <summary>A quiet button without a glyph, beside Outline's bordered one.</summary>
    Button GhostButton(string label, Action onClick) => Ui.Button(label, null, "GhostButton", onClick);

    /// <summary>A hotkey box with the menu that clears it, as the hotkeys card lays them out.</summary>
    UIElement HotkeyRow(string value, Action<string> set, Action clear) =>
        HotkeyControls(KeyBox(value, set, width: 308), Kebab(clear));

    /// <summary>Which screen goes out live: the one being recorded (-1), or a screen by its number.</summary>
    ComboBox MonitorPicker(int value, Action<int> set)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var choices = new List<(string Label, int Value)> { (Loc.T("settings.same.as.recording"), -1) };
        for (int i = 0; i < screens.Length; i++)
            choices.Add((Loc.F("main.display.0", i + 1) + $" — {screens[i].Bounds.Width}×{screens[i].Bounds.Height}"
                + (screens[i].Primary ? Loc.T("main.main") : ""), i));
        return Dropdown(choices, value, set, 260);
    }
}
