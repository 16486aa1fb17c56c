using System.Globalization;

namespace POV;

/// <summary>The text form of a theme's colour, apart from WPF so the rule can be checked anywhere.</summary>
public static class ThemeColor
{
    public static (byte R, byte G, byte B)? Parse(string? text)
    {
        var hex = text?.Trim() ?? "";
        if (hex.StartsWith('#')) hex = hex[1..];
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return null;
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
