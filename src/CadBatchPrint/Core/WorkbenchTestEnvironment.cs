/*
 * Returns a system special-folder path by forwarding straight to Environment.GetFolderPath.
 */
using System;

namespace CadBatchPrint.Core
{
    /// <summary>获取系统特殊文件夹的路径。</summary>
    internal static class WorkbenchTestEnvironment
    {
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }
}
