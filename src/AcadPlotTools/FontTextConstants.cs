namespace AcadPlotTools
{
    internal static class Shx
    {
        public const string FileExtension = ".shx";
    }

    /// <summary>
    /// Patterns of the symbol codes that only a big font draws: a numbered %% code, or a \U+
    /// escape whose group 1 holds the hex code point.
    /// </summary>
    internal static class DevUi
    {
        public const string DatatransferBigFontCodePattern = @"%%\d{2,3}";
        public const string DatatransferBigFontHexCodePattern = @"\\U\+([0-9A-Fa-f]{4,8})";
    }
}
