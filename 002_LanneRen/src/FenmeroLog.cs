/*
 * Writes prefixed messages to the trace listeners, swallowing any exception thrown.
 */
namespace LanneRen
{
    internal static class FenmeroLog
    {
        internal static void Info(string msg)
        {
            try { System.Diagnostics.Trace.WriteLine("[FENMERO-ATAS] " + msg); } catch { }
        }
    }
}
