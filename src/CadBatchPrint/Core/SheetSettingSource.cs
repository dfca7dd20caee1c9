namespace CadBatchPrint.Core
{
    /// <summary>
    /// Where a resolved sheet setting came from: the sheet's own override, the task default, or
    /// the detected frame.
    /// </summary>
    public enum SheetSettingSource
    {
        Sheet,
        Task,
        Detected
    }
}
