using System.Globalization;
using System.Linq;

namespace PoolSync.Core.Model;

/// <summary>Monta chaves com as partes separadas por '|', escapando a barra invertida e o separador.</summary>
internal static class KeyFormat
{
    /// <summary>
    /// Backslash goes first, or the one added before '|' gets doubled: a|b\ becomes a\|b\\.
    /// </summary>
    public static string Escape(string? value) => (value ?? "").Replace("\\", "\\\\").Replace("|", "\\|");

    public static string Join(params object[] parts) => string.Join('|', parts.Select(Format));

    /// <summary>
    /// Invariant culture keeps numeric parts identical across locales.
    /// </summary>
    private static string Format(object part) => part switch
    {
        null => "",
        string text => Escape(text),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => Escape(part.ToString()),
    };
}
