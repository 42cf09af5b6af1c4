/*
 * Sends a history backlog for the chart symbol on a background thread: on a one-minute time chart
 * first the 1m bars and daily bars aggregated from them, then cumulative ticks requested from the
 * platform. QueueHistory lets only one chain run at a time under _histLock, dedupes an identical
 * window within 60 s and replaces a chain stuck for over 120 s. The worker blocks on the chain's
 * CumArrived event until OnCumulativeTradesResponse hands over the matching request or 120 s pass.
 * A chain that is superseded, or whose connection generation changed, stops sending and emits no
 * histdone; otherwise exactly one histdone closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ATAS.Indicators;

namespace LanneRen;

// --- Historie-Kette: 1m-Bars -> 1d-Bars -> Cumulative Ticks ---
public partial class BrimeRo
{
    internal void QueueHistory(int barDays, int tickDays, bool force)
    {
        HistChain chain;
        // Identifies the requested window for dedupe, e.g. barDays 5 and tickDays 2 give 5002.
        int windowKey = barDays * 1000 + tickDays;
        lock (_histLock)
        {
            long now = FenmeroCore.NowMs();
            // force does not bypass this check; it only skips the 60 s dedupe below.
            if (_histRunning)
            {
                if (now - _histStartedMs < 120000)
                {
                    FenmeroLog.Info("history '" + BrokerSymbol + "': Kette laeuft schon - ignoriert");
                    return;
                }
                FenmeroLog.Info("history '" + BrokerSymbol + "': alte Kette steht > 120 s - ersetzt");
                HistChain old = _activeChain;
                if (old != null)
                {
                    // Marks the stuck chain and wakes its worker if it waits for ticks, so that
                    // worker sees ChainAborted and quits without histdone.
                    old.Superseded = true;
                    old.CumArrived.Set();
                }
            }
            else if (!force && _histDoneWindowKey == windowKey && now - _histDoneAtMs < 60000
                     && _histDoneGen == FenmeroCore.ConnGen)
            {
                FenmeroLog.Info("history '" + BrokerSymbol + "': Dedupe (60 s, gleiches Fenster)");
                return;
            }
            // The chain captures the current generation, so a later FenmeroCore.ConnGen change
            // aborts it.
            chain = new HistChain { Gen = FenmeroCore.ConnGen };
            _activeChain = chain;
            _histRunning = true;
            _histStartedMs = now;
        }
        var th = new Thread(delegate()
        {
            RunHistoryChain(chain, barDays, tickDays, windowKey);
        });
        th.IsBackground = true;
        th.Name = "fenmero-hist-" + BrokerSymbol;
        th.Start();
    }

    private static bool ChainAborted(HistChain chain)
    {
        // Checked between all sending steps and before each batch.
        return chain.Superseded || chain.Gen != FenmeroCore.ConnGen;
    }

    private void RunHistoryChain(HistChain chain, int barDays, int tickDays, int windowKey)
    {
        long ticksSent = 0;
        bool tickOk = false;
        string tickReason = null;
        try
        {
            if (IsOneMinuteTimeChart())
            {
                SendChartBars(chain, barDays);
                SendDailyBars(chain);
            }
            else
                FenmeroLog.Info("history '" + BrokerSymbol + "': Chart-TF ist nicht 1m - histbars/histdaily ausgelassen, nur histticks");

            // A chain replaced during the bar phase skips the tick request entirely.
            if (!ChainAborted(chain))
                ticksSent = SendHistTicks(chain, tickDays, out tickOk, out tickReason);
        }
        catch (Exception e)
        {
            tickOk = false;
            tickReason = "error";
            FenmeroLog.Info("history '" + BrokerSymbol + "' Fehler: " + e.Message);
        }
        finally
        {
            // An aborted chain resets the running flag only if it is still the active chain, so a
            // replaced chain cannot clear the state of its successor.
            if (ChainAborted(chain))
            {
                lock (_histLock)
                {
                    if (_activeChain == chain)
                    {
                        _histRunning = false;
                        _activeChain = null;
                    }
                }
            }
            else
            {
                // Even a failed or timed-out tick download sends histdone, with ok false and the
                // reason.
                HistTickOk = tickOk;
                FenmeroCore.SendHistDone(BrokerSymbol, ticksSent, tickOk, tickReason);
                lock (_histLock)
                {
                    if (_activeChain == chain)
                    {
                        _histRunning = false;
                        _activeChain = null;
                    }
                    // Only a successful tick download arms the 60 s dedupe; a failure leaves the
                    // previous dedupe state untouched.
                    if (tickOk)
                    {
                        _histDoneAtMs = FenmeroCore.NowMs();
                        _histDoneWindowKey = windowKey;
                        _histDoneGen = chain.Gen;
                    }
                }
            }
        }
    }

    private bool IsOneMinuteTimeChart()
    {
        try
        {
            IChart chart = ChartInfo;
            // Chart settings take precedence over the strategy's own ChartType and TimeFrame;
            // nulls become empty strings.
            string ct = chart?.ChartType ?? ChartType ?? "";
            string tf = chart?.TimeFrame ?? TimeFrame ?? "";
            ct = ct.Trim().ToLowerInvariant();
            tf = tf.Trim().ToLowerInvariant();
            // An empty chart type passes; a non-empty one must contain "time" or "minute", e.g.
            // "timeframe" with tf "m1" is accepted.
            if (ct.Length > 0 && !ct.Contains("time") && !ct.Contains("minute"))
                return false;
            return tf == "m1" || tf == "1m" || tf == "1" || tf == "1min" || tf == "1 min" || tf == "min1";
        }
        catch
        {
            // Any failure reading chart settings counts as not one-minute, so only ticks are sent.
            return false;
        }
    }

    private void SendChartBars(HistChain chain, int barDays)
    {
        // One extra day beyond barDays.
        DateTime cutoff = DateTime.UtcNow.AddDays(-(barDays + 1));
        List<object[]> candles = CollectCandles(cutoff);
        FlushBarBatches(chain, candles, "1m", "histbars");
    }

    // Daily-Bars lokal aus den 1m-Bars aggregiert (UTC-Tage), die letzten 10 Tage.
    private void SendDailyBars(HistChain chain)
    {
        // 25 days of 1m bars feed the aggregation, of which only the 10 latest UTC days are sent.
        DateTime cutoff = DateTime.UtcNow.AddDays(-25);
        List<object[]> candles = CollectCandles(cutoff);
        var days = new SortedDictionary<DateTime, decimal[]>();  // o,h,l,c,v
        foreach (object[] col in candles)
        {
            DateTime day = DateTimeOffset.FromUnixTimeMilliseconds((long)col[0]).UtcDateTime.Date;
            decimal[] acc;
            // The first 1m bar of a day sets open, high, low, close and volume; later bars widen
            // high and low, replace close and add volume, which relies on CollectCandles returning
            // bars in ascending order.
            if (!days.TryGetValue(day, out acc))
                days[day] = new[] { (decimal)col[1], (decimal)col[2], (decimal)col[3],
                                    (decimal)col[4], (decimal)col[5] };
            else
            {
                if ((decimal)col[2] > acc[1]) acc[1] = (decimal)col[2];
                if ((decimal)col[3] < acc[2]) acc[2] = (decimal)col[3];
                acc[3] = (decimal)col[4];
                acc[4] += (decimal)col[5];
            }
        }
        var cols = new List<object[]>();
        // Takes the 10 latest days and restores ascending order; with 12 days collected, the two
        // oldest are dropped.
        foreach (KeyValuePair<DateTime, decimal[]> kv in days.Reverse().Take(10).Reverse())
        {
            // The day key is stamped as midnight UTC in Unix milliseconds.
            long ms = new DateTimeOffset(DateTime.SpecifyKind(kv.Key, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            cols.Add(new object[] { ms, kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4] });
        }
        FlushBarBatches(chain, cols, "1d", "histdaily");
    }

    private List<object[]> CollectCandles(DateTime cutoffUtc)
    {
        var candles = new List<object[]>();
        // Walks bar indices 0 through CurrentBar-1; a bar that throws or is null is skipped rather
        // than ending the scan.
        int last = CurrentBar - 1;
        for (int i = 0; i <= last; i++)
        {
            IndicatorCandle c;
            try { c = GetCandle(i); }
            catch { continue; }
            if (c == null) continue;
            DateTime tUtc = FenmeroCore.ToUtc(c.Time);
            if (tUtc < cutoffUtc) continue;
            // Row layout shared with FlushBarBatches and SendDailyBars: [ts ms, open, high, low,
            // close, volume].
            candles.Add(new object[] { new DateTimeOffset(tUtc).ToUnixTimeMilliseconds(),
                                       c.Open, c.High, c.Low, c.Close, c.Volume });
        }
        return candles;
    }

    // Aufteilung in 2000-er-Pakete
    private void FlushBarBatches(HistChain chain, List<object[]> rows, string tf, string type)
    {
        // 4500 rows go out as batches of 2000, 2000 and 500; abort is checked before each batch,
        // so a replaced chain may leave a partial series.
        for (int off = 0; off < rows.Count; off += 2000)
        {
            if (ChainAborted(chain)) return;
            var sb = new StringBuilder();
            int cnt = 0;
            for (int j = off; j < Math.Min(off + 2000, rows.Count); j++)
            {
                object[] c = rows[j];
                if (sb.Length > 0) sb.Append(';');
                // Each row becomes "ts,o,h,l,c,v" with volume rounded to a whole number; rows are
                // joined by ';'.
                sb.Append((long)c[0]).Append(',')
                  .Append(FenmeroCore.Num((decimal)c[1])).Append(',')
                  .Append(FenmeroCore.Num((decimal)c[2])).Append(',')
                  .Append(FenmeroCore.Num((decimal)c[3])).Append(',')
                  .Append(FenmeroCore.Num((decimal)c[4])).Append(',')
                  .Append((long)Math.Round((decimal)c[5]));
                cnt++;
            }
            if (cnt > 0) FenmeroCore.SendHistBatch(type, BrokerSymbol, tf, cnt, sb.ToString());
        }
    }

    private long SendHistTicks(HistChain chain, int tickDays, out bool ok, out string reason)
    {
        ok = false;
        reason = null;
        DateTime now = DateTime.UtcNow;
        // Asks for all cumulative trades from tickDays ago until now.
        var req = new CumulativeTradesRequest(now.AddDays(-tickDays), now, 0, int.MaxValue);
        // Pending-Zuordnung VOR dem Request setzen
        lock (_histLock)
        {
            // Setting the id and resetting the event before sending the request lets a response
            // that arrives before Wait starts still be matched and not lost.
            chain.PendingCumRequestId = req.RequestId;
            chain.CumResult = null;
            chain.CumArrived.Reset();
        }
        try { RequestForCumulativeTrades(req); }
        catch (Exception e)
        {
            reason = "error";
            FenmeroLog.Info("RequestForCumulativeTrades scheiterte: " + e.Message);
            return 0;
        }
        // Also wakes early when QueueHistory supersedes the chain; the abort check below tells the
        // two cases apart.
        if (!chain.CumArrived.Wait(120000))
        {
            reason = "timeout";
            // Timeout: Zuordnung loesen, damit eine spaete Antwort nicht mehr zugeordnet wird
            lock (_histLock) { chain.PendingCumRequestId = -1; }
            return 0;
        }
        if (ChainAborted(chain)) return 0;
        List<CumulativeTrade> cumRows;
        lock (_histLock)
        {
            // A null result, when the event was set without data, yields an empty list and still
            // counts as success.
            cumRows = chain.CumResult ?? new List<CumulativeTrade>();
            chain.CumResult = null;
            chain.PendingCumRequestId = -1;
        }

        var ticks = new List<(long ts, decimal price, long qty)>();
        foreach (CumulativeTrade row in cumRows)
        {
            if (row == null) continue;
            // Rows with tick detail contribute each tick; rows without it contribute one tick from
            // their own time, last price and volume.
            if (row.Ticks != null && row.Ticks.Count > 0)
            {
                foreach (MarketDataArg md in row.Ticks)
                {
                    if (md == null) continue;
                    ticks.Add((FenmeroCore.ToUtcMs(md.Time), md.Price, (long)md.Volume));
                }
            }
            else
                ticks.Add((FenmeroCore.ToUtcMs(row.Time), row.Lastprice, (long)row.Volume));
        }
        ticks.Sort((a, b) => a.ts.CompareTo(b.ts));
        const int maxTicks = 1500000;
        // Keeps the newest ticks: with 1,600,000 sorted ticks, the oldest 100,000 are removed.
        if (ticks.Count > maxTicks)
        {
            // NEUESTE behalten
            FenmeroLog.Info("histticks '" + BrokerSymbol + "': gekappt auf " + maxTicks);
            ticks.RemoveRange(0, ticks.Count - maxTicks);
        }

        long sent = 0;
        for (int off = 0; off < ticks.Count; off += 5000)
        {
            // An abort mid-stream returns the count sent so far with ok still false.
            if (ChainAborted(chain)) return sent;
            var sb = new StringBuilder();
            int cnt = 0;
            for (int j = off; j < Math.Min(off + 5000, ticks.Count); j++)
            {
                if (sb.Length > 0) sb.Append(';');
                // Each tick becomes "ts,price,qty"; batches of up to 5000 are joined by ';'.
                sb.Append(ticks[j].ts).Append(',')
                  .Append(FenmeroCore.Num(ticks[j].price)).Append(',')
                  .Append(ticks[j].qty);
                cnt++;
            }
            if (cnt > 0)
            {
                FenmeroCore.SendHistBatch("histticks", BrokerSymbol, null, cnt, sb.ToString());
                sent += cnt;
            }
        }
        // Also reached with zero ticks, so an empty window is a success.
        ok = true;
        return sent;
    }

    protected override void OnCumulativeTradesResponse(
        CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades)
    {
        try
        {
            HistChain chain;
            lock (_histLock)
            {
                chain = _activeChain;
                // nur die Antwort auf die eigene RequestId uebernehmen
                if (chain == null || request == null || request.RequestId != chain.PendingCumRequestId)
                    return;
                // The enumerable is copied into a list under the lock before the worker reads it.
                chain.CumResult = cumulativeTrades != null
                    ? cumulativeTrades.ToList()
                    : new List<CumulativeTrade>();
            }
            // Signals outside the lock; the worker then takes CumResult under _histLock.
            chain.CumArrived.Set();
        }
        catch (Exception e) { FenmeroLog.Info("CumulativeTradesResponse-Fehler: " + e.Message); }
    }
}
