using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ScamCheckPro
{
    /// <summary>
    /// Emails the family member when something risky happens. Alerts are held
    /// back during the quiet period after install. Event-triggered only. Routine
    /// notes are combined into one email, the same kind of alert goes out at most
    /// once per 30 minutes, and there is a daily cap.
    /// </summary>
    internal sealed class GuardianAlerts : IDisposable
    {
        private const int MaxAlertsPerDay = 8;

        private AppConfig _cfg;
        private System.Threading.Timer _flush;
        /// <summary>
        /// These are kept in memory only, so a restart clears both the 30-minute spacing and the
        /// daily count.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastByKind = new();
        /// <summary>
        /// Single alerts and combined-note emails share this one rolling 24-hour cap.
        /// </summary>
        private readonly List<DateTime> _sent = new();       // alert times, for the daily cap
        private readonly object _gate = new();

        public GuardianAlerts(AppConfig cfg)
        {
            _cfg = cfg;
            RiskSignals.Raised += OnSignal;
            // Notes left over from before a restart get their flush scheduled again.
            try { if (AlertBatch.Count() > 0) ScheduleFlush(); }
            catch (Exception ex) { Log.Error("GuardianAlerts start: " + ex.Message); }
        }

        private static bool Quiet(AppConfig cfg) =>
            AlertBatch.InQuietPeriod(AlertBatch.InstalledAtUtc(), DateTime.UtcNow, cfg.AlertQuietHours);

        public void ReloadConfig(AppConfig cfg) { _cfg = cfg; }

        /// <summary>True when every condition for family emails is met.</summary>
        public static bool Configured(AppConfig cfg) =>
            cfg.EnableGuardianAlerts
            && !string.IsNullOrWhiteSpace(cfg.ReportUrl)
            && (AlertEmails.OnAddresses(cfg).Count > 0 || cfg.GuardianNotifyShop);

        /// <summary>True when a report URL is set and there are family addresses, or
        /// the shop is notified and either alerts are on or family protection is set.</summary>
        public static bool CanSwitch(AppConfig cfg) =>
            !string.IsNullOrWhiteSpace(cfg.ReportUrl)
            && (AlertEmails.OnAddresses(cfg).Count > 0
                || (cfg.GuardianNotifyShop && (cfg.EnableGuardianAlerts || ProtectionSettings.Load().ContainsKey("family"))));

        private void OnSignal(RiskSignals.Signal s)
        {
            try
            {
                // The config is checked on every signal, so ReloadConfig takes effect on the next
                // alert.
                if (!s.AlertFamily || !Configured(_cfg)) return;
                if (Quiet(_cfg))
                {
                    Log.Info("Family alert held back (first " + _cfg.AlertQuietHours + " hours after install): " + s.What);
                    return;
                }
                // Routine alerts are combined into one email sent later.
                if (s.Routine)
                {
                    AlertBatch.Add(new AlertBatch.Item(s.At, s.What));
                    ScheduleFlush();
                    Log.Info("Family note waiting to be combined: " + s.What);
                    return;
                }
                // Same kind at most once per 30 minutes, and never more than the daily cap.
                var kind = s.What.Length > 40 ? s.What.Substring(0, 40) : s.What;
                lock (_gate)
                {
                    var now = DateTime.UtcNow;
                    // The spacing check runs before the cap, so a suppressed repeat never uses up
                    // a daily slot.
                    if (_lastByKind.TryGetValue(kind, out var prev) && now - prev < TimeSpan.FromMinutes(30))
                        return;
                    // The window is rolling, not per calendar day. Eight alerts between 09:00 and
                    // 10:00 block further ones until about 09:00 the next day.
                    _sent.RemoveAll(t => now - t > TimeSpan.FromDays(1));
                    if (_sent.Count >= MaxAlertsPerDay)
                    {
                        Log.Warn("Family alert skipped (daily limit): " + s.What);
                        return;
                    }
                    // The slot is recorded before sending, so a send that later fails still
                    // counts.
                    _lastByKind[kind] = now;
                    _sent.Add(now);
                }
                var (to, cc) = Recipients(_cfg);
                if (string.IsNullOrWhiteSpace(to)) return;
                // Waiting routine notes go out in the same email, after this alert.
                var first = new AlertBatch.Item(s.At, s.What);
                // Take empties the batch, so a pending flush timer will later find nothing and
                // return.
                var pending = AlertBatch.Take();
                Reporter.SendSilent(_cfg, "Family alert", AlertBatch.Subject(first, pending), AlertBatch.Body(_cfg, first, pending), to, cc,
                    AlertEmails.ApplyResponse);
                Log.Info("Family alert queued: " + s.What + (pending.Count > 0 ? $" (+{pending.Count} routine notes)" : ""));
            }
            catch (Exception ex) { Log.Error("GuardianAlerts: " + ex.Message); }
        }

        /// <summary>
        /// Only one timer exists at a time, and notes added meanwhile ride on it. When DueIn gives
        /// null, no flush is scheduled.
        /// </summary>
        private void ScheduleFlush()
        {
            lock (_gate)
            {
                if (_flush != null) return;
                var due = AlertBatch.DueIn(DateTime.UtcNow, _cfg.AlertBatchMinutes);
                if (due == null) return;
                // This timer is one-shot. The infinite period means it fires once and FlushNotes
                // clears it.
                _flush = new System.Threading.Timer(_ => FlushNotes(), null, due.Value, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        private void FlushNotes()
        {
            try
            {
                List<AlertBatch.Item> notes;
                // The timer is cleared under the lock before Take. A note arriving during the send
                // then schedules a fresh flush instead of being stranded.
                lock (_gate) { _flush?.Dispose(); _flush = null; }
                notes = AlertBatch.Take();
                if (notes.Count == 0) return;
                // The setup can change minutes after a note arrives; a note that
                // no longer applies is dropped, not sent.
                if (!Configured(_cfg) || Quiet(_cfg))
                {
                    Log.Info("Routine family notes dropped (alerts are off or still in the quiet period).");
                    return;
                }
                var (to, cc) = Recipients(_cfg);
                if (string.IsNullOrWhiteSpace(to)) return;
                lock (_gate)
                {
                    var now = DateTime.UtcNow;
                    _sent.RemoveAll(t => now - t > TimeSpan.FromDays(1));
                    if (_sent.Count >= MaxAlertsPerDay)
                    {
                        Log.Warn("Routine family notes skipped (daily limit).");
                        return;
                    }
                    _sent.Add(now);
                }
                Reporter.SendSilent(_cfg, "Family alert", AlertBatch.Subject(null, notes), AlertBatch.Body(_cfg, null, notes), to, cc,
                    AlertEmails.ApplyResponse);
                Log.Info("Routine family notes sent together: " + notes.Count);
            }
            catch (Exception ex) { Log.Error("family notes flush: " + ex.Message); }
        }

        // When the shop is notified and the customer is in its service area, the
        // email goes to the shop with the family addresses as carbon copies;
        // otherwise it goes to the first family address and the rest are copies.
        private static (string to, string cc) Recipients(AppConfig cfg)
        {
            var all = AlertEmails.OnAddresses(cfg);
            if (cfg.GuardianNotifyShop && ServiceArea.Local(cfg))
                return (cfg.ReportEmail, all.Count > 0 ? string.Join(",", all) : null);
            if (all.Count == 0) return (null, null);
            return (all[0], all.Count > 1 ? string.Join(",", all.Skip(1)) : null);
        }

        /// <summary>Sends an alert right now, waiting up to waitMs for it to go out.</summary>
        public static void SendNow(AppConfig cfg, string what, int waitMs)
        {
            try
            {
                if (!Configured(cfg)) return;
                if (Quiet(cfg))
                {
                    Log.Info("Family alert held back (first " + cfg.AlertQuietHours + " hours after install): " + what);
                    return;
                }
                var (to, cc) = Recipients(cfg);
                if (string.IsNullOrWhiteSpace(to)) return;
                var first = new AlertBatch.Item(DateTime.UtcNow, what);
                var pending = AlertBatch.Take();
                Reporter.SendSilent(cfg, "Family alert", AlertBatch.Subject(first, pending), AlertBatch.Body(cfg, first, pending), to, cc,
                    AlertEmails.ApplyResponse).Wait(waitMs);
                Log.Info("Family alert sent: " + what);
            }
            catch (Exception ex) { Log.Error("family alert now: " + ex.Message); }
        }

        /// <summary>
        /// The reminder goes to family addresses only, whatever the shop setting.
        /// ManualChecks.ShouldEmail decides whether it is due.
        /// </summary>
        public static void SendManualReminder(AppConfig cfg)
        {
            try
            {
                if (!cfg.EnableGuardianAlerts || string.IsNullOrWhiteSpace(cfg.ReportUrl)) return;
                var all = AlertEmails.OnAddresses(cfg);
                if (all.Count == 0 || !ManualChecks.ShouldEmail()) return;
                Reporter.SendSilent(cfg, "Family alert", "Reminder: Time for your Manual checks", AlertBatch.ReminderBody(cfg),
                    all[0], all.Count > 1 ? string.Join(",", all.Skip(1)) : null, AlertEmails.ApplyResponse);
                Log.Info($"Manual checks reminder emailed to {all.Count} address(es).");
            }
            catch (Exception ex) { Log.Error("manual reminder email: " + ex.Message); }
        }

        public void Dispose()
        {
            // RiskSignals.Raised is static and would keep this instance alive and receiving
            // signals until it is unsubscribed.
            RiskSignals.Raised -= OnSignal;
            try { _flush?.Dispose(); } catch { }
        }
    }
}
