namespace QuaviDex.Basic
{
    /// <summary>
    /// Stands in for the obfuscator's hidden-string table: it returns the key itself, never the
    /// original text, so every reply pattern, message and setting name read through it is only its number.
    /// </summary>
    internal static class StringTable
    {
        internal static string bq(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
