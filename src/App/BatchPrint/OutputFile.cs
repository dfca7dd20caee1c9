/*
 * Record for one produced file: its path, the related source and output file lists, and combined
 * and temporary flags.
 */
using System.Collections.Generic;

namespace App.BatchPrint
{
    internal sealed class OutputFile
    {
        internal string FilePath;
        internal List<string> sourceFiles;
        internal List<string> outputFiles;
        internal bool isCombined;
        internal bool isTemporary;
    }
}
