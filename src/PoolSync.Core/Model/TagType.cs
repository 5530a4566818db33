namespace PoolSync.Core.Model;

/// <summary>Tipos de tag do JW Library que o app sincroniza (o 2 é de playlist e fica de fora).</summary>
public static class TagType
{
    /// <summary>
    /// Values 0 and 1 are the study tag types; the SQL filters use them as literals.
    /// </summary>
    public const int Plain = 0;
    public const int Tag = 1;
}
