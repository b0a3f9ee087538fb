/*
 * Runs the scheduled backup from a background timer: the first tick comes 20 seconds after Start
 * and then every 30 seconds. Each tick reads the stored schedule and builds a key for the current
 * time slot. The backup runs only when the clock matches the schedule's hour and minute and that
 * key differs from the last recorded one. The key is saved only after a successful backup, so a
 * failed run is tried again on the next tick within the same minute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BillingApp.Helpers;
using BillingApp.Models;
using Timer = System.Threading.Timer;

namespace BillingApp.Services;

public sealed class AutoBackupScheduler : IDisposable
{
    private readonly Timer _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    public AutoBackupScheduler()
    {
        // The timer is created stopped; nothing runs until Start is called.
        _timer = new Timer(_ => _ = OnTickAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        _timer.Change(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private async Task OnTickAsync()
    {
        // A zero timeout makes a tick skip at once while the previous backup is still running,
        // instead of queueing behind it.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            await TryRunScheduledBackupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error("Auto backup scheduler tick failed", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static async Task TryRunScheduledBackupAsync(CancellationToken ct = default)
    {
        var schedule = await AppServices.BackupScheduleRepository.GetAsync().ConfigureAwait(false);
        if (schedule == null || !schedule.IsEnabled)
            return;

        if (!TryBuildCurrentSlotKey(schedule, out var slotKey))
            return;
        // With 30-second ticks, two ticks can fall in the matching minute; the stored key stops
        // the second one from running the backup again.
        if (string.Equals(schedule.LastRunSlotKey, slotKey, StringComparison.Ordinal))
            return;

        // The destination is trimmed and lowercased, so " Local " and "local" reach BackupService
        // as the same value.
        var destination = schedule.Destination.Trim().ToLowerInvariant();
        var result = await BackupService.RunScheduledBackupAsync(destination, false, ct).ConfigureAwait(false);
        if (!result.Success)
            return;

        await AppServices.BackupScheduleRepository.SetLastRunSlotKeyAsync(slotKey).ConfigureAwait(false);
    }

    internal static bool TryBuildCurrentSlotKey(PosBackupSchedule schedule, out string slotKey)
    {
        slotKey = "";
        // An unknown zone id falls back to the fixed zone below, and then to the machine's local
        // zone.
        TimeZoneInfo tz;
        try
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimezoneName);
        }
        catch
        {
            try { tz = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
            catch { tz = TimeZoneInfo.Local; }
        }

        var nowUtc = DateTime.UtcNow;
        var nowTz = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, tz);
        var freq = schedule.Frequency.Trim().ToLowerInvariant();
        if (freq == "weekly")
        {
            // RunWeekday uses the server's numbering, Monday=1..Sunday=7, so Sunday (DayOfWeek 0)
            // is compared as 7. A weekly schedule with no weekday never runs.
            var isoWeekday = nowTz.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)nowTz.DayOfWeek;
            if (schedule.RunWeekday == null || isoWeekday != schedule.RunWeekday.Value)
                return false;
        }

        // An unparseable run time means the schedule never fires.
        if (!TryParseRunTime(schedule.RunAtTime, out var runHour, out var runMin))
            return false;
        if (nowTz.Hour != runHour || nowTz.Minute != runMin)
            return false;

        // The key holds the date, so each slot runs at most once a day. Weekly keys use .NET's
        // DayOfWeek number, for example "yyyy-MM-dd|w0|09:05" for a Sunday, not the value 7 used
        // in the match above.
        slotKey = freq == "weekly"
            ? $"{nowTz:yyyy-MM-dd}|w{(int)nowTz.DayOfWeek}|{runHour:D2}:{runMin:D2}"
            : $"{nowTz:yyyy-MM-dd}|{runHour:D2}:{runMin:D2}";
        return true;
    }

    private static bool TryParseRunTime(string raw, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;
        var s = raw.Trim();
        // "14:30" and "14:30:00" both parse here as hour 14, minute 30; the split below is tried
        // only when TimeSpan parsing fails.
        if (TimeSpan.TryParse(s, out var ts))
        {
            hour = ts.Hours;
            minute = ts.Minutes;
            return true;
        }
        var parts = s.Split(':');
        if (parts.Length >= 2 && int.TryParse(parts[0], out hour) && int.TryParse(parts[1], out minute))
            return true;
        return false;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        _gate.Dispose();
    }
}
