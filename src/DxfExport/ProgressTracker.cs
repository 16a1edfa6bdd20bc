/*
 * Lets one export run at a time and mirrors its progress in the panel as JSON dictionaries.
 * TryStart claims the single slot under SyncRoot and hands out a cancellation token. The work
 * reports through Reporter, directly or via ToSubRange for nested steps, and Reporter throttles
 * what reaches the panel. After a successful TryStart, SendCompletion or Finish must follow, since
 * only they clear the running flag and dispose the token source. Panel posts always happen outside
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using App.Resources;
using LandArchGrade.Commands;
using Rhino;

namespace DxfExport;

/// <summary>
/// Tracks one running export and posts its progress to the panel as JSON messages.
/// </summary>
internal static class ProgressTracker
{
    /// <summary>
    /// Guards every static field below; start, cancel, reset and Reporter all read or write them.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static CancellationTokenSource _cancellation;
    private static bool _running;
    private static bool _showProgress;
    private static double _lastFraction;
    private static string _lastMessage;
    private static long _lastTimestamp;

    public static readonly IProgress<ProgressUpdate> Reporter = new ProgressReporter();

    /// <summary>
    /// Returns false for an export started without progress display, even though TryStart still
    /// refuses a second start then.
    /// </summary>
    public static bool IsRunning
    {
        get
        {
            lock (SyncRoot)
            {
                return _running && _showProgress;
            }
        }
    }

    public static bool TryStart(string title, bool showProgress, out CancellationToken token)
    {
        lock (SyncRoot)
        {
            // A second start while one is running is refused with a console message and an empty
            // token.
            if (_running)
            {
                token = CancellationToken.None;
                RhinoApp.WriteLine(StringTable.CachedString591());
                return false;
            }
            _cancellation = new CancellationTokenSource();
            _running = true;
            _showProgress = showProgress;
            // The throttle state is cleared so the new export's first report is not compared with
            // the previous run.
            _lastFraction = 0;
            _lastMessage = null;
            _lastTimestamp = 0;
            token = _cancellation.Token;
        }
        Post(new Dictionary<string, object>
        {
            [StringTable.CachedString592()] = true,
            [StringTable.CachedString593()] = 0d,
            [StringTable.CachedString594()] = StringTable.CachedString595()
        });
        return true;
    }

    public static void Cancel2()
    {
        bool wasRunning;
        lock (SyncRoot)
        {
            wasRunning = _running;
            try
            {
                // ObjectDisposedException is ignored, so a cancel that races disposal does not
                // throw.
                _cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        // When nothing was running, a stop message is still posted so the panel leaves its
        // progress state.
        if (!wasRunning)
            Post(new Dictionary<string, object> { [StringTable.CachedString592()] = false });
    }

    public static void SendCompletion(bool success, int exportedCount, int skippedCount, List<string> messages)
    {
        // State is cleared before posting, so the slot is already free when the result reaches the
        // panel.
        Reset();
        Post(new Dictionary<string, object>
        {
            [StringTable.CachedString596()] = true,
            [StringTable.CachedString592()] = false,
            [StringTable.CachedString597()] = success,
            [StringTable.CachedString598()] = exportedCount,
            [StringTable.CachedString599()] = skippedCount,
            [StringTable.CachedString600()] = messages ?? new List<string>()
        });
    }

    public static void Finish()
    {
        Reset();
        Post(new Dictionary<string, object> { [StringTable.CachedString592()] = false });
    }

    private static void Reset()
    {
        lock (SyncRoot)
        {
            _cancellation?.Dispose();
            _cancellation = null;
            _running = false;
            _showProgress = false;
        }
    }

    private static void Post(Dictionary<string, object> payload)
    {
        LagPanel.ExecuteScriptInPanel(JsonSerializer.Serialize(payload));
    }

    /// <summary>Forwards an update when the message changes or enough progress and time have passed.</summary>
    private sealed class ProgressReporter : IProgress<ProgressUpdate>
    {
        public void Report(ProgressUpdate update)
        {
            lock (SyncRoot)
            {
                // Reports arriving before TryStart or after Reset are dropped.
                if (!_running) return;
                long now = Stopwatch.GetTimestamp();
                double elapsedMs = (now - _lastTimestamp) * 1000d / Stopwatch.Frequency;
                bool messageChanged = !string.Equals(update.Message, _lastMessage, StringComparison.Ordinal);
                bool fractionAdvanced = update.Fraction - _lastFraction >= 0.02;
                bool intervalElapsed = _lastTimestamp == 0 || elapsedMs >= 100d;
                // A changed message is always forwarded. Otherwise the fraction must have grown by
                // at least 0.02 and 100 ms must have passed, unless this is the first post. For
                // example, after a post at 0.40, 0.41 is dropped, 0.43 after 120 ms is sent, and
                // 0.43 after 50 ms is dropped.
                if (!messageChanged && !(fractionAdvanced && intervalElapsed)) return;
                _lastMessage = update.Message;
                _lastFraction = update.Fraction;
                _lastTimestamp = now;
            }
            Post(new Dictionary<string, object>
            {
                [StringTable.CachedString592()] = true,
                [StringTable.CachedString593()] = Math.Round(update.Fraction, 3),
                [StringTable.CachedString594()] = update.Message ?? StringTable.GetString128()
            });
        }
    }
}

public readonly struct ProgressUpdate
{
    private readonly double _fraction;
    private readonly string _message;

    public double Fraction => _fraction;

    public string Message => _message;

    public ProgressUpdate(double fraction, string message)
    {
        // Clamps to [0, 1]: 1.3 becomes 1 and −0.2 becomes 0. NaN fails both tests and passes
        // through unchanged.
        _fraction = fraction < 0 ? 0 : fraction > 1 ? 1 : fraction;
        _message = message;
    }
}

public static class ProgressExtensions
{
    /// <summary>Maps a child's 0..1 progress onto <paramref name="start"/> + <paramref name="span"/> × fraction.</summary>
    public static IProgress<ProgressUpdate> ToSubRange(this IProgress<ProgressUpdate> progress, double start, double span)
    {
        // A null parent yields null, so callers can keep using ?.Report. With start 0.5 and span
        // 0.25, a child's 0.4 reaches the parent as 0.6. Nested sub-ranges compose the same way.
        if (progress != null)
            return new ScaledProgress(progress, start, span);
        return null;
    }

    private sealed class ScaledProgress : IProgress<ProgressUpdate>
    {
        private readonly IProgress<ProgressUpdate> _inner;
        private readonly double _start;
        private readonly double _span;

        public ScaledProgress(IProgress<ProgressUpdate> inner, double start, double span)
        {
            _inner = inner;
            _start = start;
            _span = span;
        }

        public void Report(ProgressUpdate update)
        {
            // The new ProgressUpdate clamps again, so a start plus span above 1 still reports at
            // most 1.
            _inner.Report(new ProgressUpdate(_start + _span * update.Fraction, update.Message));
        }
    }
}
