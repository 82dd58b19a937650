/*
 * Central palette for the pack's visuals. Each accessor takes a profile int and returns either the
 * standard or the vivid brush or SharpDX color, so indicators switch their whole look by passing
 * one setting. Only ProfileVivid (1) selects vivid, and every other value, including unknown ones,
 * gets standard. Custom colors are frozen WPF brushes: the two HUD fills are cached statically and
 * the rest are built on each call. Banded accessors map out-of-range indices to a fixed fallback.
 */
using System.Windows.Media;
using SharpDX;

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
	/// <summary>
	/// Global get-out-of-the-way (0 default) vs vivid pops (1). Used by all JaltaTra visuals only.
	/// </summary>
	internal static class JaltaTraVisualTheme
	{
		public const int ProfileStandard = 0;
		public const int ProfileVivid = 1;

		internal static bool IsVivid(int profile)
		{
			return profile == ProfileVivid;
		}

		/// <summary>
		/// Freezing makes the brush immutable, so it can be shared across threads and rendered
		/// without change tracking. CanFreeze is checked because Freeze throws on brushes that
		/// cannot be frozen.
		/// </summary>
		private static SolidColorBrush Solid(byte a, byte r, byte g, byte b)
		{
			SolidColorBrush sb = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
			if (sb.CanFreeze)
				sb.Freeze();
			return sb;
		}

		/// <summary>
		/// Built once at class initialization and shared by all callers, unlike the per-call
		/// brushes below.
		/// </summary>
		private static readonly Brush HudFillStd = Solid(200, 6, 8, 12);
		private static readonly Brush HudFillViv = Solid(216, 16, 10, 42);

		internal static Brush HudPanelFill(int profile)
		{
			return IsVivid(profile) ? HudFillViv : HudFillStd;
		}

		/// <summary>
		/// The vivid branch builds a new frozen brush on each call, while standard returns the
		/// shared Black brush.
		/// </summary>
		internal static Brush HudOutline(int profile)
		{
			return IsVivid(profile) ? Solid(232, 255, 200, 72) : Brushes.Black;
		}

		/// <summary>Secondary panel lines (separators / footer).</summary>
		internal static Brush HudTextMuted(int profile)
		{
			return IsVivid(profile) ? Brushes.LemonChiffon : Brushes.Moccasin;
		}

		/// <summary>Primary readable text.</summary>
		internal static Brush HudTextPrimary(int profile)
		{
			return IsVivid(profile) ? Brushes.White : Brushes.GhostWhite;
		}

		/// <summary>ERB stress readout.</summary>
		internal static Brush ErbTextForStress(int profile, double stressPct, bool dailyLockout)
		{
			if (dailyLockout)
				return IsVivid(profile) ? Brushes.White : Brushes.LightPink;

			if (IsVivid(profile))
			{
				if (stressPct >= 85.0)
					return Brushes.Gold;
				if (stressPct >= 60.0)
					return Brushes.LemonChiffon;
				return Brushes.Azure;
			}

			if (stressPct >= 85.0)
				return Brushes.Gold;
			if (stressPct >= 60.0)
				return Brushes.NavajoWhite;
			return Brushes.GhostWhite;
		}

		internal static Brush ErbLockoutFill(int profile)
		{
			return IsVivid(profile) ? Solid(238, 210, 24, 72) : Solid(232, 90, 12, 12);
		}

		internal static Brush CisPlotCalm(int profile)
		{
			return IsVivid(profile) ? Brushes.Cyan : Brushes.DeepSkyBlue;
		}

		internal static Brush CisPlotHot(int profile)
		{
			return IsVivid(profile) ? Brushes.DeepPink : Brushes.Coral;
		}

		/// <summary>
		/// The profile is ignored, so both profiles use Gold.
		/// </summary>
		internal static Brush CisMarkerDot(int profile)
		{
			return Brushes.Gold;
		}

		/// <summary>VOL ZONES average-volume baseline.</summary>
		internal static Brush VolumeAvgPlot(int profile)
		{
			return IsVivid(profile) ? Brushes.Cyan : Brushes.CornflowerBlue;
		}

		/// <summary>VOL ZONES today-volume line.</summary>
		internal static Brush VolumeTodayPlot(int profile)
		{
			return IsVivid(profile) ? Brushes.OrangeRed : Brushes.DarkOrange;
		}

		/// <summary>Volume legend panel — semi-transparent fill.</summary>
		internal static Color4 VolumeLegendPanelColor(int profile)
		{
			return IsVivid(profile)
				? new Color4(0.12f, 0.04f, 0.22f, 0.82f)
				: new Color4(0.02f, 0.02f, 0.04f, 0.78f);
		}

		internal static Color4 VolumeLegendTextColor(int profile)
		{
			return IsVivid(profile)
				? new Color4(1.0f, 0.95f, 0.55f, 1.0f)
				: new Color4(0.92f, 0.94f, 0.96f, 1.0f);
		}

		internal static Brush FvgBullEdge(int profile)
		{
			return IsVivid(profile) ? Brushes.LawnGreen : Brushes.ForestGreen;
		}

		/// <summary>
		/// The vivid fill has alpha 85 of 255, roughly one third opaque, whereas standard returns
		/// an opaque named brush. FvgBearFill follows the same pattern.
		/// </summary>
		internal static Brush FvgBullFill(int profile)
		{
			return IsVivid(profile)
				? Solid(85, 0, 255, 140)
				: Brushes.Honeydew;
		}

		internal static Brush FvgBearEdge(int profile)
		{
			return IsVivid(profile) ? Brushes.DeepPink : Brushes.Firebrick;
		}

		internal static Brush FvgBearFill(int profile)
		{
			return IsVivid(profile)
				? Solid(85, 255, 40, 120)
				: Brushes.MistyRose;
		}

		internal static Brush OrbHistOrEdge(int profile)
		{
			return IsVivid(profile) ? Brushes.BlueViolet : Brushes.MidnightBlue;
		}

		internal static Brush OrbHistOrFill(int profile)
		{
			return IsVivid(profile) ? Brushes.DodgerBlue : Brushes.CornflowerBlue;
		}

		internal static Brush OrbCurrentOrEdge(int profile)
		{
			return IsVivid(profile) ? Brushes.Cyan : Brushes.LightSteelBlue;
		}

		internal static Brush OrbCurrentOrFill(int profile)
		{
			return IsVivid(profile) ? Brushes.DeepSkyBlue : Brushes.SteelBlue;
		}

		/// <summary>
		/// Bands are 1–3, and any other index gets PaleTurquoise in either profile, which is the
		/// same as standard band 1.
		/// </summary>
		internal static Brush OrbWidthFillBand(int profile, int bandIndex1to3)
		{
			if (IsVivid(profile))
			{
				switch (bandIndex1to3)
				{
					case 1: return Brushes.MediumSpringGreen;
					case 2: return Brushes.Aqua;
					case 3: return Brushes.DeepSkyBlue;
					default: break;
				}
			}
			else
			{
				switch (bandIndex1to3)
				{
					case 1: return Brushes.PaleTurquoise;
					case 2: return Brushes.PowderBlue;
					case 3: return Brushes.LightCyan;
					default: break;
				}
			}
			return Brushes.PaleTurquoise;
		}

		/// <summary>
		/// Any index outside 1–3 gets DarkCyan, matching standard band 1.
		/// </summary>
		internal static Brush OrbWidthEdgeBand(int profile, int bandIndex1to3)
		{
			if (IsVivid(profile))
			{
				switch (bandIndex1to3)
				{
					case 1: return Brushes.LimeGreen;
					case 2: return Brushes.DarkTurquoise;
					case 3: return Brushes.DodgerBlue;
					default: break;
				}
			}
			else
			{
				switch (bandIndex1to3)
				{
					case 1: return Brushes.DarkCyan;
					case 2: return Brushes.Teal;
					case 3: return Brushes.CadetBlue;
					default: break;
				}
			}
			return Brushes.DarkCyan;
		}

		internal static Brush OrbWidthMeanOnlyEdge(int profile)
		{
			return IsVivid(profile) ? Brushes.MediumPurple : Brushes.DarkSlateGray;
		}

		internal static Brush OrbWidthMeanOnlyFill(int profile)
		{
			return IsVivid(profile) ? Brushes.MediumTurquoise : Brushes.PaleTurquoise;
		}

		/// <summary>
		/// Level 0 is the mean line and 1–3 are the band levels. Any other value gets Goldenrod,
		/// which is also the standard color for levels 1 and 0.
		/// </summary>
		internal static Brush OrbBreakUpLine(int profile, int level1to3or0Mean)
		{
			if (IsVivid(profile))
			{
				switch (level1to3or0Mean)
				{
					case 3: return Brushes.Khaki;
					case 2: return Brushes.Gold;
					case 1: return Brushes.Orange;
					case 0: return Brushes.Goldenrod;
					default: break;
				}
			}
			else
			{
				switch (level1to3or0Mean)
				{
					case 3: return Brushes.LemonChiffon;
					case 2: return Brushes.DarkOrange;
					case 1: return Brushes.Goldenrod;
					case 0: return Brushes.Goldenrod;
					default: break;
				}
			}
			return Brushes.Goldenrod;
		}

		/// <summary>
		/// Any other value gets HotPink, which is also the standard color for levels 1 and 0.
		/// </summary>
		internal static Brush OrbBreakDnLine(int profile, int level1to3or0Mean)
		{
			if (IsVivid(profile))
			{
				switch (level1to3or0Mean)
				{
					case 3: return Brushes.Plum;
					case 2: return Brushes.Orchid;
					case 1: return Brushes.HotPink;
					case 0: return Brushes.DeepPink;
					default: break;
				}
			}
			else
			{
				switch (level1to3or0Mean)
				{
					case 3: return Brushes.Thistle;
					case 2: return Brushes.MediumOrchid;
					case 1: return Brushes.HotPink;
					case 0: return Brushes.HotPink;
					default: break;
				}
			}
			return Brushes.HotPink;
		}

		internal static Brush OrbLabelWidthNote(int profile)
		{
			return IsVivid(profile) ? Brushes.Aquamarine : Brushes.DarkTurquoise;
		}

		internal static Brush OrbLabelUp3(int profile)
		{
			return IsVivid(profile) ? Brushes.LightYellow : Brushes.Khaki;
		}

		internal static Brush OrbLabelUp2(int profile)
		{
			return IsVivid(profile) ? Brushes.Gold : Brushes.Orange;
		}

		internal static Brush OrbLabelUp1(int profile)
		{
			return IsVivid(profile) ? Brushes.Orange : Brushes.Gold;
		}

		/// <summary>
		/// Both branches return the same brush, as in OrbLabelDn2, OrbLabelDn1 and OrbLabelDnMean,
		/// so the profile does not change these labels.
		/// </summary>
		internal static Brush OrbLabelUpMean(int profile)
		{
			return IsVivid(profile) ? Brushes.Goldenrod : Brushes.Goldenrod;
		}

		internal static Brush OrbLabelDn3(int profile)
		{
			return IsVivid(profile) ? Brushes.Violet : Brushes.Plum;
		}

		internal static Brush OrbLabelDn2(int profile)
		{
			return IsVivid(profile) ? Brushes.MediumOrchid : Brushes.MediumOrchid;
		}

		internal static Brush OrbLabelDn1(int profile)
		{
			return IsVivid(profile) ? Brushes.DeepPink : Brushes.DeepPink;
		}

		internal static Brush OrbLabelDnMean(int profile)
		{
			return IsVivid(profile) ? Brushes.HotPink : Brushes.HotPink;
		}
	}
}
