/*
 * Returns a process's working set in millions of bytes, truncated to Int32, or 0 for null.
 */
using System;
using System.Diagnostics;

namespace LordeVan.XStream.Library
{
    public static class DiagnosticUtility
    {
        public static Int32 GetTrueMemoryForProcess(Process checkProcess)
        {
            // 1000000 = 10 ^ 6
            return checkProcess != null ? (Int32)(checkProcess.WorkingSet64 / 1e6F) : 0;
        }

    }
}
