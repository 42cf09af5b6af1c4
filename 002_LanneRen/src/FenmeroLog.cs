using System.Net.Sockets;
using ATAS.DataFeedsCore;
using System.Text.Json;
using ATAS.Strategies;
using ATAS.Strategies.Chart;
using ATAS.Indicators;
using Color    = System.Drawing.Color;
using Settings = Utils.Common.Settings;
using System.Collections.Concurrent;

namespace LanneRen
{
    internal static class FenmeroLog
    {
        /// <summary>
        /// Each message is prefixed with a fixed tag so these lines can be filtered in trace
        /// output.
        /// </summary>
        internal static void Info(string msg)
        {
            // Any exception from a trace listener is swallowed so logging can never interrupt the
            // calling code.
            try { System.Diagnostics.Trace.WriteLine("[FENMERO-ATAS] " + msg); } catch { }
        }
    }
}
