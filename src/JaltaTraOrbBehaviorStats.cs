/*
 * Tracks an opening range (OR) for each session and draws statistics about it on the price chart.
 * The range starts either on the chart session's first bar or on the first bar at or after a set
 * time of day, and it grows until it holds the set number of bars. When the next session or
 * calendar date begins, PushHistory stores the finished range's width, first-break direction and
 * largest breakout excursion. Each bar, the stored sessions give sample means and n−1 stdevs that
 * size the nested width rectangles, the extension lines beyond the OR edges and the HUD text.
 * PushHistory takes its stats before adding the session, so no band is measured against itself.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

#endregion

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
    /// <summary>
    /// Opening range behavior — sample mean and sample stdev (n−1) of OR width in
    /// points, then mean + k·σ for k=1..3. Cyan OR-width expectation bands span the
    /// N-bar OR window per column. Optional first-break excursion studies draw
    /// parametric expectation lines from the current OR edges.
    /// Trial: 7 days; unlock binds to machine id.
    /// </summary>
    public class JaltaTraOrbBehaviorStats : Indicator
    {
        /// <summary>
        /// Values of OrbAnchor: 0 anchors the OR at the chart session's first bar, and 1 anchors it
        /// at the first bar at or after OrAnchorTime.
        /// </summary>
        private const int OrbAnchorSessionFirstBar = 0;
        private const int OrbAnchorTimeOfDay = 1;

        #region State

        /// <summary>
        /// Holds one entry per completed OR and grows only through PushHistory. Every μ and σ comes
        /// from this list, so the session still forming never feeds its own statistics.
        /// </summary>
        private readonly List<SessionStat> history = new List<SessionStat>();

        /// <summary>OR boxes we paint for historical expectation overlays (stats still come from <see cref="history"/> priors only).</summary>
        private readonly List<OrBand> completedOrBands = new List<OrBand>();

        /// <summary>
        /// Running extremes of the active OR window. They stop changing once orFrozen is set, and
        /// after that they are the edges used for break detection and excursions.
        /// </summary>
        private double orHigh;
        private double orLow;
        /// <summary>
        /// Open of the first OR bar. The width rectangles and the width label are centred here, not
        /// on the OR midpoint.
        /// </summary>
        private double orPeriodOpen;
        /// <summary>
        /// Running maximum distance beyond the broken edge after the first break. It is reset when
        /// a new OR starts and after each push.
        /// </summary>
        private double breakoutExtPts;
        /// <summary>
        /// Bars counted into the OR window. In session-first-bar mode it keeps rising every bar. In
        /// time-of-day mode it stops at OpeningRangeBars.
        /// </summary>
        private int barsIntoSession;
        /// <summary>
        /// Set once OpeningRangeBars bars are collected. Break detection and excursion tracking
        /// wait for it.
        /// </summary>
        private bool orFrozen;
        /// <summary>
        /// +1 after the first close above orHigh, −1 after the first close below orLow, and 0
        /// before either. It is set at most once per OR.
        /// </summary>
        private int firstBreakDir;
        /// <summary>
        /// True while the active OR still has to be written to history. Both anchor methods check
        /// it, together with orFrozen, before pushing.
        /// </summary>
        private bool pendingPush;

        /// <summary>Bar index of the first bar in the active OR window (-1 = none; time-of-day mode).</summary>
        private int orWindowStartBarIndex = -1;

        /// <summary>Calendar date of the active OR segment (time-of-day mode).</summary>
        private DateTime activeOrCalendarDate = DateTime.MinValue;

        /// <summary>Trade date of the active OR segment, for <see cref="OrMaxExcursionEndTime"/> cap.</summary>
        private DateTime orSegmentCalendarDate = DateTime.MinValue;

        #endregion

        protected override void OnStateChange()
        {
            // SetDefaults runs before data exists, so only property defaults are assigned here.
            if (State == State.SetDefaults)
            {
                Description = @"JaltaTra - opening range behavior (overlay). Draws the OR box (first N bars from session start or a time anchor), optional cyan width-expectation zones (prior mean ± k·σ of OR width), and optional gold/pink extension guides from prior breakout excursions. HUD: W = today’s OR width (points); μ, σ = prior OR-width mean and stdev; z = standard deviations of today’s width from μ; Brk = first-break counts; Ext = excursion sample counts when expectation bands are on. 7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).";
                Name = "JaltaTraOrbBehaviorStats";
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                BarsRequiredToPlot = 3;

                // By default the OR starts on the first bar at or after 09:30:00 of chart time and
                // spans 15 bars.
                OrbAnchor = OrbAnchorTimeOfDay;
                OrAnchorTime = 93000;
                OpeningRangeBars = 15;
                // In HHmmss form as returned by ToTime. Excursions stop growing from 17:00:00
                // chart time on the OR's date.
                OrMaxExcursionEndTime = 170000;
                DrawOrRectangle = true;
                ShowExpectationBands = true;
                ShowOrWidthExpectationFills = true;
                OrWidthExpectationCurrentSessionOnly = true;
                RectangleOpacity = 18;
                ExpectationOpacity = 0;
                WidthBandMaxOrMultiple = 22;
                FontSize = 10;
                HudPosition = 0;
                ShowHud = true;
                HudBackgroundOpacity = 44;
                ShowPlotLegendInHud = true;
                LabelExpectationsOnChart = true;
                AutoScaleToCurrentExpectations = true;
                VisualProfile = JaltaTraVisualTheme.ProfileVivid;
            }
            else if (State == State.DataLoaded)
            {
                // A data reload starts with no prior sessions and no stored bands. Clearing
                // orSegmentCalendarDate also keeps the excursion cap off until a new OR begins.
                history.Clear();
                completedOrBands.Clear();
                orSegmentCalendarDate = DateTime.MinValue;
            }
        }

        protected override void OnBarUpdate()
        {
            // All per-bar work is in BarUpdateCore, passed to the trial helper as a delegate.
            JaltaTraTrial.RunBarUpdateSafely(BarUpdateCore);
        }

        /// <summary>
        /// Runs every bar in this order: anchor update (which may push the previous OR),
        /// first-break detection, excursion tracking, drawing, then the HUD. Each step reads state
        /// written by the ones before it.
        /// </summary>
        private void BarUpdateCore()
        {
            // When the helper returns true, the bar gets no OR tracking, drawing or HUD update.
            if (JaltaTraTrial.DrawExpiredNoticeIfNeeded(this, "JaltaTra_TRIAL_ORB"))
                return;

            JaltaTraTrial.MaybePrintTrialDaysRemaining(this);

            // This must come first, because a new session pushes the finished OR and resets the
            // break and excursion state used just below.
            if (OrbAnchor == OrbAnchorSessionFirstBar)
                UpdateSessionFirstBarAnchor();
            else
                UpdateTimeOfDayAnchor();

            // The first break is judged on the close, not the high or low. With orHigh 100 and
            // orLow 95, a close of 100.25 sets +1. A close of exactly 100 sets nothing.
            if (orFrozen && firstBreakDir == 0)
            {
                if (Close[0] > orHigh)
                    firstBreakDir = 1;
                else if (Close[0] < orLow)
                    firstBreakDir = -1;
            }

            // The cap applies only in time-of-day mode, with a non-zero cap, on the same date the
            // OR began. With the cap at 170000, a bar stamped 17:05 that day stops the excursion
            // from growing further.
            bool orWindowClosedByCap = OrbAnchor == OrbAnchorTimeOfDay
                                       && OrMaxExcursionEndTime > 0
                                       && orSegmentCalendarDate != DateTime.MinValue
                                       && Time[0].Date == orSegmentCalendarDate
                                       && NinjaTrader.NinjaScript.NinjaScriptBase.ToTime(Time[0]) >= OrMaxExcursionEndTime;

            // Excursions use highs and lows, and they include the breaking bar itself because
            // firstBreakDir may have just been set above. With orHigh 100 and a later high of
            // 102.5, the excursion becomes 2.5 unless it is already larger.
            if (!orWindowClosedByCap && orFrozen && firstBreakDir == 1)
                breakoutExtPts = Math.Max(breakoutExtPts, High[0] - orHigh);
            else if (!orWindowClosedByCap && orFrozen && firstBreakDir == -1)
                breakoutExtPts = Math.Max(breakoutExtPts, orLow - Low[0]);

            // Drawing runs before the HUD text is built, and it reads the OR state updated above.
            if (DrawOrRectangle || ShowExpectationBands || ShowOrWidthExpectationFills)
                DrawOrAndExpectations();

            // Width is 0 until an OR window has its first bar, as on the bars before the anchor
            // time in time-of-day mode.
            double currentWidth = (orWindowStartBarIndex >= 0 && barsIntoSession >= 1) ? orHigh - orLow : 0;
            // Counts completed sessions only. The OR still forming is not in history yet.
            int n = history.Count;
            MeanStdev(history, h => h.OrWidthPoints, out double wMean, out double wSd);

            int nUp, nDn, nUnk;
            CountBreaks(out nUp, out nDn, out nUnk);

            string pf = PointsFormat();
            StringBuilder sb = new StringBuilder();
            // The first HUD line is a fixed key to the abbreviations below.
            sb.AppendLine("W=today OR width (pts); μ,σ=prior widths; z=σ from μ; Brk=first breaks; Ext=excursion n");
            string orModeLabel = OrbAnchor == OrbAnchorSessionFirstBar ? "sess" : FormatHhmmss(OrAnchorTime);
            sb.Append("OR ").Append(OpeningRangeBars).Append("b @ ").Append(orModeLabel);
            sb.Append("  n=").Append(n.ToString(CultureInfo.InvariantCulture)).AppendLine();
            sb.Append("W ").Append(currentWidth.ToString(pf))
              .Append("  μ").Append(wMean.ToString(pf))
              .Append(" σ").Append(wSd.ToString(pf));
            // z needs a frozen OR, at least two priors and a non-zero σ. With W 12, μ 10 and σ 4,
            // it prints z0.5.
            if (orFrozen && n >= 2 && wSd > 1e-12)
            {
                sb.Append("  z").Append(((currentWidth - wMean) / wSd).ToString("F1", CultureInfo.InvariantCulture));
            }
            sb.AppendLine();

            // The · count is sessions whose close never crossed either edge after the OR froze.
            sb.Append("Brk ↑").Append(nUp).Append(" ↓").Append(nDn).Append(" ·").Append(nUnk).AppendLine();

            // The HUD shows how many prior sessions broke each way, which are the samples behind
            // the extension lines. The cap time is appended in time-of-day mode.
            if (ShowExpectationBands)
            {
                double muUp, muDn, sUp, sDn;
                int ctUp, ctDn;
                MeanStdevBreakExt(history, 1, out muUp, out sUp, out ctUp);
                MeanStdevBreakExt(history, -1, out muDn, out sDn, out ctDn);
                sb.Append("Ext n ↑").Append(ctUp).Append(" ↓").Append(ctDn);
                if (OrbAnchor == OrbAnchorTimeOfDay && OrMaxExcursionEndTime > 0)
                    sb.Append("  cap≤").Append(FormatHhmmss(OrMaxExcursionEndTime));
                sb.AppendLine();
            }
            else if (OrbAnchor == OrbAnchorTimeOfDay && OrMaxExcursionEndTime > 0)
            {
                sb.Append("cap≤").Append(FormatHhmmss(OrMaxExcursionEndTime)).AppendLine();
            }

            AppendPlotLegend(sb);

            if (ShowHud)
            {
                // The opacity is clamped to 0..100 before it goes to TextFixed.
                int hudBgPct = HudBackgroundOpacity;
                if (hudBgPct < 0) hudBgPct = 0;
                if (hudBgPct > 100) hudBgPct = 100;
                // The fixed tag makes each bar's HUD replace the previous one instead of adding a
                // new object.
                Draw.TextFixed(this, "JaltaTra_ORB_HUD", sb.ToString(),
                    JaltaTraTrial.MapHudCornerIndex(HudPosition),
                    JaltaTraVisualTheme.HudTextPrimary(VisualProfile),
                    new SimpleFont("Consolas", FontSize),
                    JaltaTraVisualTheme.HudOutline(VisualProfile),
                    JaltaTraVisualTheme.HudPanelFill(VisualProfile),
                    hudBgPct);
            }
            else
                RemoveDrawObject("JaltaTra_ORB_HUD");
        }

        /// <summary>
        /// Adds one "Leg:" line naming the overlays that are switched on. The wording depends on
        /// whether the visual profile is vivid.
        /// </summary>
        private void AppendPlotLegend(StringBuilder sb)
        {
            if (!ShowPlotLegendInHud)
                return;
            if (!DrawOrRectangle && !ShowExpectationBands && !ShowOrWidthExpectationFills)
                return;

            sb.Append("Leg:");
            if (DrawOrRectangle)
                sb.Append(JaltaTraVisualTheme.IsVivid(VisualProfile)
                    ? " OR hist / active"
                    : " OR royal=hist steel=now");
            if (ShowOrWidthExpectationFills)
                sb.Append(" | width μ+1σ..3σ");
            if (ShowExpectationBands)
                sb.Append(JaltaTraVisualTheme.IsVivid(VisualProfile)
                    ? " | ext lines ↑/↓"
                    : " | gold↑/pink↓ ext");
            sb.AppendLine();
        }

        /// <summary>
        /// Labels the current band's width note and extension levels. It uses the same level
        /// formulas and the same sample-count rules as the lines in DrawExpectationForBand. It is
        /// called only for the current band.
        /// </summary>
        private void DrawChartLegendForCurrentExpectations(OrBand b, int orLeftAgo, int orRightAgo, int idTag)
        {
            if (!LabelExpectationsOnChart)
                return;

            // The larger bars-ago value is the older, left edge of the OR window, so labels anchor
            // there, right-aligned.
            int xAgo = Math.Max(0, Math.Max(orLeftAgo, orRightAgo));
            // Labels use a font two points smaller than the HUD font, never below 8.
            int labFont = Math.Max(8, FontSize - 2);
            SimpleFont font = new SimpleFont("Consolas", labFont);

            void Lab(string tag, double y, string t, System.Windows.Media.Brush brush)
            {
                // Each label sits 4 pixels off its price level with no outline, on a black area at
                // opacity 72.
                Draw.Text(this, tag, false, t, xAgo, y, -4, brush, font,
                    TextAlignment.Right, Brushes.Transparent, Brushes.Black, 72);
            }

            // The width note sits at the OR period open, the centre of the width rectangles.
            if (ShowOrWidthExpectationFills && b.WMeanPrior > 1e-12)
            {
                Lab("JaltaTra_ORB_TXT_WM_" + idTag, b.OrPeriodOpen,
                    "Prior width: 3 bands μ+1σ..+3σ",
                    JaltaTraVisualTheme.OrbLabelWidthNote(VisualProfile));
            }

            if (!ShowExpectationBands)
                return;

            // With at least two up samples and σ > 0, three levels are labelled. With orHigh 100,
            // μ 3 and σ 1, they sit at 104, 105 and 106. With one sample only the mean is
            // labelled. With two or more samples and σ ≈ 0, nothing is labelled.
            if (b.BrUpCountPrior > 0)
            {
                if (b.BrUpCountPrior >= 2 && b.BrUpStdevPrior > 1e-12)
                {
                    Lab("JaltaTra_ORB_TXT_U3_" + idTag, orHigh + b.BrUpMeanPrior + 3.0 * b.BrUpStdevPrior,
                        "Up μ+3σ", JaltaTraVisualTheme.OrbLabelUp3(VisualProfile));
                    Lab("JaltaTra_ORB_TXT_U2_" + idTag, orHigh + b.BrUpMeanPrior + 2.0 * b.BrUpStdevPrior,
                        "Up μ+2σ", JaltaTraVisualTheme.OrbLabelUp2(VisualProfile));
                    Lab("JaltaTra_ORB_TXT_U1_" + idTag, orHigh + b.BrUpMeanPrior + 1.0 * b.BrUpStdevPrior,
                        "Up μ+1σ", JaltaTraVisualTheme.OrbLabelUp1(VisualProfile));
                }
                else if (b.BrUpCountPrior == 1 && b.BrUpMeanPrior > 1e-12)
                {
                    Lab("JaltaTra_ORB_TXT_U1_" + idTag, orHigh + b.BrUpMeanPrior,
                        "Up μ (n=1)", JaltaTraVisualTheme.OrbLabelUpMean(VisualProfile));
                }
            }

            // Down excursions are distances, so levels are subtracted from orLow. With orLow 95, μ
            // 2 and σ 1, the labels sit at 92, 91 and 90.
            if (b.BrDnCountPrior > 0)
            {
                if (b.BrDnCountPrior >= 2 && b.BrDnStdevPrior > 1e-12)
                {
                    Lab("JaltaTra_ORB_TXT_D3_" + idTag, orLow - b.BrDnMeanPrior - 3.0 * b.BrDnStdevPrior,
                        "Dn μ+3σ", JaltaTraVisualTheme.OrbLabelDn3(VisualProfile));
                    Lab("JaltaTra_ORB_TXT_D2_" + idTag, orLow - b.BrDnMeanPrior - 2.0 * b.BrDnStdevPrior,
                        "Dn μ+2σ", JaltaTraVisualTheme.OrbLabelDn2(VisualProfile));
                    Lab("JaltaTra_ORB_TXT_D1_" + idTag, orLow - b.BrDnMeanPrior - 1.0 * b.BrDnStdevPrior,
                        "Dn μ+1σ", JaltaTraVisualTheme.OrbLabelDn1(VisualProfile));
                }
                else if (b.BrDnCountPrior == 1 && b.BrDnMeanPrior > 1e-12)
                {
                    Lab("JaltaTra_ORB_TXT_D1_" + idTag, orLow - b.BrDnMeanPrior,
                        "Dn μ (n=1)", JaltaTraVisualTheme.OrbLabelDnMean(VisualProfile));
                }
            }
        }

        /// <summary>
        /// Picks the display precision from the tick size. A tick of 0.25 or more gives F2, 0.01
        /// gives F4, and 0.0001 gives F6. A tick of zero or less counts as 0.000001, so it gives
        /// F6.
        /// </summary>
        private string PointsFormat()
        {
            double tick = TickSize > 0 ? TickSize : 0.000001;
            int decimals = 2;
            if (tick >= 1.0)
                decimals = 2;
            else if (tick >= 0.25)
                decimals = 2;
            else if (tick >= 0.01)
                decimals = 4;
            else
                decimals = 6;
            return "F" + decimals.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sample mean and n−1 stdev of the selected value. Both are 0 for an empty list, and the
        /// stdev stays 0 with one item. Widths 8, 10 and 12 give a mean of 10, a sum of squares of
        /// 8 and a stdev of √4 = 2.
        /// </summary>
        private static void MeanStdev(List<SessionStat> list, Func<SessionStat, double> sel, out double mean, out double stdev)
        {
            mean = stdev = 0;
            int n = list.Count;
            if (n == 0)
                return;
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += sel(list[i]);
            mean = sum / n;
            if (n < 2)
                return;
            double ss = 0;
            for (int i = 0; i < n; i++)
            {
                double d = sel(list[i]) - mean;
                ss += d * d;
            }
            stdev = Math.Sqrt(ss / (n - 1));
        }

        /// <summary>
        /// Like MeanStdev, but only for sessions whose FirstBreak equals the given sign. Sessions
        /// with no break never count. Up excursions of 2 and 4 give a count of 2, a mean of 3 and a
        /// stdev of √2 ≈ 1.41.
        /// </summary>
        private static void MeanStdevBreakExt(List<SessionStat> list, int firstBreakSign, out double mean, out double stdev, out int count)
        {
            mean = stdev = 0;
            count = 0;
            double sum = 0;
            for (int i = 0; i < list.Count; i++)
            {
                SessionStat h = list[i];
                if (h.FirstBreak != firstBreakSign)
                    continue;
                sum += h.BreakoutExtPoints;
                count++;
            }
            if (count == 0)
                return;
            mean = sum / count;
            if (count < 2)
                return;
            double ss = 0;
            for (int i = 0; i < list.Count; i++)
            {
                SessionStat h = list[i];
                if (h.FirstBreak != firstBreakSign)
                    continue;
                double d = h.BreakoutExtPoints - mean;
                ss += d * d;
            }
            stdev = Math.Sqrt(ss / (count - 1));
        }

        /// <summary>
        /// Redraws every stored band each bar, because bars-ago offsets shift as CurrentBar grows,
        /// and then draws the active OR. Tags are keyed by start bar, so each redraw replaces the
        /// earlier object.
        /// </summary>
        private void DrawOrAndExpectations()
        {
            for (int i = 0; i < completedOrBands.Count; i++)
            {
                OrBand b = completedOrBands[i];
                // Stored absolute indices become bars-ago values. With CurrentBar 500, StartBar
                // 400 and EndBar 414, left is 100 and right is 86. The swap keeps left as the
                // older edge.
                int left = Math.Max(0, CurrentBar - b.StartBar);
                int right = Math.Max(0, CurrentBar - b.EndBar);
                if (left < right)
                {
                    int tmp = left;
                    left = right;
                    right = tmp;
                }

                if (DrawOrRectangle)
                {
                    // Historical boxes pass false for auto-scale, so old price levels do not
                    // stretch the axis.
                    string tag = "JaltaTra_ORB_HIST_" + b.StartBar;
                    Draw.Rectangle(this, tag, false, left, b.OrHigh, right, b.OrLow,
                        JaltaTraVisualTheme.OrbHistOrEdge(VisualProfile),
                        JaltaTraVisualTheme.OrbHistOrFill(VisualProfile),
                        RectangleOpacity);
                }
                if (ShowExpectationBands || ShowOrWidthExpectationFills)
                    DrawExpectationForBand(b, left, right, b.StartBar, false);
            }

            // The active OR is drawn only once its window has started and holds at least one bar.
            if (orWindowStartBarIndex >= 0 && barsIntoSession >= 1)
            {
                // While the OR is forming, the box ends at its newest bar, so with start 300 and 4
                // bars in, it ends at index 303. Once frozen, it spans the full window, so with 15
                // bars it ends at 314.
                int curBarIdx = orWindowStartBarIndex + barsIntoSession - 1;
                int fullWindowEnd = orWindowStartBarIndex + OpeningRangeBars - 1;
                int orEndBarIdx = orFrozen ? fullWindowEnd : curBarIdx;
                int left = Math.Max(0, CurrentBar - orWindowStartBarIndex);
                int right = Math.Max(0, CurrentBar - orEndBarIdx);
                if (left < right)
                {
                    int tmp = left;
                    left = right;
                    right = tmp;
                }
                if (DrawOrRectangle)
                {
                    // The active box follows the auto-scale setting and is 10 opacity points
                    // stronger than historical boxes, capped at 100.
                    Draw.Rectangle(this, "JaltaTra_ORB_CUR", AutoScaleToCurrentExpectations, left, orHigh, right, orLow,
                        JaltaTraVisualTheme.OrbCurrentOrEdge(VisualProfile),
                        JaltaTraVisualTheme.OrbCurrentOrFill(VisualProfile),
                        Math.Min(100, RectangleOpacity + 10));
                }

                if (ShowExpectationBands || ShowOrWidthExpectationFills)
                {
                    // These priors are the whole history, because the active session is not pushed
                    // yet. SessionEndBar is left 0, which the drawing code does not read for the
                    // current band.
                    MeanStdev(history, h => h.OrWidthPoints, out double muW, out double sigW);
                    MeanStdevBreakExt(history, 1, out double muUp, out double sigUp, out int cUp);
                    MeanStdevBreakExt(history, -1, out double muDn, out double sigDn, out int cDn);
                    OrBand currentBand = new OrBand
                    {
                        StartBar = orWindowStartBarIndex,
                        EndBar = orEndBarIdx,
                        OrHigh = orHigh,
                        OrLow = orLow,
                        OrPeriodOpen = orPeriodOpen,
                        WMeanPrior = muW,
                        WStdevPrior = sigW,
                        BrUpMeanPrior = muUp,
                        BrUpStdevPrior = sigUp,
                        BrDnMeanPrior = muDn,
                        BrDnStdevPrior = sigDn,
                        BrUpCountPrior = cUp,
                        BrDnCountPrior = cDn
                    };
                    // The start bar serves as the tag id, matching the StartBar this band will
                    // have once pushed. The historical redraw then reuses and replaces the same
                    // tags.
                    DrawExpectationForBand(currentBand, left, right, orWindowStartBarIndex, true);
                }
            }
        }

        /// <summary>Caps width-band half-height by vertical span (2×half) / OrHeight ≤ multiple. 0 = uncapped.</summary>
        private double CapWidthBandHalf(double half, double orHigh, double orLow)
        {
            // A multiple of 0 or less leaves the half-height uncapped.
            if (WidthBandMaxOrMultiple <= 0)
                return half;
            double tick = TickSize > 0 ? TickSize : 0.000001;
            // The OR height has a floor of four ticks, so a zero-width OR still allows a band.
            // With a tick of 0.25 and a multiple of 22, the half-height is capped at 11.
            double orHeight = Math.Max(orHigh - orLow, tick * 4);
            // With orHigh 100, orLow 98 and a multiple of 22, maxHalf is 22, so a half of 30 is
            // drawn as 22.
            double maxHalf = 0.5 * WidthBandMaxOrMultiple * orHeight;
            return Math.Min(half, maxHalf);
        }

        /// <summary>
        /// Deletes the up and down extension lines at levels 1 to 3 for one band suffix.
        /// </summary>
        private void RemoveBreakoutExtensionDraws(string suffix)
        {
            for (int k = 1; k <= 3; k++)
            {
                RemoveDrawObject("JaltaTra_ORB_BRU_" + k.ToString(CultureInfo.InvariantCulture) + "_" + suffix);
                RemoveDrawObject("JaltaTra_ORB_BRD_" + k.ToString(CultureInfo.InvariantCulture) + "_" + suffix);
            }
        }

        /// <summary>
        /// Deletes the mean-only width rectangle (W0) and the three σ rectangles for one band
        /// suffix.
        /// </summary>
        private void RemoveWidthBandDraws(string suffix)
        {
            RemoveDrawObject("JaltaTra_ORB_W0_" + suffix);
            for (int k = 1; k <= 3; k++)
                RemoveDrawObject("JaltaTra_ORB_W" + k.ToString(CultureInfo.InvariantCulture) + "_" + suffix);
        }

        /// <summary>
        /// Draws the width rectangles for any band and the extension lines only for the current
        /// band. It removes whichever tag set no longer applies, so a changed toggle or a change in
        /// σ leaves no stale objects behind.
        /// </summary>
        private void DrawExpectationForBand(OrBand b, int left, int right, int idTag, bool isCurrent)
        {
            // The suffix keeps tags unique per band, keyed by start bar whether it is current or
            // historical. Redrawing under the same tag replaces the earlier object instead of
            // stacking a new one, and removal reaches what the band drew while it was current.
            string suffix = "OR_" + idTag;
            // Only the current band can pull the price axis, and only when auto-scale is on.
            bool drawCurrent = isCurrent && AutoScaleToCurrentExpectations;

            // The opacity is clamped to 0..100 before the per-band offsets below.
            int expectAlpha = ExpectationOpacity;
            if (expectAlpha < 0) expectAlpha = 0;
            else if (expectAlpha > 100) expectAlpha = 100;

            double mid = b.OrPeriodOpen;
            // Lines start at the OR window's end. Historical bands end at their session's last
            // bar, and the current band runs to the latest bar (0 bars ago).
            int toEndBar = Math.Max(0, CurrentBar - b.EndBar);
            int toSessionEndBar = isCurrent ? 0 : Math.Max(0, CurrentBar - b.SessionEndBar);

            // Width fills come off when switched off, or when they are limited to the current
            // session and this band is historical.
            if (!ShowOrWidthExpectationFills || (OrWidthExpectationCurrentSessionOnly && !isCurrent))
                RemoveWidthBandDraws(suffix);
            else if (b.WMeanPrior > 1e-12)
            {
                // With σ > 0, three nested rectangles are drawn from the widest (k=3) down, so the
                // narrower ones are painted last. With μ 10, σ 2 and mid 100, k=3 spans 92..108
                // and k=1 spans 94..106.
                if (b.WStdevPrior > 1e-12)
                {
                    RemoveDrawObject("JaltaTra_ORB_W0_" + suffix);
                    // Narrower bands are slightly more opaque. With opacity 20, k=3, 2 and 1 get
                    // 14, 16 and 18. The default of 0 gives all three 0.
                    int[] bandAlpha = { Math.Max(0, expectAlpha - 6), Math.Max(0, expectAlpha - 4), Math.Max(0, expectAlpha - 2) };
                    for (int k = 3; k >= 1; k--)
                    {
                        double halfMulti = CapWidthBandHalf(0.5 * (b.WMeanPrior + k * b.WStdevPrior), b.OrHigh, b.OrLow);
                        double hi = mid + halfMulti;
                        double lo = mid - halfMulti;
                        Draw.Rectangle(this, "JaltaTra_ORB_W" + k.ToString(CultureInfo.InvariantCulture) + "_" + suffix, drawCurrent, left, hi, right, lo,
                            JaltaTraVisualTheme.OrbWidthEdgeBand(VisualProfile, k),
                            JaltaTraVisualTheme.OrbWidthFillBand(VisualProfile, k),
                            bandAlpha[3 - k]);
                    }
                }
                else
                {
                    // With σ ≈ 0, as with a single prior session, only the mean-width rectangle is
                    // drawn, so the σ rectangles are removed.
                    RemoveDrawObject("JaltaTra_ORB_W1_" + suffix);
                    RemoveDrawObject("JaltaTra_ORB_W2_" + suffix);
                    RemoveDrawObject("JaltaTra_ORB_W3_" + suffix);
                    double halfMulti = CapWidthBandHalf(b.WMeanPrior * 0.5, b.OrHigh, b.OrLow);
                    double hi = mid + halfMulti;
                    double lo = mid - halfMulti;
                    Draw.Rectangle(this, "JaltaTra_ORB_W0_" + suffix, drawCurrent, left, hi, right, lo,
                        JaltaTraVisualTheme.OrbWidthMeanOnlyEdge(VisualProfile),
                        JaltaTraVisualTheme.OrbWidthMeanOnlyFill(VisualProfile),
                        expectAlpha);
                }
            }

            // Historical bands drop any extension lines they drew while they were current, because
            // the suffix is the same.
            if (!isCurrent || !ShowExpectationBands)
            {
                RemoveBreakoutExtensionDraws(suffix);
            }
            else
            {
                // Up levels sit at the orHigh field plus μ + kσ. k=3 is solid, and k=2 and k=1 are
                // dash-dot, with k=1 drawn thicker. A single sample draws only the mean under the
                // level-1 tag.
                if (b.BrUpCountPrior > 0)
                {
                    if (b.BrUpCountPrior >= 2 && b.BrUpStdevPrior > 1e-12)
                    {
                        double pu3 = orHigh + b.BrUpMeanPrior + 3.0 * b.BrUpStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRU_3_" + suffix, drawCurrent, toEndBar, pu3, toSessionEndBar, pu3,
                            JaltaTraVisualTheme.OrbBreakUpLine(VisualProfile, 3), DashStyleHelper.Solid, 1);
                        double pu2 = orHigh + b.BrUpMeanPrior + 2.0 * b.BrUpStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRU_2_" + suffix, drawCurrent, toEndBar, pu2, toSessionEndBar, pu2,
                            JaltaTraVisualTheme.OrbBreakUpLine(VisualProfile, 2), DashStyleHelper.DashDot, 1);
                        double pu1 = orHigh + b.BrUpMeanPrior + 1.0 * b.BrUpStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRU_1_" + suffix, drawCurrent, toEndBar, pu1, toSessionEndBar, pu1,
                            JaltaTraVisualTheme.OrbBreakUpLine(VisualProfile, 1), DashStyleHelper.DashDot, 2);
                    }
                    else if (b.BrUpCountPrior == 1 && b.BrUpMeanPrior > 1e-12)
                    {
                        double pu = orHigh + b.BrUpMeanPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRU_1_" + suffix, drawCurrent, toEndBar, pu, toSessionEndBar, pu,
                            JaltaTraVisualTheme.OrbBreakUpLine(VisualProfile, 0), DashStyleHelper.DashDot, 2);
                    }
                }

                // Down lines mirror the up lines below the orLow field, with the same sample-count
                // rules.
                if (b.BrDnCountPrior > 0)
                {
                    if (b.BrDnCountPrior >= 2 && b.BrDnStdevPrior > 1e-12)
                    {
                        double pd3 = orLow - b.BrDnMeanPrior - 3.0 * b.BrDnStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRD_3_" + suffix, drawCurrent, toEndBar, pd3, toSessionEndBar, pd3,
                            JaltaTraVisualTheme.OrbBreakDnLine(VisualProfile, 3), DashStyleHelper.Solid, 1);
                        double pd2 = orLow - b.BrDnMeanPrior - 2.0 * b.BrDnStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRD_2_" + suffix, drawCurrent, toEndBar, pd2, toSessionEndBar, pd2,
                            JaltaTraVisualTheme.OrbBreakDnLine(VisualProfile, 2), DashStyleHelper.DashDot, 1);
                        double pd1 = orLow - b.BrDnMeanPrior - 1.0 * b.BrDnStdevPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRD_1_" + suffix, drawCurrent, toEndBar, pd1, toSessionEndBar, pd1,
                            JaltaTraVisualTheme.OrbBreakDnLine(VisualProfile, 1), DashStyleHelper.DashDot, 2);
                    }
                    else if (b.BrDnCountPrior == 1 && b.BrDnMeanPrior > 1e-12)
                    {
                        double pd = orLow - b.BrDnMeanPrior;
                        Draw.Line(this, "JaltaTra_ORB_BRD_1_" + suffix, drawCurrent, toEndBar, pd, toSessionEndBar, pd,
                            JaltaTraVisualTheme.OrbBreakDnLine(VisualProfile, 0), DashStyleHelper.DashDot, 2);
                    }
                }
            }

            // Text labels go only on the current band.
            if (isCurrent)
                DrawChartLegendForCurrentExpectations(b, left, right, idTag);
        }

        /// <summary>
        /// On each session's first bar, it pushes the previous OR if that OR froze and is still
        /// pending. An OR that never reached its bar count is dropped. It then seeds a new OR from
        /// this bar. With OpeningRangeBars 3, the third bar of the session freezes the range.
        /// </summary>
        private void UpdateSessionFirstBarAnchor()
        {
            if (Bars.IsFirstBarOfSession)
            {
                if (pendingPush && orFrozen)
                    PushHistory();
                orHigh = High[0];
                orLow = Low[0];
                barsIntoSession = 1;
                // A one-bar OR is complete on its first bar.
                orFrozen = (OpeningRangeBars == 1);
                firstBreakDir = 0;
                breakoutExtPts = 0;
                pendingPush = true;
                orWindowStartBarIndex = CurrentBar;
                orPeriodOpen = Open[0];
                activeOrCalendarDate = Time[0].Date;
                // The segment date is also recorded here, though the cap check reads it only in
                // time-of-day mode.
                orSegmentCalendarDate = Time[0].Date;
            }
            else
                barsIntoSession++;

            // On the first bar this repeats the seed values, which changes nothing. The bar-count
            // bound keeps later bars from widening the range.
            if (!orFrozen && barsIntoSession <= OpeningRangeBars)
            {
                orHigh = Math.Max(orHigh, High[0]);
                orLow = Math.Min(orLow, Low[0]);
                if (barsIntoSession == OpeningRangeBars)
                    orFrozen = true;
            }
        }

        /// <summary>
        /// On each new calendar date, it pushes the previous day's OR if that OR froze and is
        /// pending, then resets all OR state. Bars before OrAnchorTime are ignored. The first bar
        /// at or after it seeds the OR, and the next N−1 bars widen it. With one-minute bars,
        /// anchor 93000 and N 15, bars stamped 9:30 to 9:44 form the range.
        /// </summary>
        private void UpdateTimeOfDayAnchor()
        {
            DateTime bd = Time[0].Date;
            int hhmmss = NinjaTrader.NinjaScript.NinjaScriptBase.ToTime(Time[0]);

            if (bd != activeOrCalendarDate)
            {
                // On the very first bar the active date is still MinValue, so there is nothing to
                // push.
                if (activeOrCalendarDate != DateTime.MinValue && pendingPush && orFrozen)
                    PushHistory();

                activeOrCalendarDate = bd;
                orWindowStartBarIndex = -1;
                orSegmentCalendarDate = DateTime.MinValue;
                orFrozen = false;
                firstBreakDir = 0;
                breakoutExtPts = 0;
                pendingPush = false;
                barsIntoSession = 0;
            }

            // No OR activity happens before the anchor time. Because orFrozen was reset, breaks
            // are not tracked then either.
            if (hhmmss < OrAnchorTime)
                return;

            // If no bar is stamped exactly at the anchor time, the first later bar of that date
            // starts the range.
            if (orWindowStartBarIndex < 0)
            {
                orHigh = High[0];
                orLow = Low[0];
                barsIntoSession = 1;
                orFrozen = (OpeningRangeBars == 1);
                firstBreakDir = 0;
                breakoutExtPts = 0;
                pendingPush = true;
                orWindowStartBarIndex = CurrentBar;
                orPeriodOpen = Open[0];
                orSegmentCalendarDate = bd;
                return;
            }

            // The bar count stops at OpeningRangeBars, so bars after the freeze leave the range
            // and the count unchanged.
            if (!orFrozen && barsIntoSession > 0 && barsIntoSession < OpeningRangeBars)
            {
                barsIntoSession++;
                orHigh = Math.Max(orHigh, High[0]);
                orLow = Math.Min(orLow, Low[0]);
                if (barsIntoSession == OpeningRangeBars)
                    orFrozen = true;
            }
        }

        /// <summary>HHmmss (Int, ToTime encoding).</summary>
        private static string FormatHhmmss(int hhmmss)
        {
            // A negative value is shown as 0:00:00. Examples: 93000 gives "9:30:00" and 170000
            // gives "17:00:00".
            if (hhmmss < 0)
                hhmmss = 0;
            int h = hhmmss / 10000;
            int m = (hhmmss / 100) % 100;
            int s = hhmmss % 100;
            return h.ToString(CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Called from the anchor methods on the first bar of a new session or date. CurrentBar − 1
        /// is therefore the last bar of the finished session.
        /// </summary>
        private void PushHistory()
        {
            // If no OR window ever started, only the pending flag is cleared and nothing is
            // stored.
            if (orWindowStartBarIndex < 0)
            {
                pendingPush = false;
                return;
            }

            // The end is clamped to the finished session's last bar. With start 200, N 15 and
            // CurrentBar 260, it stays at 214.
            int endBarIndex = orWindowStartBarIndex + OpeningRangeBars - 1;
            if (endBarIndex > CurrentBar - 1)
                endBarIndex = Math.Max(orWindowStartBarIndex, CurrentBar - 1);

            // The priors are taken before this session is added, so the stored band's expectations
            // exclude the session itself.
            MeanStdev(history, h => h.OrWidthPoints, out double wMu, out double wSd);
            MeanStdevBreakExt(history, 1, out double uMu, out double uSd, out int uCt);
            MeanStdevBreakExt(history, -1, out double dMu, out double dSd, out int dCt);
            // A drawable band is kept only when some overlay is on. History is appended
            // regardless.
            if (DrawOrRectangle || ShowExpectationBands || ShowOrWidthExpectationFills)
            {
                completedOrBands.Add(new OrBand
                {
                    StartBar = orWindowStartBarIndex,
                    EndBar = endBarIndex,
                    SessionEndBar = Math.Max(0, CurrentBar - 1),
                    OrHigh = orHigh,
                    OrLow = orLow,
                    OrPeriodOpen = orPeriodOpen,
                    WMeanPrior = wMu,
                    WStdevPrior = wSd,
                    BrUpMeanPrior = uMu,
                    BrUpStdevPrior = uSd,
                    BrDnMeanPrior = dMu,
                    BrDnStdevPrior = dSd,
                    BrUpCountPrior = uCt,
                    BrDnCountPrior = dCt
                });
            }

            history.Add(new SessionStat
            {
                OrWidthPoints = orHigh - orLow,
                OrHigh = orHigh,
                OrLow = orLow,
                OrPeriodOpen = orPeriodOpen,
                BreakoutExtPoints = breakoutExtPts,
                FirstBreak = firstBreakDir
            });

            // Only the excursion and the pending flag are reset here. The anchor methods reseed
            // the rest.
            breakoutExtPts = 0;
            pendingPush = false;
        }

        /// <summary>
        /// Tallies the sign of FirstBreak across all of history. Sessions with 0 count as unknown.
        /// </summary>
        private void CountBreaks(out int up, out int down, out int unk)
        {
            up = down = unk = 0;
            for (int i = 0; i < history.Count; i++)
            {
                int b = history[i].FirstBreak;
                if (b > 0)
                    up++;
                else if (b < 0)
                    down++;
                else
                    unk++;
            }
        }

        #region Properties

        /// <summary>
        /// Compared against the OrbAnchorSessionFirstBar and OrbAnchorTimeOfDay constants in
        /// BarUpdateCore.
        /// </summary>
        [NinjaScriptProperty, Range(0, 1)]
        [Display(Name = "OR anchor mode", Order = 0, GroupName = "OR", Description = "0 = first bar of chart session (template). 1 = first bar at or after OR anchor time (chart bar time, e.g. cash open).")]
        public int OrbAnchor { get; set; }

        /// <summary>
        /// Compared with ToTime of each bar's timestamp, so it is read in the chart's time zone.
        /// </summary>
        [NinjaScriptProperty, Range(0, 235959)]
        [Display(Name = "OR anchor time (HHmmss)", Order = 1, GroupName = "OR", Description = "Chart bar time; first bar at or after this time starts the OR. Example: 93000 = 09:30:00. Used when OR anchor mode is 1.")]
        public int OrAnchorTime { get; set; }

        /// <summary>
        /// Number of bars that make up the range. A value of 1 freezes the range on its first bar.
        /// </summary>
        [NinjaScriptProperty, Range(1, 120)]
        [Display(Name = "Opening range (bars)", Order = 2, GroupName = "OR")]
        public int OpeningRangeBars { get; set; }

        /// <summary>
        /// Read only by the cap check in BarUpdateCore. A value of 0 disables that check.
        /// </summary>
        [NinjaScriptProperty, Range(0, 235959)]
        [Display(Name = "Max excursion end (HHmmss)", Order = 3, GroupName = "OR", Description = "Time-of-day mode only. Chart bar time (ToTime); 0 = no cap. Default 170000 = 17:00:00 intended as 5:00 PM Eastern when your chart bars use Eastern time — many instruments do not; CME futures often use US Central (5 PM ET ≈ 160000). Set to match your series/session end. Ignored when OR anchor mode is session template.")]
        public int OrMaxExcursionEndTime { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Draw OR rectangles", Order = 3, GroupName = "Display", Description = "Current session: box appears after the first OR bar closes, then widens bar-by-bar until the N-bar range is complete. Historical boxes span the full N bars.")]
        public bool DrawOrRectangle { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show expectation bands", Order = 4, GroupName = "Display", Description = "Gold/pink extension lines (μ+kσ from prior max excursions, current OR only). Optional cyan width fills are separate toggles below.")]
        public bool ShowExpectationBands { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show OR width expectation fills", Order = 5, GroupName = "Display", Description = "Nested cyan rectangles (μ+kσ for k=1..3 around first-bar open) span the same N bars as the OR box. Default on; turn off for a single OR box only. Use “current session only” to avoid stacking on past days.")]
        public bool ShowOrWidthExpectationFills { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "OR width fills: current session only", Order = 6, GroupName = "Display", Description = "When width fills are on, draw them only for the active OR (not on every historical OR column).")]
        public bool OrWidthExpectationCurrentSessionOnly { get; set; }

        [NinjaScriptProperty, Range(0, 100)]
        [Display(Name = "Rectangle opacity", Order = 7, GroupName = "Display")]
        public int RectangleOpacity { get; set; }

        [NinjaScriptProperty, Range(0, 100)]
        [Display(Name = "Expectation fill opacity", Order = 8, GroupName = "Display",
            Description = "Opacity for width-expectation rectangles (breakout lines use fixed dash weights). Lower if fills look smeared with candles.")]
        public int ExpectationOpacity { get; set; }

        /// <summary>
        /// Read by CapWidthBandHalf, which changes only the drawn rectangles, never the stored
        /// widths.
        /// </summary>
        [NinjaScriptProperty, Range(0, 200)]
        [Display(Name = "Cap width draws (× OR height)", Order = 9, GroupName = "Display", Description = "Limits how tall cyan width-expectation rectangles render: max total vertical span = this multiple × the band's OR height. 0 = unlimited (can paint very tall if σ is large). Does not change stored stats.")]
        public int WidthBandMaxOrMultiple { get; set; }

        [NinjaScriptProperty, Range(7, 18)]
        [Display(Name = "HUD font size", Order = 10, GroupName = "Display")]
        public int FontSize { get; set; }

        /// <summary>
        /// Passed to the trial helper's corner mapping for the HUD.
        /// </summary>
        [NinjaScriptProperty, Range(0, 4)]
        [Display(Name = "HUD position", Description = "0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight, 4 Center.", Order = 11, GroupName = "Display")]
        public int HudPosition { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show HUD", Order = 12, GroupName = "Display")]
        public bool ShowHud { get; set; }

        [NinjaScriptProperty, Range(0, 100)]
        [Display(Name = "HUD background opacity", Order = 13, GroupName = "Display", Description = "Panel behind HUD text (0 = transparent). Opaque panels reserve chart corner space and can make the plot area feel tighter.")]
        public int HudBackgroundOpacity { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Plot legend in HUD", Order = 14, GroupName = "Display", Description = "Lists colors and meanings for OR boxes and expectation overlays.")]
        public bool ShowPlotLegendInHud { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Label expectations on chart", Order = 15, GroupName = "Display", Description = "Short labels on the current session only (μ and σ rails, width note), anchored near the OR window left edge.")]
        public bool LabelExpectationsOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Auto-scale Y to current expectations", Order = 16, GroupName = "Display", Description = "Uses drawing isAutoScale so the chart price axis includes the current session OR box, width fills, and μ/σ extension lines. Past sessions stay off-scale so the axis is not pulled to old levels. Requires the chart Auto scale (right-click price axis) to include indicators/drawings when applicable.")]
        public bool AutoScaleToCurrentExpectations { get; set; }

        /// <summary>
        /// Passed to every theme lookup and to the vivid check in the legend text.
        /// </summary>
        [NinjaScriptProperty, Range(0, 1)]
        [Display(Name = "Visual profile", Description = "0 = Standard (original palette). 1 = Vivid (higher-contrast OR, width bands, and extension lines).", Order = 0, GroupName = "Appearance")]
        public int VisualProfile { get; set; }
        #endregion

        #region Stats containers

        /// <summary>
        /// One finished OR as stored in history. Its width, excursion and first-break sign feed the
        /// HUD and the expectation stats.
        /// </summary>
        private sealed class SessionStat
        {
            /// <summary>
            /// Width in price points, orHigh − orLow at push time.
            /// </summary>
            public double OrWidthPoints;
            public double OrHigh;
            public double OrLow;
            public double OrPeriodOpen;
            /// <summary>
            /// The largest excursion past the broken edge. It stays 0 when the close never crossed
            /// an edge.
            /// </summary>
            public double BreakoutExtPoints;
            /// <summary>
            /// +1 for an up break, −1 for a down break, 0 when neither happened.
            /// </summary>
            public int FirstBreak;
        }

        /// <summary>Historical OR anchored to bar index range (left/right bars ago worked out at draw time).</summary>
        private sealed class OrBand
        {
            /// <summary>
            /// StartBar and EndBar are absolute bar indices. Bars-ago offsets are computed from
            /// them on each draw.
            /// </summary>
            public int StartBar;
            public int EndBar;
            /// <summary>
            /// Index of the finished session's last bar, set to CurrentBar − 1 when the band is
            /// pushed.
            /// </summary>
            public int SessionEndBar;
            public double OrHigh;
            public double OrLow;
            public double OrPeriodOpen;
            /// <summary>
            /// Width μ and σ over the sessions stored before this one.
            /// </summary>
            public double WMeanPrior;
            public double WStdevPrior;
            /// <summary>
            /// Excursion μ and σ for up breaks over earlier sessions, with their sample count in
            /// BrUpCountPrior.
            /// </summary>
            public double BrUpMeanPrior;
            public double BrUpStdevPrior;
            /// <summary>
            /// Excursion μ and σ for down breaks over earlier sessions, with their sample count in
            /// BrDnCountPrior.
            /// </summary>
            public double BrDnMeanPrior;
            public double BrDnStdevPrior;
            public int BrUpCountPrior;
            public int BrDnCountPrior;
        }

        #endregion
    }
}
