/*
 * Checks small static UI helpers with plain data. Hotkey text is parsed into a modifier mask and
 * key code and written back, theme colour text becomes an RGB triple or null, and lists of audio
 * devices are searched for a mixer channel used as the system output or a whole mix used as the
 * microphone.
 */
using Xunit;

namespace POV.Tests;

public class UiKitTests
{
    [Theory]
    [InlineData("Ctrl+Shift+F9")]
    [InlineData("Alt+F10")]
    [InlineData("F10")]
    [InlineData("Ctrl+Alt+Shift+Win+Z")]
    [InlineData("Win+Num5")]
    [InlineData("Ctrl+Mouse4")]
    [InlineData("Shift+Backtick")]
    [InlineData("Alt+7")]
    public void Hotkey_text_reads_back_as_written(string text)
    {
        var (modifiers, key) = HotkeyManager.Parse(text);
        // Each case is already in Text's own spelling and modifier order (Ctrl, Alt, Shift, Win),
        // so the round trip must give it back unchanged.
        Assert.Equal(text, HotkeyManager.Text(modifiers, key));
    }

    [Fact]
    public void Hotkey_text_as_the_settings_page_shows_it_parses_to_the_same_chord()
    {
        // The key boxes show "CTRL + SHIFT + F9"; settings files hold any case.
        Assert.Equal(HotkeyManager.Parse("Ctrl+Shift+F9"), HotkeyManager.Parse("CTRL + SHIFT + F9"));
        Assert.Equal(((uint)1, (uint)0x79), HotkeyManager.Parse("alt+f10"));   // MOD_ALT, VK_F10
        Assert.Equal(((uint)2, (uint)0x05), HotkeyManager.Parse("control+mouse4"));   // MOD_CONTROL, VK_XBUTTON1
    }

    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("A+B")]
    [InlineData("Hyper+K")]
    [InlineData("F25")]
    public void Hotkey_text_that_is_not_one_chord_is_refused(string text)
    {
        // Empty text, modifiers with no key, a repeated modifier, two keys, an unknown modifier
        // name and a key past the named ones all throw.
        Assert.Throws<InvalidOperationException>(() => HotkeyManager.Parse(text));
    }

    [Fact]
    public void A_key_without_a_name_has_no_text()
    {
        // An unnamed key code gives null instead of throwing.
        Assert.Null(HotkeyManager.Text(0, 0xFF));
    }

    [Theory]
    [InlineData("#1450A3", 0x14, 0x50, 0xA3)]
    [InlineData(" 2fd39a ", 0x2F, 0xD3, 0x9A)]
    public void Theme_colour_text_gives_its_colour(string text, byte r, byte g, byte b)
    {
        // The cast makes both sides the same nullable tuple type. Surrounding spaces, lower case
        // and a missing # are accepted.
        Assert.Equal(((byte, byte, byte)?)(r, g, b), ThemeColor.Parse(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("#12345")]
    [InlineData("#1234567")]
    [InlineData("#GG0000")]
    [InlineData("##123456")]
    [InlineData("blue")]
    public void Theme_colour_text_that_is_not_six_hex_digits_is_refused(string? text)
    {
        Assert.Null(ThemeColor.Parse(text));
    }

    [Fact]
    public void A_mixer_channel_as_the_default_output_is_named_unless_audio_is_split()
    {
        (string, string, bool)[] outputs = [("a", "Speakers (Realtek Audio)", false), ("b", "System (TC-Helicon GoXLR)", true)];
        // Only the flagged output is checked: here it is the mixer's channel, so its full name and
        // the short mixer name come back. In split mode, or when the flagged output is not a mixer
        // channel, the result is null.
        Assert.Equal(("System (TC-Helicon GoXLR)", "GoXLR"), MixerDevices.SystemModeOnPart("system", outputs));
        Assert.Null(MixerDevices.SystemModeOnPart("split", outputs));
        Assert.Null(MixerDevices.SystemModeOnPart("system", [("a", "Speakers (Realtek Audio)", true), ("b", "System (TC-Helicon GoXLR)", false)]));
    }

    [Fact]
    public void A_mixers_whole_mix_as_the_microphone_is_named_with_its_plain_mic_to_use()
    {
        (string, string)[] mics = [("1", "Broadcast Stream Mix (TC-Helicon GoXLR)"), ("2", "Chat Mic (TC-Helicon GoXLR)")];
        // Mic "1" is the mixer's whole mix, so the mixer's plain mic "2" is offered instead. The
        // plain mic itself, or no mic at all, gives null.
        Assert.Equal(("Broadcast Stream Mix (TC-Helicon GoXLR)", "GoXLR", "2", "Chat Mic (TC-Helicon GoXLR)"),
            MixerDevices.MicIsWholeMix("1", mics));
        Assert.Null(MixerDevices.MicIsWholeMix("2", mics));
        Assert.Null(MixerDevices.MicIsWholeMix(null, mics));
        // No plain mic of the mixer among the inputs: still named, with nothing to offer.
        Assert.Equal(("Stream Mix (Elgato Virtual Audio)", "Elgato Wave Link", null, null),
            MixerDevices.MicIsWholeMix("s", [("s", "Stream Mix (Elgato Virtual Audio)"), ("r", "Microphone (Realtek Audio)")]));
    }
}
