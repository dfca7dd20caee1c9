namespace App.BatchPrint
{
    /// <summary>
    /// Where a sheet layout's paper comes from: the detected frame, the task's standard setting,
    /// or a per-sheet override.
    /// </summary>
    public enum LayoutSource
    {
        Auto,
        Standard,
        Custom
    }
}
