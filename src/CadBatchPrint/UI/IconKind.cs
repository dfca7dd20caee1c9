namespace CadBatchPrint.UI
{
    /// <summary>
    /// The pictures <see cref="RibbonIconFactory"/> draws for the ribbon buttons.
    /// </summary>
    internal enum IconKind
    {
        Print,
        Batch,
        Font,
        Scan,
        Folder,
        Help
    }
}
