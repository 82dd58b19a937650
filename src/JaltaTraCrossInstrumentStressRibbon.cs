/*
 * Plots, in its own panel, a rolling z-score of the ratio between the chart's close and the close
 * of a second data series. In Configure the second series is added with the chart's bar period,
 * either for the entered FullName or, when that is blank, for a full-size NQ name built from the
 * primary contract's month and year. On each primary bar close BarUpdateCore divides the two
 * closes, stores the ratio in ratioSeries, and takes its mean and sample standard deviation over
 * up to ZScoreLookback stored ratios. The z value is plotted, colored and marked against AlertZ,
 * and summarized in a fixed text panel; until a second series and two ratios exist the plot stays
 * at 0 and the panel shows a waiting message. firstRatioBar and lastZForAlert are reset on
 * DataLoaded and carry the window start and the previous z between bars.
 */
namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Text.RegularExpressions;
    using System.Windows.Media;
    using NinjaTrader.Core;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.NinjaScript.DrawingTools;

    public class JaltaTraCrossInstrumentStressRibbon : Indicator
    {
        /// <summary>
        /// One ratio per primary bar; the infinite lookback keeps every stored bar readable, and
        /// the z window starts no earlier than firstRatioBar, so bars without a ratio are never
        /// read.
        /// </summary>
        private Series<double> ratioSeries;
        /// <summary>
        /// Backing field for SecondaryInstrument; blank means the auto NQ name is used.
        /// </summary>
        private string secondaryInstrument = string.Empty;
        /// <summary>
        /// z from the last completed calculation, NaN until the first one, so the realtime alert
        /// needs a prior value to compare against; early-return bars leave it unchanged.
        /// </summary>
        private double lastZForAlert = double.NaN;
        /// <summary>First primary bar with a ratio stored; -1 until then.</summary>
        private int firstRatioBar = -1;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "JaltaTra - cross-instrument stress ribbon. Ratio = chart (primary) close divided by second-series close: how the two symbols trade relative to each other on that bar. Z = rolling z-score of Ratio over the Z-score lookback: how far today’s Ratio is from its recent average, in standard deviations (0 ≈ typical; higher |Z| = more unusual stretch). Default secondary is empty for auto full-size NQ from the chart contract. Optional realtime NinjaTrader alert when |Z| crosses the threshold. 7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).";
                Name = "JaltaTraCrossInstrumentStressRibbon";
                // Each calculation runs on closed bars only, so Close[0] and Closes[1][0] are
                // final values.
                Calculate = Calculate.OnBarClose;
                IsOverlay = false;
                // The Z marker is drawn at the Z value, so it belongs in this panel, not on price.
                DrawOnPricePanel = false;
                BarsRequiredToPlot = 5;
                secondaryInstrument = string.Empty;
                ZScoreLookback = 20;
                AlertZ = 2.0;
                HighlightExtremeZ = true;
                AlertOnExtremeZRealtime = false;
                FontSize = 10;
                HudPosition = 3;
                ShowHud = true;
                VisualProfile = JaltaTraVisualTheme.ProfileVivid;
                // The only plot; Values[0] and PlotBrushes[0] refer to it.
                AddPlot(Brushes.DeepSkyBlue, "RatioZ");
            }
            else if (State == State.Configure)
            {
                // The name is resolved here, before AddDataSeries, from the user entry or from
                // whichever primary-instrument source is already available.
                string full = ResolveSecondaryInstrumentFullNameForSeries();
                if (!string.IsNullOrWhiteSpace(full))
                {
                    try
                    {
                        // The second series takes the chart's period type and value, so both
                        // series have bars of the same size.
                        AddDataSeries(full, BarsPeriod.BarsPeriodType, BarsPeriod.Value);
                    }
                    catch (Exception)
                    {
                        /* Instrument not found: fix FullName (Data Series dialog) or leave empty for auto NQ. */
                    }
                }
            }
            else if (State == State.DataLoaded)
            {
                // Created once the bars are loaded so it is sized to the primary series.
                ratioSeries = new Series<double>(this, MaximumBarsLookBack.Infinite);
                lastZForAlert = double.NaN;
                // Cleared so a reload starts the z window and the alert comparison from scratch.
                firstRatioBar = -1;
                if (Plots != null && Plots.Length > 0)
                {
                    Plots[0].Width = 2f;
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank FullName, trimmed, found on Instrument, then the chart bars,
        /// then the primary bars; if none is found or any lookup throws, the result is null, which
        /// sends the NQ builder to its fallback.
        /// </summary>
        private string TryGetPrimaryInstrumentFullName()
        {
            try
            {
                if (Instrument != null && !string.IsNullOrWhiteSpace(Instrument.FullName))
                    return Instrument.FullName.Trim();
                if (ChartBars?.Bars != null && ChartBars.Bars.Instrument != null
                    && !string.IsNullOrWhiteSpace(ChartBars.Bars.Instrument.FullName))
                    return ChartBars.Bars.Instrument.FullName.Trim();
                if (BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null
                    && BarsArray[0].Instrument != null && !string.IsNullOrWhiteSpace(BarsArray[0].Instrument.FullName))
                    return BarsArray[0].Instrument.FullName.Trim();
            }
            catch { }
            return null;
        }

        /// <summary>Full-size NQ with same calendar month/year as the primary contract (e.g. MNQ JUN26 → NQ JUN26).</summary>
        private string BuildDefaultNqSecondaryInstrumentFullName()
        {
            return BuildDefaultNqSecondaryInstrumentFullNameFromFullName(TryGetPrimaryInstrumentFullName());
        }

        /// <summary>
        /// Tries the patterns in order and returns on the first match; the root symbol is discarded
        /// and only month and year carry over to the NQ name.
        /// </summary>
        private static string BuildDefaultNqSecondaryInstrumentFullNameFromFullName(string primaryFullName)
        {
            // The fallback uses JUN plus the current year's last two digits, e.g. a year ending in
            // 5 gives "05" through the "00" format.
            if (string.IsNullOrWhiteSpace(primaryFullName))
                return "NQ JUN" + (DateTime.Now.Year % 100).ToString("00");

            string full = primaryFullName.Trim();

            // Only the leading MNQ and its spaces are swapped for "NQ "; the rest of the name is
            // kept exactly as written.
            if (Regex.IsMatch(full, @"^MNQ\s+", RegexOptions.IgnoreCase))
                return Regex.Replace(full, @"^MNQ\s+", "NQ ", RegexOptions.IgnoreCase);

            // Any root, a three-letter month, and a two-digit year with an optional space between
            // them; the month is uppercased and the year digits are copied as they are.
            Match m3 = Regex.Match(full, @"^(?<sym>[A-Za-z0-9]+)\s+(?<mon>[A-Z]{3})\s*(?<yy>\d{2})\s*$", RegexOptions.IgnoreCase);
            if (m3.Success)
                return "NQ " + m3.Groups["mon"].Value.ToUpperInvariant() + m3.Groups["yy"].Value;

            Match m4 = Regex.Match(full, @"^(?<sym>[A-Za-z0-9]+)\s+(?<mon>[A-Z]{3})\s+(?<yy>\d{4})\s*$", RegexOptions.IgnoreCase);
            if (m4.Success)
            {
                string y = m4.Groups["yy"].Value;
                // A four-digit year is cut to its last two digits before joining.
                return "NQ " + m4.Groups["mon"].Value.ToUpperInvariant() + y.Substring(y.Length - 2);
            }

            // Numeric month-dash-year form: a month of 3 becomes MAR through
            // MonthNumberToFuturesAbbrev, and the two year digits carry over; a month outside 1–12
            // falls through to the fallback.
            Match mn = Regex.Match(full, @"^(?<sym>[A-Za-z0-9]+)\s+(?<mm>\d{1,2})-(?<yy>\d{2})\s*$", RegexOptions.IgnoreCase);
            if (mn.Success)
            {
                int mo;
                if (int.TryParse(mn.Groups["mm"].Value, out mo))
                {
                    string abbr = MonthNumberToFuturesAbbrev(mo);
                    if (abbr != null)
                        return "NQ " + abbr + mn.Groups["yy"].Value;
                }
            }

            return "NQ JUN" + (DateTime.Now.Year % 100).ToString("00");
        }

        /// <summary>
        /// Returns null for any value outside 1–12 so the caller can reject it.
        /// </summary>
        private static string MonthNumberToFuturesAbbrev(int month)
        {
            switch (month)
            {
                case 1: return "JAN";
                case 2: return "FEB";
                case 3: return "MAR";
                case 4: return "APR";
                case 5: return "MAY";
                case 6: return "JUN";
                case 7: return "JUL";
                case 8: return "AUG";
                case 9: return "SEP";
                case 10: return "OCT";
                case 11: return "NOV";
                case 12: return "DEC";
                default: return null;
            }
        }

        /// <summary>
        /// A non-blank entry wins after trimming; otherwise the auto NQ name is built, both here in
        /// Configure and for the panel's loading line.
        /// </summary>
        private string ResolveSecondaryInstrumentFullNameForSeries()
        {
            string s = (secondaryInstrument ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
            return BuildDefaultNqSecondaryInstrumentFullName();
        }

        /// <summary>
        /// Shows the loaded instrument when the second series exists, otherwise the requested name
        /// marked as loading; " [auto NQ]" is added whenever the user field is blank.
        /// </summary>
        private void AppendSecondarySeriesLine(System.Text.StringBuilder sb)
        {
            string mode = string.IsNullOrWhiteSpace(secondaryInstrument) ? " [auto NQ]" : "";
            if (BarsArray != null && BarsArray.Length >= 2)
            {
                if (BarsArray[1] != null && BarsArray[1].Instrument != null
                    && !string.IsNullOrWhiteSpace(BarsArray[1].Instrument.FullName))
                {
                    sb.AppendLine("2nd: " + BarsArray[1].Instrument.FullName.Trim() + mode + " (Data Series names)");
                    return;
                }
            }
            sb.AppendLine("2nd (loading): " + ResolveSecondaryInstrumentFullNameForSeries() + mode + " (Data Series names)");
        }

        /// <summary>
        /// With the HUD off, the object under this tag is removed rather than just left alone, so
        /// turning ShowHud off clears text drawn earlier; reusing one tag on every bar replaces the
        /// object instead of stacking copies.
        /// </summary>
        private void DrawPanelTextFixed(string tag, string text, Brush textBrush)
        {
            if (!ShowHud)
            {
                RemoveDrawObject(tag);
                return;
            }
            Draw.TextFixed(
                this,
                tag,
                text,
                JaltaTraTrial.MapHudCornerIndex(HudPosition),
                textBrush,
                new SimpleFont("Consolas", FontSize),
                JaltaTraVisualTheme.HudOutline(VisualProfile),
                JaltaTraVisualTheme.HudPanelFill(VisualProfile),
                45);
        }

        protected override void OnBarUpdate()
        {
            // Only primary bar closes compute; at that moment Closes[1][0] is the latest close of
            // the second series.
            if (BarsInProgress != 0)
                return;

            JaltaTraTrial.RunBarUpdateSafely(BarUpdateCore);
        }

        private void BarUpdateCore()
        {
            // Ends the bar as soon as the helper reports it has drawn its expiry notice under this
            // tag.
            if (JaltaTraTrial.DrawExpiredNoticeIfNeeded(this, "JaltaTra_TRIAL_CIS"))
                return;
            JaltaTraTrial.MaybePrintTrialDaysRemaining(this);

            // Also covers a failed AddDataSeries: the second series must exist and have at least
            // two bars, and until then the plot holds 0.
            if (BarsArray.Length < 2 || CurrentBars[1] < 1)
            {
                Values[0][0] = 0.0;
                System.Text.StringBuilder wait = new System.Text.StringBuilder();
                AppendSecondarySeriesLine(wait);
                wait.AppendLine("Waiting for 2nd series (same period as chart). Clear Secondary to auto NQ or set FullName.");
                DrawPanelTextFixed("JaltaTra_CIS_PANEL", wait.ToString(), JaltaTraVisualTheme.HudTextMuted(VisualProfile));
                return;
            }

            // A secondary close within 1e-12 of zero would make the ratio meaningless, so the bar
            // is skipped and plotted as 0.
            double den = Closes[1][0];
            if (Math.Abs(den) < 1e-12)
            {
                Values[0][0] = 0.0;
                System.Text.StringBuilder bz = new System.Text.StringBuilder();
                AppendSecondarySeriesLine(bz);
                bz.AppendLine("Cross stress Z");
                bz.AppendLine("Secondary close is zero — ratio unavailable.");
                DrawPanelTextFixed("JaltaTra_CIS_PANEL", bz.ToString(), JaltaTraVisualTheme.HudTextMuted(VisualProfile));
                return;
            }

            // For example, a primary close of 100 and a secondary close of 50 give a ratio of 2.0.
            double ratio = Close[0] / den;
            ratioSeries[0] = ratio;
            // Set only on the first bar that reaches this point, so it marks where the z window
            // may start.
            if (firstRatioBar < 0)
                firstRatioBar = CurrentBar;

            // The window shrinks near the first stored ratio, so bars that waited for the
            // secondary are not counted. For example, 3 bars after it with lookback 20, n is 4.
            int n = Math.Min(ZScoreLookback, CurrentBar - firstRatioBar + 1);
            // Only the first ratio bar gets here, when n is 1, so the message asks for 1 more bar.
            if (n < 2)
            {
                Values[0][0] = 0.0;
                System.Text.StringBuilder hist = new System.Text.StringBuilder();
                AppendSecondarySeriesLine(hist);
                hist.AppendLine("Cross stress Z");
                hist.AppendLine(Instrument.MasterInstrument.Name + " / " + BarsArray[1].Instrument.MasterInstrument.Name);
                hist.AppendLine("Building Z-score (need " + (2 - n).ToString() + " more bar(s))…");
                DrawPanelTextFixed("JaltaTra_CIS_PANEL", hist.ToString(), JaltaTraVisualTheme.HudTextPrimary(VisualProfile));
                return;
            }

            double sum = 0.0;
            // k = 0 is the current bar, and the loop walks back n-1 bars.
            for (int k = 0; k < n; k++)
                sum += ratioSeries[k];
            double mean = sum / n;

            double sumSq = 0.0;
            for (int k = 0; k < n; k++)
            {
                double d = ratioSeries[k] - mean;
                sumSq += d * d;
            }
            // Sample variance, dividing by n-1; for ratios 1.0 and 1.2 the mean is 1.1, sumSq is
            // 0.02, the variance is 0.02, std is about 0.1414, and z for 1.2 is about 0.71.
            double variance = sumSq / Math.Max(1, n - 1);
            double std = Math.Sqrt(variance);

            // A flat window with std near zero gives z = 0 instead of a division by zero.
            double z = std > 1e-12 ? (ratio - mean) / std : 0.0;
            Values[0][0] = z;

            // The color is set per bar; an AlertZ of 0 keeps every bar in the calm color even with
            // highlighting on.
            if (HighlightExtremeZ && AlertZ > 0)
                PlotBrushes[0][0] = Math.Abs(z) >= AlertZ ? JaltaTraVisualTheme.CisPlotHot(VisualProfile) : JaltaTraVisualTheme.CisPlotCalm(VisualProfile);
            else
                PlotBrushes[0][0] = JaltaTraVisualTheme.CisPlotCalm(VisualProfile);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            AppendSecondarySeriesLine(sb);
            sb.AppendLine("Cross stress Z");
            sb.AppendLine(Instrument.MasterInstrument.Name + " / " + BarsArray[1].Instrument.MasterInstrument.Name);
            sb.AppendLine("Z=" + z.ToString("F2") + "  Ratio=" + ratio.ToString("F4"));
            DrawPanelTextFixed("JaltaTra_CIS_PANEL", sb.ToString(), JaltaTraVisualTheme.HudTextPrimary(VisualProfile));

            // The fixed tag keeps a single dot, moved to the most recent bar whose |z| is at or
            // beyond the threshold.
            if (AlertZ > 0 && (z >= AlertZ || z <= -AlertZ))
                Draw.Dot(this, "JaltaTra_CIS_DOT_LAST", false, 0, z, JaltaTraVisualTheme.CisMarkerDot(VisualProfile));

            // Fires only in realtime when |z| goes from below the threshold to at or above it,
            // e.g. AlertZ 2, previous 1.8, now -2.3; a move from 2.5 to -2.5 or staying above it
            // does not fire again.
            if (State == State.Realtime && AlertOnExtremeZRealtime && AlertZ > 0
                && !double.IsNaN(lastZForAlert) && Math.Abs(lastZForAlert) < AlertZ
                && Math.Abs(z) >= AlertZ)
            {
                Alert(
                    "JaltaTra_CIS_ZExtreme",
                    Priority.Medium,
                    "JaltaTra cross stress: |Z| reached " + z.ToString("F2") + " (threshold " + AlertZ.ToString("F1") + ").",
                    Globals.InstallDir + @"\sounds\Alert1.wav",
                    10,
                    Brushes.DarkOrange,
                    Brushes.Black);
            }

            // Stored after the alert check so the next bar compares against this one.
            lastZForAlert = z;
        }

        [NinjaScriptProperty]
        [Range(0, 1)]
        [Display(Name = "Visual profile", Description = "0 = Standard (original colors). 1 = Vivid (higher-contrast HUD and plot styling).", Order = 0, GroupName = "Appearance")]
        public int VisualProfile { get; set; }

        [NinjaScriptProperty]
        [RefreshProperties(RefreshProperties.All)]
        [Display(
            Name = "Secondary instrument",
            Description = "Enter the instrument FullName — the same text as the chart Data Series dialog (Instrument). Typical futures: root symbol, space, 3-letter month, 2-digit year. Examples: NQ JUN26, ES MAR26, CL JUL26. If unsure, open Data Series on the chart and copy the instrument line exactly. Leave empty to auto full-size NQ with the same month/year as the chart (e.g. MNQ on chart → NQ JUN26). Secondary bar type must match the chart.",
            Order = 0,
            GroupName = "Series")]
        public string SecondaryInstrument
        {
            get { return secondaryInstrument; }
            // A null assignment is stored as empty, which keeps the auto NQ path active.
            set { secondaryInstrument = value ?? string.Empty; }
        }

        /// <summary>
        /// Upper bound only; near the first stored ratio the window is shorter.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 500)]
        [Display(Name = "Z-score lookback", Order = 1, GroupName = "Series")]
        public int ZScoreLookback { get; set; }

        /// <summary>
        /// Shared by the plot highlight, the dot marker and the realtime alert; 0 turns all three
        /// off.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 6)]
        [Display(Name = "|Z| threshold (0=off)", Description = "Highlight and marker threshold for extreme z-score magnitude.", Order = 2, GroupName = "Display")]
        public double AlertZ { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Highlight plot past |Z| threshold", Description = "When on, colors the RatioZ line coral when |Z| meets or exceeds the threshold (requires threshold > 0).", Order = 3, GroupName = "Display")]
        public bool HighlightExtremeZ { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "NinjaTrader alert when |Z| crosses threshold (realtime)", Description = "Fires once when |Z| rises from below to at or above the threshold while in realtime (off by default).", Order = 4, GroupName = "Display")]
        public bool AlertOnExtremeZRealtime { get; set; }

        /// <summary>
        /// Passed through JaltaTraTrial.MapHudCornerIndex to pick the panel's position.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "HUD position", Description = "Corner index: 0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight, 4 Center.", Order = 5, GroupName = "Display")]
        public int HudPosition { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show HUD", Order = 6, GroupName = "Display")]
        public bool ShowHud { get; set; }

        [NinjaScriptProperty]
        [Range(8, 18)]
        [Display(Name = "HUD font size", Order = 7, GroupName = "Display")]
        public int FontSize { get; set; }
    }
}
