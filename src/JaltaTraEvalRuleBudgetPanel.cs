/*
 * Draws a text panel on the chart for one selected account. It shows the realized P/L change since
 * the first bar of the current calendar date, net liquidation, and the drop from the highest net
 * liquidation seen since load, plus ASCII meters giving each as a percent of its dollar limit. On
 * each closed bar, BarUpdateCore resolves the account by exact name, snapshots realized P/L when
 * the bar date changes, reads the live values, moves the peak, then builds and draws the text.
 * Fields carry across bars: the day snapshot, the peak, and latches that fire the lockout alert,
 * the flatten call and the stress alert only on a false-to-true change. Alerts and flatten run
 * only in realtime.
 */
#region Using

using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

#endregion

// JaltaTra - educational tooling only; not investment advice.

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
	/// <summary>
	/// Eval-style HUD: intraday realized P/L vs day start, trailing drawdown vs peak net liq, and optional lockout copy.
	/// This does not enforce any prop firm - display only.
	/// </summary>
	public class JaltaTraEvalRuleBudgetPanel : Indicator
	{
		/// <summary>
		/// Starts at MinValue, so the first bar processed always counts as a new date and takes the
		/// realized P/L snapshot.
		/// </summary>
		private DateTime	lastCalendarDate	= DateTime.MinValue;
		private double		realizedAtDayStart;
		/// <summary>
		/// NaN means no peak yet; the first successful read of net liquidation sets it, so trailing
		/// drawdown is measured only from indicator load.
		/// </summary>
		private double		peakNetLiquidation	= double.NaN;
		/// <summary>
		/// Lockout state from the previous bar, used to detect the false-to-true edge. It is also
		/// updated on historical bars, so a lockout already active when realtime begins produces no
		/// edge.
		/// </summary>
		private bool		prevDailyLockout;
		/// <summary>
		/// Reset on each new date, so at most one flatten is issued per date even if the lockout
		/// turns off and on again.
		/// </summary>
		private bool		flattenIssuedForCalendarDay;
		/// <summary>
		/// Stress state from the previous bar; the stress alert fires only when this was false and
		/// the current bar is stressed.
		/// </summary>
		private bool		prevBudgetStressLatch;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description				= @"JaltaTra - evaluation-style budget HUD (overlay). Shows today’s realized P/L change (vs day start), optional unrealized, net liquidation, trailing drawdown from peak since load, and ASCII meters vs your max daily loss and trailing drawdown limits (percent of each limit). Optional max-daily-loss lockout (banner; optional alert and optional one-time-per-day flatten on the selected account in realtime only). Select the account in indicator parameters. Display only — verify rules with your firm. 7-day trial; unlock file must contain this PC Machine ID (Control Center - Help - About).";
				Name					= "JaltaTraEvalRuleBudgetPanel";
				Calculate				= Calculate.OnBarClose;
				IsOverlay				= true;
				BarsRequiredToPlot		= 1;
				// An empty name makes ResolveBudgetAccount return null, so the panel shows the
				// pick-an-account prompt until one is chosen.
				BudgetAccountName		= string.Empty;
				MaxDailyLossDollars		= 1500;
				TrailingDrawdownLimitDollars	= 3000;
				ShowUnrealized			= true;
				FontSize				= 12;
				MaxDailyLossLockout				= false;
				AlertOnceOnDailyLockout			= true;
				FlattenLinkedAccountOnDailyLockout = false;
				HudPosition				= 3;
				AlertOnBudgetStress		= false;
				BudgetStressAlertPercent	= 80;
				VisualProfile			= JaltaTraVisualTheme.ProfileVivid;
			}
		}

		/// <summary>
		/// The value must equal an account's Name exactly; ResolveBudgetAccount does an ordinal
		/// string comparison.
		/// </summary>
		[NinjaScriptProperty]
		[TypeConverter(typeof(AccountNameConverter))]
		[Display(Name = "Account", Description = "Account whose P/L and limits are shown. Dropdown lists connected accounts.", Order = 0, GroupName = "Account")]
		public string BudgetAccountName { get; set; }

		[NinjaScriptProperty]
		[Range(0, 1)]
		[Display(Name = "Visual profile", Description = "0 = Standard. 1 = Vivid (high-contrast budget HUD and lockout banner).", Order = 0, GroupName = "Appearance")]
		public int VisualProfile { get; set; }

		/// <summary>
		/// Zero or a negative value turns off the daily meter and the lockout, because both are
		/// guarded by MaxDailyLossDollars &gt; 0.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Max daily loss ($)", Description = "For display only - compare against today's realized change.", Order = 0, GroupName = "Budgets")]
		public double MaxDailyLossDollars { get; set; }

		/// <summary>
		/// Zero or a negative value hides the trailing meter and leaves its share of the stress
		/// percentage at 0.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Trailing drawdown limit ($)", Description = "Compared to peak net liq minus current net liq since indicator load.", Order = 1, GroupName = "Budgets")]
		public double TrailingDrawdownLimitDollars { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Show unrealized P/L", Order = 2, GroupName = "Display")]
		public bool ShowUnrealized { get; set; }

		[NinjaScriptProperty]
		[Range(8, 22)]
		[Display(Name = "Font size", Order = 3, GroupName = "Display")]
		public int FontSize { get; set; }

		[NinjaScriptProperty]
		[Range(0, 4)]
		[Display(Name = "HUD position", Description = "Main budget panel: 0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight, 4 Center. Lockout banner stays centered when active.", Order = 4, GroupName = "Display")]
		public int HudPosition { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Alert when budget meters cross stress % (realtime)", Description = "Fires when max(daily, trailing) meter % rises to or above the threshold (off by default).", Order = 5, GroupName = "Display")]
		public bool AlertOnBudgetStress { get; set; }

		/// <summary>
		/// Meters are capped at 100, so a threshold of 100 fires only when a meter has reached its
		/// full limit.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name = "Budget stress alert threshold (%)", Description = "Compared to the higher of the two ASCII meter percentages.", Order = 6, GroupName = "Display")]
		public double BudgetStressAlertPercent { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Lockout when max daily loss hit", Description = "Banner + HUD line when today’s realized loss reaches the max daily loss ($).", Order = 4, GroupName = "Daily loss lockout")]
		public bool MaxDailyLossLockout { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Alert once when lockout starts (realtime)", Order = 5, GroupName = "Daily loss lockout")]
		public bool AlertOnceOnDailyLockout { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Flatten account once/day on lockout (realtime)", Description = "First realtime bar that trips lockout: Account.Flatten() for each open instrument on the account selected above. Use with care.", Order = 6, GroupName = "Daily loss lockout")]
		public bool FlattenLinkedAccountOnDailyLockout { get; set; }

		protected override void OnBarUpdate()
		{
			JaltaTraTrial.RunBarUpdateSafely(BarUpdateCore);
		}

		private void BarUpdateCore()
		{
			// When this returns true, the rest of the bar's work is skipped.
			if (JaltaTraTrial.DrawExpiredNoticeIfNeeded(this, "JaltaTra_TRIAL_ERB"))
				return;
			JaltaTraTrial.MaybePrintTrialDaysRemaining(this);

			Account acct = ResolveBudgetAccount();
			// Without an account, this clears the stress latch and removes any lockout banner so
			// stale warnings do not stay on the chart.
			if (acct == null)
			{
				prevBudgetStressLatch = false;
				RemoveDrawObject("JaltaTra_ERB_LOCKOUT");
				string msg = "Budget panel: pick an account in indicator parameters (Account group).\n"
					+ "Choose a connected account from the dropdown (e.g. Sim101). The name must match exactly.";
				Draw.TextFixed(this, "JaltaTra_ERB", msg,
					JaltaTraTrial.MapHudCornerIndex(HudPosition), JaltaTraVisualTheme.HudTextMuted(VisualProfile),
					new SimpleFont("Consolas", FontSize), JaltaTraVisualTheme.HudOutline(VisualProfile),
					JaltaTraVisualTheme.HudPanelFill(VisualProfile), 48);
				return;
			}

			// Compares the calendar date of the bar's timestamp. The first bar of each new date
			// records realized P/L as the baseline, so deltaDay is the change since that bar.
			if (Time[0].Date != lastCalendarDate)
			{
				lastCalendarDate = Time[0].Date;
				realizedAtDayStart = acct.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
				flattenIssuedForCalendarDay = false;
			}

			double realizedNow;
			double unreal;
			double netLiq;
			// On failure, the error text is drawn under the HUD tag and replaces the panel. The
			// method returns before the peak or any latch is touched.
			try
			{
				realizedNow	= acct.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
				netLiq		= acct.Get(AccountItem.NetLiquidation, Currency.UsDollar);
				unreal		= ShowUnrealized
					? acct.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar)
					: 0;
			}
			catch (Exception ex)
			{
				Draw.TextFixed(this, "JaltaTra_ERB",
					"Budget panel: could not read account values for \"" + acct.Name + "\".\n" + ex.Message,
					JaltaTraTrial.MapHudCornerIndex(HudPosition), System.Windows.Media.Brushes.Moccasin,
					new SimpleFont("Consolas", FontSize), JaltaTraVisualTheme.HudOutline(VisualProfile),
					JaltaTraVisualTheme.HudPanelFill(VisualProfile), 48);
				return;
			}

			// Ratchets the peak upward only. For example, readings of 50,000, then 50,800, then
			// 50,200 leave the peak at 50,800 and the drawdown at 600. Against a 3,000 limit, that
			// is a 20% trailing meter.
			if (double.IsNaN(peakNetLiquidation) || netLiq > peakNetLiquidation)
				peakNetLiquidation = netLiq;

			double ddFromPeak = peakNetLiquidation - netLiq;
			if (ddFromPeak < 0)
				ddFromPeak = 0;

			double deltaDay = realizedNow - realizedAtDayStart;

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Eval rule budget (" + acct.Name + ")");
			sb.AppendLine("Meters = % of your dollar limits used (daily loss vs today’s realized loss; trailing DD vs peak-to-now drop)");
			sb.AppendLine("Today realized change: " + deltaDay.ToString("C"));
			if (ShowUnrealized)
				sb.AppendLine("Unrealized: " + unreal.ToString("C"));
			sb.AppendLine("Net liq: " + netLiq.ToString("C"));
			sb.AppendLine("Trail DD from peak: " + ddFromPeak.ToString("C"));

			double dailyPct = 0;
			double trailPct = 0;
			double todayLoss = 0;
			// Only a negative day change counts as loss, so a winning day gives todayLoss 0 and an
			// empty daily meter.
			if (MaxDailyLossDollars > 0)
				todayLoss = Math.Max(0, -deltaDay);

			// For example, a day change of -1,600 with a 1,500 limit gives todayLoss 1,600, which
			// trips the lockout. The daily meter is then capped at 100% rather than 106.7%.
			bool lockoutNow = MaxDailyLossLockout && MaxDailyLossDollars > 0 && todayLoss >= MaxDailyLossDollars;
			bool lockoutEdge = lockoutNow && !prevDailyLockout;
			prevDailyLockout = lockoutNow;

			if (MaxDailyLossDollars > 0)
			{
				dailyPct = Math.Min(100, 100 * todayLoss / MaxDailyLossDollars);
				sb.AppendLine(BudgetMeterLine("Daily loss", dailyPct, MaxDailyLossDollars));
			}
			if (TrailingDrawdownLimitDollars > 0)
			{
				trailPct = Math.Min(100, 100 * ddFromPeak / TrailingDrawdownLimitDollars);
				sb.AppendLine(BudgetMeterLine("Trailing DD", trailPct, TrailingDrawdownLimitDollars));
			}

			// The higher of the two meters drives both the text colour and the stress alert; a
			// meter that is turned off contributes 0.
			double maxStressPct = Math.Max(dailyPct, trailPct);
			Brush hudText = JaltaTraVisualTheme.ErbTextForStress(VisualProfile, maxStressPct, lockoutNow);
			if (lockoutNow)
				sb.AppendLine("LOCKOUT: max daily loss reached (today realized vs limit).");

			// The latch is refreshed on every bar. With an 80% threshold, moving from 75 to 85
			// fires once, 85 to 90 does not, and a drop to 70 re-arms it.
			bool stressNow = BudgetStressAlertPercent > 0 && maxStressPct >= BudgetStressAlertPercent;
			if (State == State.Realtime && AlertOnBudgetStress && stressNow && !prevBudgetStressLatch)
			{
				Alert("JaltaTra_ERB_Stress", Priority.High,
					"JaltaTra eval budget: meter stress reached " + maxStressPct.ToString("F0") + "% (threshold "
					+ BudgetStressAlertPercent.ToString("F0") + "%).",
					Globals.InstallDir + @"\sounds\Alert1.wav", 10, System.Windows.Media.Brushes.DarkGoldenrod,
					System.Windows.Media.Brushes.Black);
			}
			prevBudgetStressLatch = stressNow;

			// Reusing the JaltaTra_ERB tag replaces any earlier prompt or error text drawn under
			// the same tag.
			Draw.TextFixed(this, "JaltaTra_ERB", sb.ToString(),
				JaltaTraTrial.MapHudCornerIndex(HudPosition), hudText,
				new SimpleFont("Consolas", FontSize), JaltaTraVisualTheme.HudOutline(VisualProfile),
				JaltaTraVisualTheme.HudPanelFill(VisualProfile), 52);

			if (lockoutNow)
			{
				string banner =
					"MAX DAILY LOSS — LOCKOUT\n" +
					"Today’s realized loss has reached or exceeded your max daily loss budget.\n" +
					"Stop trading per your firm’s rules; this panel is informational only.";
				// The banner uses its own tag and is always centered, independent of HudPosition.
				Draw.TextFixed(this, "JaltaTra_ERB_LOCKOUT", banner, TextPosition.Center,
					System.Windows.Media.Brushes.White,
					new SimpleFont("Consolas", FontSize + 2),
					JaltaTraVisualTheme.HudOutline(VisualProfile),
					JaltaTraVisualTheme.ErbLockoutFill(VisualProfile), 72);
			}
			else
				RemoveDrawObject("JaltaTra_ERB_LOCKOUT");

			// Runs only on the bar where the lockout first becomes true, and only in realtime.
			if (State == State.Realtime && lockoutEdge)
			{
				if (AlertOnceOnDailyLockout)
					Alert("JaltaTra_ERB_DailyLockout", Priority.High,
						"Eval budget: max daily loss exceeded (" + acct.Name + ").",
						Globals.InstallDir + @"\sounds\Alert1.wav", 10, System.Windows.Media.Brushes.DarkRed,
						System.Windows.Media.Brushes.GhostWhite);

				if (FlattenLinkedAccountOnDailyLockout && !flattenIssuedForCalendarDay)
				{
					TryFlattenOpenPositions(acct);
					// The flag is set even when the flatten fails inside the helper, so no retry
					// happens that date.
					flattenIssuedForCalendarDay = true;
				}
			}
		}

		/// <summary>Closes every instrument with an open position on the linked account. Realtime NT 8.x.</summary>
		private void TryFlattenOpenPositions(Account acct)
		{
			try
			{
				// Distinct passes each instrument once, even if several open position entries
				// share it.
				Instrument[] open = acct.Positions
					.Where(p => p.MarketPosition != MarketPosition.Flat && p.Instrument != null)
					.Select(p => p.Instrument)
					.Distinct()
					.ToArray();
				if (open.Length > 0)
					acct.Flatten(open);
			}
			catch (Exception ex)
			{
				// Failures are printed to the output window and not rethrown, so the HUD keeps
				// updating.
				Print("JaltaTra eval budget: flatten failed on " + acct.Name + ": " + ex.Message);
			}
		}

		private static string BudgetMeterLine(string title, double pctUsed, double limitDollars)
		{
			// The clamp keeps the bar at ten characters for any input percentage.
			pctUsed = Math.Max(0, Math.Min(100, pctUsed));
			// Math.Round rounds halves to even. For example, 34% gives 3 cells ("[###-------]"),
			// and 45% gives 4.5, which rounds to 4.
			int filled = (int)Math.Round(pctUsed / 10.0);
			if (filled > 10)
				filled = 10;
			string bar = "[" + new string('#', filled) + new string('-', 10 - filled) + "]";
			return title + "  " + bar + "  " + pctUsed.ToString("F0") + "% of " + limitDollars.ToString("C");
		}

		private Account ResolveBudgetAccount()
		{
			if (string.IsNullOrWhiteSpace(BudgetAccountName))
				return null;
			// Returns the first account whose name matches exactly, or null if none is connected
			// under that name.
			foreach (Account a in Account.All)
			{
				if (a != null && a.Name == BudgetAccountName)
					return a;
			}
			return null;
		}
	}
}
