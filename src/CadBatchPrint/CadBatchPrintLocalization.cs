namespace CadBatchPrint
{
    /// <summary>
    /// Texts that the code writes in plain form; they are shown as written.
    /// </summary>
    internal static class CadBatchPrintLocalization
    {
        public static string Text(string text)
        {
            return text;
        }
    }
}
