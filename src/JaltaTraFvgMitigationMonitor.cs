/*
 * Finds three-bar fair value gaps on each closed bar and keeps them in a list, oldest first. For
 * each active zone, it tracks how deep price has since traded into the gap and how many bars
 * overlapped it. Each bar first updates existing zones (extremes, touch count, invalidation), then
 * trims the list to MaxZonesTracked, then appends any gap formed by the current bar. It then walks
 * the list newest first to draw up to MaxZonesDrawn rectangles and HUD rows. Rectangle tags embed
 * the formation bar index, which is how trimming and skipping find the drawn object to remove.
 */
#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

#endregion

// FVG (fair value gap) logic follows a common public style: 3-candle gap between wick extremes.
// JaltaTra - visualization only; not investment advice.

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
	public class JaltaTraFvgMitigationMonitor : Indicator
	{
		/// <summary>Three-bar gap: uses low[0] vs high[2] (bull) or high[0] vs low[2] (bear) without heavy volume filters.</summary>
		private sealed class FvgZone
		{
			/// <summary>
			/// CurrentBar of the third candle of the pattern. A bar cannot meet both the bull and
			/// bear tests, so this index keeps rectangle tags unique.
			/// </summary>
			public int		FormedOnBar;
			public double	Top;
			public double	Bottom;
			public bool		IsBull;
			/// <summary>
			/// Used only by bull zones; bear zones leave it NaN. It starts at the formation bar's
			/// low, which equals Top, so mitigation starts at 0%.
			/// </summary>
			public double	MinLowSince;
			/// <summary>
			/// Used only by bear zones; it starts at the formation bar's high, which equals Bottom,
			/// so mitigation starts at 0%.
			/// </summary>
			public double	MaxHighSince;
			/// <summary>
			/// Counts only bars after formation, because existing zones are updated before the new
			/// zone is appended.
			/// </summary>
			public int		TouchBars;
			/// <summary>
			/// Invalidated zones stay in the list until trimmed, but they are skipped by the
			/// updates and are never drawn again.
			/// </summary>
			public bool		Invalidated;
		}

		private readonly List<FvgZone> zones = new List<FvgZone>();

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description				= @"JaltaTra - 3-bar fair value gap (FVG) monitor (overlay). Detects bull/bear gaps from three-bar relationships, draws recent zones, and shows Mit % (how much of the gap depth price has traded through) and TouchBars (bars with overlap into the zone). Optional invalidation when a close clears past the gap. Educational visualization only — not investment advice. 7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).";
				Name					= "JaltaTraFvgMitigationMonitor";
				Calculate				= Calculate.OnBarClose;
				IsOverlay				= true;
				DisplayInDataBox		= true;
				DrawOnPricePanel		= true;
				PaintPriceMarkers		= false;
				BarsRequiredToPlot		= 5;
				MinGapTicks				= 2;
				MaxZonesTracked			= 150;
				MaxZonesDrawn			= 8;
				FontSizeHud					= 11;
				HudPosition				= 0;
				ShowHud					= true;
				AlertOnNewFvgRealtime	= false;
				InvalidateBullIfCloseBelow = true;
				InvalidateBearIfCloseAbove = true;
				RectangleOpacity		= 22;
				VisualProfile			= JaltaTraVisualTheme.ProfileVivid;
				return;
			}
			// Clearing on DataLoaded keeps zones from an earlier load from carrying into a fresh
			// pass over the data.
			if (State == State.DataLoaded)
				zones.Clear();
		}

		[NinjaScriptProperty]
		[Range(0, 1)]
		[Display(Name = "Visual profile", Description = "0 = Standard. 1 = Vivid (brighter gap zones and HUD).", Order = 0, GroupName = "Appearance")]
		public int VisualProfile { get; set; }

		/// <summary>
		/// Zero accepts any gap with positive width, since the gap tests are strict inequalities.
		/// </summary>
		[NinjaScriptProperty]
		[Range(0, int.MaxValue)]
		[Display(Name = "Min gap (ticks)", Order = 0, GroupName = "FVG")]
		public int MinGapTicks { get; set; }

		[NinjaScriptProperty]
		[Range(10, 500)]
		[Display(Name = "Max zones tracked", Order = 1, GroupName = "FVG")]
		public int MaxZonesTracked { get; set; }

		[NinjaScriptProperty]
		[Range(1, 30)]
		[Display(Name = "Max zones drawn (HUD rows)", Order = 2, GroupName = "FVG")]
		public int MaxZonesDrawn { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Invalidate bull if close below gap", Order = 3, GroupName = "FVG")]
		public bool InvalidateBullIfCloseBelow { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Invalidate bear if close above gap", Order = 4, GroupName = "FVG")]
		public bool InvalidateBearIfCloseAbove { get; set; }

		[NinjaScriptProperty]
		[Range(6, 24)]
		[Display(Name = "HUD font size", Order = 0, GroupName = "Display")]
		public int FontSizeHud { get; set; }

		[NinjaScriptProperty]
		[Range(0, 4)]
		[Display(Name = "HUD position", Description = "0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight, 4 Center.", Order = 1, GroupName = "Display")]
		public int HudPosition { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Show HUD", Order = 2, GroupName = "Display")]
		public bool ShowHud { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Alert on new FVG (realtime)", Description = "NinjaTrader alert when a new gap forms (off by default; can be noisy).", Order = 3, GroupName = "Display")]
		public bool AlertOnNewFvgRealtime { get; set; }

		/// <summary>0–100% opacity for zone rectangles (NinjaTrader Draw.Rectangle opacity).</summary>
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name = "Rectangle fill opacity", Order = 4, GroupName = "Display")]
		public int RectangleOpacity { get; set; }

		protected override void OnBarUpdate()
		{
			JaltaTraTrial.RunBarUpdateSafely(BarUpdateCore);
		}

		private void BarUpdateCore()
		{
			if (JaltaTraTrial.DrawExpiredNoticeIfNeeded(this, "JaltaTra_TRIAL_FVG"))
				return;
			JaltaTraTrial.MaybePrintTrialDaysRemaining(this);

			// Needs two prior bars because the pattern reads High[2] and Low[2].
			if (CurrentBar < 2)
				return;

			// The fallback keeps the tick-count division finite when TickSize is not positive.
			double tick = TickSize > 0 ? TickSize : 1e-6;

			for (int i = 0; i < zones.Count; i++)
			{
				FvgZone z = zones[i];
				if (z.Invalidated)
					continue;

				if (z.IsBull)
				{
					z.MinLowSince = Math.Min(z.MinLowSince, Low[0]);
					// This is an overlap test: the bar's range touches [Bottom, Top] when its low
					// is at or below Top and its high is at or above Bottom.
					if (Low[0] <= z.Top && High[0] >= z.Bottom)
						z.TouchBars++;
					// A close below Bottom means price settled fully through the bull gap.
					if (InvalidateBullIfCloseBelow && Close[0] < z.Bottom)
						z.Invalidated = true;
				}
				else
				{
					z.MaxHighSince = Math.Max(z.MaxHighSince, High[0]);
					if (Low[0] <= z.Top && High[0] >= z.Bottom)
						z.TouchBars++;
					if (InvalidateBearIfCloseAbove && Close[0] > z.Top)
						z.Invalidated = true;
				}

				// Zones older than 8000 bars are retired regardless of price.
				if (CurrentBar - z.FormedOnBar > 8000)
					z.Invalidated = true;
			}

			// Drops the oldest entries first, including still-active zones, and removes their
			// drawn rectangles with them.
			while (zones.Count > MaxZonesTracked)
			{
				RemoveDrawObject("JaltaTra_FVG_RECT_" + zones[0].FormedOnBar);
				zones.RemoveAt(0);
			}

			// Three candles: index 0 = current completed bar, index 2 = first bar of the pattern.
			bool bull = Low[0] > High[2];
			bool bear = High[0] < Low[2];

			if (bull)
			{
				double newTop = Low[0];
				double newBot = High[2];
				// For example, with High[2] at 100.00, Low[0] at 100.75 and a 0.25 tick, the gap
				// is 3 ticks. That meets the default of 2, so a zone is added.
				if ((newTop - newBot) / tick >= MinGapTicks)
				{
					zones.Add(new FvgZone
					{
						FormedOnBar = CurrentBar,
						Top = newTop,
						Bottom = newBot,
						IsBull = true,
						MinLowSince = Low[0],
						MaxHighSince = double.NaN,
						TouchBars = 0
					});

					if (State == State.Realtime && AlertOnNewFvgRealtime)
						Alert("JaltaTra_FVG_NewBull", Priority.Low, "JaltaTra FVG: new bull gap on " + Instrument.MasterInstrument.Name + ".",
							Globals.InstallDir + @"\sounds\Alert1.wav", 5, System.Windows.Media.Brushes.ForestGreen, System.Windows.Media.Brushes.Black);
				}
			}

			if (bear)
			{
				// In a bear gap, the first candle's low is above the third candle's high, so those
				// become Top and Bottom.
				double newTop = Low[2];
				double newBot = High[0];
				if ((newTop - newBot) / tick >= MinGapTicks)
				{
					zones.Add(new FvgZone
					{
						FormedOnBar = CurrentBar,
						Top = newTop,
						Bottom = newBot,
						IsBull = false,
						MinLowSince = double.NaN,
						MaxHighSince = High[0],
						TouchBars = 0
					});

					if (State == State.Realtime && AlertOnNewFvgRealtime)
						Alert("JaltaTra_FVG_NewBear", Priority.Low, "JaltaTra FVG: new bear gap on " + Instrument.MasterInstrument.Name + ".",
							Globals.InstallDir + @"\sounds\Alert1.wav", 5, System.Windows.Media.Brushes.Firebrick, System.Windows.Media.Brushes.Black);
				}
			}

			var sb = new StringBuilder();
			sb.AppendLine("FVG monitor (nearest active)");
			sb.AppendLine("HUD order: newest gap first");
			sb.AppendLine("Mit % = gap depth traded through; TouchBars = bars overlapping zone");

			int drawn = 0;
			// Walks from newest to oldest and removes the rectangles of invalidated zones and of
			// those past the limit, so the HUD and the rectangles show at most MaxZonesDrawn
			// active gaps.
			for (int i = zones.Count - 1; i >= 0; i--)
			{
				FvgZone z = zones[i];
				if (z.Invalidated || drawn >= MaxZonesDrawn)
				{
					RemoveDrawObject("JaltaTra_FVG_RECT_" + z.FormedOnBar);
					continue;
				}

				drawn++;

				double mit = MitigationPercent(z, tick);
				sb.AppendLine((z.IsBull ? "Bull " : "Bear ") + "Mit " + mit.ToString("F0") + "%  TouchBars " + z.TouchBars);

				// Adding 2 starts the rectangle on the first candle of the pattern rather than on
				// the bar where the gap was confirmed. Right edge 0 extends it to the current bar.
				int leftBarsAgo = CurrentBar - z.FormedOnBar + 2;
				int rightBarsAgo = 0;
				if (leftBarsAgo < rightBarsAgo)
				{
					int swapBars = leftBarsAgo;
					leftBarsAgo = rightBarsAgo;
					rightBarsAgo = swapBars;
				}
				string tag = "JaltaTra_FVG_RECT_" + z.FormedOnBar;
				Brush edge = z.IsBull ? JaltaTraVisualTheme.FvgBullEdge(VisualProfile) : JaltaTraVisualTheme.FvgBearEdge(VisualProfile);
				Brush fill = z.IsBull ? JaltaTraVisualTheme.FvgBullFill(VisualProfile) : JaltaTraVisualTheme.FvgBearFill(VisualProfile);
				int fillOp = RectangleOpacity;
				// The vivid profile adds 8 points of opacity, capped at 100.
				if (JaltaTraVisualTheme.IsVivid(VisualProfile))
					fillOp = Math.Min(100, fillOp + 8);
				Draw.Rectangle(this, tag, false, leftBarsAgo, z.Top, rightBarsAgo, z.Bottom, edge, fill, fillOp);
			}

			if (ShowHud)
			{
				Draw.TextFixed(this, "JaltaTra_FVG_HUD", sb.ToString(),
					JaltaTraTrial.MapHudCornerIndex(HudPosition), JaltaTraVisualTheme.HudTextPrimary(VisualProfile),
					new SimpleFont("Consolas", FontSizeHud), JaltaTraVisualTheme.HudOutline(VisualProfile),
					JaltaTraVisualTheme.HudPanelFill(VisualProfile), 44);
			}
			else
				RemoveDrawObject("JaltaTra_FVG_HUD");
		}

		private static double MitigationPercent(FvgZone z, double tick)
		{
			double depth = z.Top - z.Bottom;
			// Gaps thinner than a quarter tick report 0%, which avoids dividing by a near-zero
			// depth.
			if (depth <= tick * 0.25)
				return 0;
			if (z.IsBull)
			{
				// Penetration is measured down from Top. For example, Top 101, Bottom 100 and a
				// lowest low of 100.4 give 0.6 of 1.0, or 60%. A low below Bottom is capped at
				// 100%.
				double pen = z.Top - z.MinLowSince;
				if (pen < 0) pen = 0;
				if (pen > depth) pen = depth;
				return 100.0 * pen / depth;
			}
			// Mirror of the bull case: penetration is measured up from Bottom using the highest
			// high since formation.
			double pen2 = z.MaxHighSince - z.Bottom;
			if (pen2 < 0) pen2 = 0;
			if (pen2 > depth) pen2 = depth;
			return 100.0 * pen2 / depth;
		}
	}
}
