/*
 * Builds a per-session volume profile in a sub-panel. Each closed bar's volume is appended to the
 * running current-session list, and on the first bar of a new session a copy of that list is
 * pushed into a rolling window of completed sessions capped at LookbackSessions. Plot 0 is the
 * mean volume at the same bar-of-session index across that window, and plot 1 is optionally the
 * current bar's volume. Each update also builds HUD text with the volume and percent difference,
 * drives a latched percent alert, and stores legend text that OnRender draws directly inside the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
    /// <summary>
    /// Sub-panel volume fingerprint: prior-session average volume vs optional current-session volume at the same bar-of-session index.
    /// 7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).
    /// </summary>
    public class JaltaTraVolumeTimeFingerprint : Indicator
    {
        /// <summary>
        /// HudKey is handed to the trial helper in BarUpdateCore; the two tags name draw objects so
        /// they can be replaced in place or removed.
        /// </summary>
        private const string HudKey = "JaltaTra_TRIAL_VTF";
        private const string HudTag = "JaltaTra_VTF_HUD";
        private const string LegendTag = "JaltaTra_VTF_LEGEND";

        /// <summary>
        /// Rolling window, oldest session first; each inner list holds that session's bar volumes
        /// indexed by slot. Sessions can differ in length, so a given slot may be absent from some
        /// of them.
        /// </summary>
        private readonly List<List<double>> completedSessions = new List<List<double>>();
        /// <summary>
        /// Null until the first update; holds the in-progress session's volumes, with slot i at
        /// index i.
        /// </summary>
        private List<double> currentSession;
        /// <summary>
        /// Written in BarUpdateCore and read in OnRender; an empty string suppresses the in-panel
        /// legend.
        /// </summary>
        private string legendRenderText = string.Empty;
        /// <summary>
        /// True while the last evaluated bar was at or over the alert threshold, so an alert fires
        /// only on a transition into that state.
        /// </summary>
        private bool volumePctAlertLatch;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description =
                    "JaltaTra - volume time fingerprint (sub-panel). " +
                    "Plots prior-session average volume by session bar index (blue) vs optional current-session volume at the same index (orange). " +
                    "Slot = which bar you are within the session (0 = first bar). Prior avg = mean volume at that slot over the last N completed sessions (today excluded). " +
                    "Diff vs prior avg = how much today’s bar volume differs from that baseline. " +
                    "7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).";
                Name = "JaltaTraVolumeTimeFingerprint";
                // One append per closed bar keeps the slot equal to the bar's position in the
                // session; a per-tick setting would append every tick and inflate the slot count.
                Calculate = Calculate.OnBarClose;
                IsOverlay = false;
                BarsRequiredToPlot = 5;

                LookbackSessions = 20;
                FontSize = 10;
                HudPosition = 0;
                ShowHud = true;
                PlotTodayBarVolume = true;
                ShowPlotLegend = true;
                VisualProfile = JaltaTraVisualTheme.ProfileVivid;
                VolumePctVsPriorAlertThreshold = 0;

                // Plot order matters: Values[0] is the prior average, Values[1] is today, and
                // ApplyVolumePlotBrushesFromProfile assigns brushes by the same indices.
                AddPlot(Brushes.CornflowerBlue, "Avg vol (past sessions)");
                AddPlot(Brushes.DarkOrange, "Current session vol");
            }
            else if (State == State.DataLoaded)
            {
                ApplyVolumePlotBrushesFromProfile();
                if (Plots != null && Plots.Length > 0)
                    Plots[0].Width = 2;
                if (Plots != null && Plots.Length > 1)
                    Plots[1].Width = 2;
            }
            else if (State == State.Terminated)
            {
                volumePctAlertLatch = false;
            }
        }

        protected override void OnBarUpdate()
        {
            JaltaTraTrial.RunBarUpdateSafely(BarUpdateCore);
        }

        private void BarUpdateCore()
        {
            // When the helper returns true, the legend text is emptied so OnRender stops drawing
            // it, and the bar is not recorded, so the session lists stop growing.
            if (JaltaTraTrial.DrawExpiredNoticeIfNeeded(this, HudKey))
            {
                legendRenderText = string.Empty;
                return;
            }

            JaltaTraTrial.MaybePrintTrialDaysRemaining(this);

            // On rollover, empty sessions are skipped. The while loop drops the oldest entries,
            // e.g. with LookbackSessions 20, the 21st push removes index 0.
            if (Bars.IsFirstBarOfSession)
            {
                if (currentSession != null && currentSession.Count > 0)
                {
                    completedSessions.Add(new List<double>(currentSession));
                    while (completedSessions.Count > LookbackSessions)
                        completedSessions.RemoveAt(0);
                }
                currentSession = new List<double>();
            }

            // Covers a first processed bar that is not a session start: that partial session is
            // numbered from slot 0 and later enters the window with its slots shifted.
            if (currentSession == null)
                currentSession = new List<double>();

            currentSession.Add(Volume[0]);

            // The slot is the index of the volume just added, e.g. the third bar of a session
            // gives Count 3 and slot 2.
            int slot = currentSession.Count - 1;
            // The current session is not yet in completedSessions, so today's volumes never feed
            // their own baseline.
            double avg = AverageVolumeAtSlot(slot);
            double todayVol = Volume[0];

            Values[0][0] = avg;
            Values[1][0] = PlotTodayBarVolume ? todayVol : double.NaN;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Vol fingerprint");
            if (JaltaTraVisualTheme.IsVivid(VisualProfile))
            {
                sb.AppendLine("Slot = bar-of-session index (0=first). Cyan plot = prior avg at this slot; bright orange = today.");
            }
            else
            {
                sb.AppendLine("Slot = bar-of-session index (0=first). Blue plot = prior avg at this slot; orange = today.");
            }
            sb.AppendLine("Slot " + slot + "  Today " + todayVol.ToString("F0") + "  Prior avg " + avg.ToString("F0"));
            // AverageVolumeAtSlot returns 0 when no session reaches this slot, so the near-zero
            // test also prevents division by zero. Clearing the latch means the next valid
            // over-threshold bar can alert.
            if (completedSessions.Count == 0 || avg < 1e-6)
            {
                sb.AppendLine("Diff vs avg: n/a (need prior sessions)");
                volumePctAlertLatch = false;
            }
            else
            {
                double diffVol = todayVol - avg;
                // Example: today 1500 and average 1000 give +500 and +50.0%; today 800 gives -200
                // and -20.0%, where the minus comes from ToString, so the sign string stays empty.
                double diffPct = 100.0 * (diffVol / avg);
                string sign = diffVol >= 0 ? "+" : "";
                sb.AppendLine("Diff vs prior avg: " + sign + diffVol.ToString("F0") +
                              "  (" + sign + diffPct.ToString("F1") + "%)");
                TryVolumePctVsPriorAlert(slot, todayVol, avg, diffPct);
            }
            sb.AppendLine("Sessions in avg: " + completedSessions.Count);

            ApplyVolumePlotBrushesFromProfile();

            if (ShowHud)
            {
                // Reusing HudTag makes each bar replace the single HUD text object rather than add
                // another; HudPosition is mapped to a chart corner by the trial helper.
                Draw.TextFixed(this, HudTag, sb.ToString(),
                    JaltaTraTrial.MapHudCornerIndex(HudPosition),
                    JaltaTraVisualTheme.HudTextPrimary(VisualProfile),
                    new SimpleFont("Consolas", FontSize),
                    JaltaTraVisualTheme.HudOutline(VisualProfile),
                    JaltaTraVisualTheme.HudPanelFill(VisualProfile),
                    42);
            }
            else
            {
                // Removing the HUD when it is hidden clears any text left from bars drawn while it
                // was shown.
                RemoveDrawObject(HudTag);
            }

            if (ShowPlotLegend)
            {
                // The legend is only stored as text here; OnRender draws it on each render pass.
                var leg = new System.Text.StringBuilder();
                leg.AppendLine("Plot legend");
                leg.AppendLine(JaltaTraVisualTheme.IsVivid(VisualProfile)
                    ? "Cyan = avg volume at this bar-of-session"
                    : "Blue = avg volume at this bar-of-session");
                leg.Append("  (last ");
                leg.Append(LookbackSessions);
                leg.AppendLine(" completed sessions)");
                if (PlotTodayBarVolume)
                {
                    leg.AppendLine(JaltaTraVisualTheme.IsVivid(VisualProfile)
                        ? "Bright orange = this candle (current session)"
                        : "Orange = this candle (current session)");
                }
                else
                {
                    leg.AppendLine(JaltaTraVisualTheme.IsVivid(VisualProfile)
                        ? "Today line off"
                        : "Orange line off");
                }
                legendRenderText = leg.ToString();
            }
            else
            {
                legendRenderText = string.Empty;
                // The OnRender early return handles the in-panel legend once ShowPlotLegend is
                // false; this call clears any draw object under LegendTag.
                RemoveDrawObject(LegendTag);
            }
        }

        /// <summary>
        /// In-panel legend (chart's chart panel only) — never draw this on the main price chart.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            if (!ShowPlotLegend || string.IsNullOrEmpty(legendRenderText) || ChartPanel == null ||
                RenderTarget == null || chartControl == null)
                return;
            // Nothing is drawn during hit-test passes.
            if (IsInHitTest)
                return;
            try
            {
                float pad = 6f;
                // Text wraps at the panel width minus padding, but never below 100 px, and layout
                // height is limited to 400 px.
                float wrapW = Math.Max(100f, ChartPanel.W - (2f * pad));
                using (TextFormat tf = chartControl.Properties.LabelFont.ToDirectWriteTextFormat())
                using (TextLayout layout = new TextLayout(Core.Globals.DirectWriteFactory, legendRenderText, tf,
                                                        wrapW, 400f))
                {
                    TextMetrics tm = layout.Metrics;
                    // If the layout reports zero width, 60% of the wrap width is used instead.
                    float textW = tm.Width > 0 ? tm.Width : wrapW * 0.6f;
                    float maxPanelW = Math.Max(40f, ChartPanel.W - (2f * pad));
                    // Background is text width plus 14 px, capped by wrap and panel width.
                    // Example: panel W 300 gives wrapW 288, so 120 px of text gives 134; panel W
                    // 80 gives maxPanelW 68, capping the box at 68.
                    float bgW = Math.Min(Math.Min(wrapW, textW + 14f), maxPanelW);
                    // The 12 px extra height matches the 6 px top inset used when the text is
                    // drawn plus 6 px below it.
                    float bgH = tm.Height + 12f;
                    float x0 = ChartPanel.X + pad;
                    float y0 = ChartPanel.Y + pad;
                    using (SharpDX.Direct2D1.SolidColorBrush bg = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                               JaltaTraVisualTheme.VolumeLegendPanelColor(VisualProfile)))
                        RenderTarget.FillRectangle(new SharpDX.RectangleF(x0, y0, bgW, bgH), bg);
                    if (JaltaTraVisualTheme.IsVivid(VisualProfile))
                    {
                        // Offsetting by half a pixel and shrinking by 1 keeps the 1.25 px stroke
                        // over the filled rectangle.
                        using (SharpDX.Direct2D1.SolidColorBrush edge = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                                   new SharpDX.Color4(1f, 0.82f, 0.2f, 0.85f)))
                            RenderTarget.DrawRectangle(new SharpDX.RectangleF(x0 + 0.5f, y0 + 0.5f, bgW - 1f, bgH - 1f),
                                edge, 1.25f);
                    }
                    // Every brush is created and disposed within this render call, so no Direct2D
                    // resources outlive it.
                    using (SharpDX.Direct2D1.SolidColorBrush fg = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                               JaltaTraVisualTheme.VolumeLegendTextColor(VisualProfile)))
                        RenderTarget.DrawTextLayout(new SharpDX.Vector2(x0 + 6f, y0 + 6f), layout, fg);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called at DataLoaded and again on every bar; length checks let it run safely with fewer
        /// than two plots.
        /// </summary>
        private void ApplyVolumePlotBrushesFromProfile()
        {
            if (Plots == null)
                return;
            if (Plots.Length > 0)
                Plots[0].Brush = JaltaTraVisualTheme.VolumeAvgPlot(VisualProfile);
            if (Plots.Length > 1)
                Plots[1].Brush = JaltaTraVisualTheme.VolumeTodayPlot(VisualProfile);
        }

        /// <summary>
        /// Averages only over sessions long enough to contain the slot. Example: sessions of 390,
        /// 390 and 200 bars at slot 250 average just the first two. Returns 0 with no sessions or
        /// when none reaches the slot, which the caller shows as n/a.
        /// </summary>
        private double AverageVolumeAtSlot(int slotIndex)
        {
            if (slotIndex < 0 || completedSessions.Count == 0)
                return 0;
            double sum = 0;
            int n = 0;
            for (int s = 0; s < completedSessions.Count; s++)
            {
                List<double> sess = completedSessions[s];
                if (slotIndex < sess.Count)
                {
                    sum += sess[slotIndex];
                    n++;
                }
            }
            if (n <= 0)
                return 0;
            return sum / n;
        }

        /// <summary>
        /// Alert when |percent diff| of today’s volume vs same-slot prior-session average is at or above the threshold.
        /// Fires on bar-close update in Realtime; latches until it drops below threshold again (re-arms).
        /// </summary>
        private void TryVolumePctVsPriorAlert(int slot, double todayVol, double avg, double pct)
        {
            // A threshold of 0 disables alerts and clears the latch.
            if (VolumePctVsPriorAlertThreshold <= 0)
            {
                volumePctAlertLatch = false;
                return;
            }

            bool overThreshold = Math.Abs(pct) >= VolumePctVsPriorAlertThreshold;
            // Historical bars never alert but still set the latch, so if the last historical bar
            // was over threshold, the first realtime over-threshold bar stays silent. Example at
            // 50: 60% fires, 70% does not, 30% re-arms, and then 55% fires.
            if (State == State.Realtime && overThreshold && !volumePctAlertLatch)
            {
                string sign = pct >= 0 ? "+" : string.Empty;
                Alert(
                    "JaltaTra_VTF_VolPctVsPrior",
                    Priority.Medium,
                    "JaltaTra Vol fingerprint: slot " + slot + " volume vs prior avg " +
                    sign + pct.ToString("F1") + "% (today " +
                    todayVol.ToString("F0") + ", avg " + avg.ToString("F0") + ") on " + Instrument.MasterInstrument.Name + ".",
                    Core.Globals.InstallDir + @"\sounds\Alert1.wav",
                    10,
                    Brushes.DarkOrange,
                    Brushes.Black);
            }

            volumePctAlertLatch = overThreshold;
        }

        #region Properties

        /// <summary>
        /// Passed to the theme helper for every brush and color; the HUD and legend wording also
        /// switch on it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1)]
        [Display(Name = "Visual profile", Description = "0 = Standard. 1 = Vivid (brighter volume lines, HUD, and in-panel legend).", Order = 0, GroupName = "Appearance")]
        public int VisualProfile
        { get; set; }

        /// <summary>
        /// The cap is applied only when a session is pushed, so the window grows to this size and
        /// then slides.
        /// </summary>
        [NinjaScriptProperty]
        [Range(3, 200)]
        [Display(Name = "Lookback sessions", Description = "Number of completed sessions used to compute the average volume at each bar-of-session slot (blue plot).", Order = 0, GroupName = "Volume")]
        public int LookbackSessions
        { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Plot today bar volume", Description = "Second line (orange): this session's volume at each bar index. Compare directly to blue prior average. Turn off for a single line.", Order = 1, GroupName = "Display")]
        public bool PlotTodayBarVolume
        { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show plot legend", Description = "Upper-left inside this indicator's panel: blue vs orange meaning (uses Lookback sessions). Drawn in-panel, not on the main price chart.", Order = 2, GroupName = "Display")]
        public bool ShowPlotLegend
        { get; set; }

        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "HUD position", Description = "0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight, 4 Center.", Order = 3, GroupName = "Display")]
        public int HudPosition
        { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show HUD", Order = 4, GroupName = "Display")]
        public bool ShowHud
        { get; set; }

        [NinjaScriptProperty]
        [Range(8, 18)]
        [Display(Name = "HUD font size", Order = 5, GroupName = "Display")]
        public int FontSize
        { get; set; }

        /// <summary>
        /// Compared against the absolute percent, so with 50 both +60% and -60% qualify.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000)]
        [Display(Name = "Alert |vol vs prior avg| % >=", Order = 0, GroupName = "Alerts", Description = "0 = off. In realtime, on bar close: NinjaTrader alert when the absolute percent difference of this bar's volume from the prior-session average at the same slot is at or above this value. Re-alerts after the condition clears then occurs again.")]
        public double VolumePctVsPriorAlertThreshold
        { get; set; }

        #endregion
    }
}
