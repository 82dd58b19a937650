/*
 * Loads one indicator type, found by its exact class name in the assembly that defines Indicator,
 * and runs it through the NinjaTrader state sequence on bars read from CSV files. Then it prints
 * what the indicator drew, every account's positions and each plot's last value. Main builds the
 * accounts, the chart window and the series first. It feeds every bar of every series in one
 * time-ordered list, and switches to Realtime just before the last primary bar. RunDispatcher
 * follows each step so that work the indicator queued on the WPF dispatcher finishes before the
 * next event. Exit code 2 means a wrong argument count, 1 an unknown indicator or a missing file,
 * and 0 success.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.JaltaTra;

namespace Replay
{
	/// <summary>
	/// Does NinjaTrader's part for one indicator of the pack: accounts, a chart window, the
	/// indicator's states, every bar in time order, the account events its jobs need, and what it
	/// drew and plotted at the end.
	/// Usage: Replay &lt;IndicatorName&gt; &lt;bars.csv&gt; [&lt;secondary.csv&gt;]
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// WPF windows and controls must be created on a single-threaded apartment thread, so
		/// without this attribute the Window below throws.
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			if (args.Length < 2 || args.Length > 3)
			{
				Console.Error.WriteLine("usage: Replay <IndicatorName> <bars.csv> [<secondary.csv>]");
				return 2;
			}
			Type type = typeof(Indicator).Assembly.GetTypes()
				.FirstOrDefault(t => t.IsSubclassOf(typeof(Indicator)) && t.Name == args[0]);
			if (type == null)
			{
				Console.Error.WriteLine("no indicator named " + args[0]);
				return 1;
			}
			// Skip(1) checks the bars file and, when given, the secondary file, and reports the
			// first one that does not exist.
			string missing = args.Skip(1).FirstOrDefault(path => !File.Exists(path));
			if (missing != null)
			{
				Console.Error.WriteLine("no such file: " + missing);
				return 1;
			}

			Account sim101 = new Account("Sim101");
			sim101.SetValue(AccountItem.NetLiquidation, 50000.0);
			Account follower1 = new Account("Follower1");
			Account follower2 = new Account("Follower2");
			Account.All.AddRange(new[] { sim101, follower1, follower2 });

			// One tick of 0.25 points at 2.0 per point is worth 0.5 per contract.
			Instrument instrument = new Instrument
			{
				FullName = "MNQ MAR27",
				MasterInstrument = new MasterInstrument { Name = "MNQ", TickSize = 0.25, PointValue = 2.0 }
			};

			ChartControl chartControl = new ChartControl();
			AccountSelector accountSelector = new AccountSelector { Name = "ChartTraderControlAccountSelector" };
			StackPanel chartContent = new StackPanel();
			chartContent.Children.Add(chartControl);
			chartContent.Children.Add(accountSelector);
			Window chartWindow = new Window { Title = "Chart", Content = chartContent };
			chartWindow.Show();

			Indicator indicator = (Indicator)Activator.CreateInstance(type);
			indicator.ChartControl = chartControl;
			// The property assignments come after SetDefaults, so the defaults it sets cannot
			// overwrite them.
			indicator.SetState(State.SetDefaults);
			if (indicator is JaltaTraEvalRuleBudgetPanel panel)
			{
				panel.BudgetAccountName = "Sim101";
				panel.MaxDailyLossLockout = true;
				panel.FlattenLinkedAccountOnDailyLockout = true;
			}
			JaltaTraAccountRotator rotator = indicator as JaltaTraAccountRotator;
			if (rotator != null)
			{
				rotator.Accountname_1 = "Follower1";
				rotator.Accountname_2 = "Follower2";
			}

			Bars primary = new Bars(instrument, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 });
			LoadBars(primary, args[1]);
			indicator.AddBars(primary);
			indicator.SetState(State.Configure);
			// Series 1 and up are filled only after Configure, and every one of them gets the same
			// secondary file; with two arguments they stay empty.
			for (int i = 1; i < indicator.BarsArray.Length && args.Length == 3; i++)
				LoadBars(indicator.BarsArray[i], args[2]);
			indicator.SetState(State.DataLoaded);
			indicator.SetState(State.Historical);
			RunDispatcher();

			// Every bar of every series in time order; a secondary bar goes before the primary bar of the same time.
			var steps = Enumerable.Range(0, indicator.BarsArray.Length)
				.SelectMany(s => Enumerable.Range(0, indicator.BarsArray[s].Count)
					.Select(i => new { Series = s, Time = indicator.BarsArray[s].GetTime(i) }))
				.OrderBy(step => step.Time).ThenBy(step => step.Series == 0 ? 1 : 0)
				.ToList();
			// This is an index into the merged list, not a bar index; with no primary bars it is
			// -1, so the realtime block never runs.
			int lastPrimaryStep = steps.FindLastIndex(step => step.Series == 0);
			// OrderBy is stable, so each series keeps its own bar order; a secondary bar at 09:31
			// has key 0 and the primary bar at 09:31 has key 1, so the secondary one runs first.
			for (int i = 0; i < steps.Count; i++)
			{
				if (i == lastPrimaryStep)
				{
					// Sim101 holds a position on the chart instrument and books a loss past the panel's
					// max daily loss; then the last bar comes in realtime.
					sim101.UpdatePosition(instrument, MarketPosition.Long, 1, primary.GetClose(primary.Count - 2));
					// The two values stay consistent: 50000 starting net liquidation minus 2000
					// realized loss gives 48000.
					sim101.SetValue(AccountItem.RealizedProfitLoss, -2000.0);
					sim101.SetValue(AccountItem.NetLiquidation, 48000.0);
					// Secondary bars of the same time as the last primary bar have already run
					// historically, while later ones run in Realtime.
					indicator.SetState(State.Realtime);
					RunDispatcher();
				}
				indicator.RunBarUpdate(steps[i].Series);
				RunDispatcher();
			}

			// The rotator flow runs after all bars and uses the last primary close as the
			// follower's fill price.
			if (rotator != null)
				RunRotatorFlow(rotator, sim101, follower1, instrument, primary.GetClose(primary.Count - 1));

			indicator.SetState(State.Terminated);
			RunDispatcher();
			chartWindow.Close();

			Console.WriteLine();
			Console.WriteLine("Drawn objects:");
			// The ordinal sort by tag keeps the output in the same order from run to run, whatever
			// order the dictionary holds.
			foreach (DrawingTool drawn in indicator.DrawObjects.Values.OrderBy(d => d.Tag, StringComparer.Ordinal))
			{
				// TextFixed has no anchor, so its corner is printed, while Rectangle and Line
				// print both ends and Text and Dot print only their start.
				string where = drawn.Kind == "TextFixed" ? drawn.TextPosition.ToString()
					: "bar " + drawn.StartBar + " @ " + drawn.StartY.ToString("F2")
					  + (drawn.Kind == "Rectangle" || drawn.Kind == "Line" ? " to bar " + drawn.EndBar + " @ " + drawn.EndY.ToString("F2") : "");
				Console.WriteLine(drawn.Tag + " (" + drawn.Kind + ", " + where + ")"
					+ (drawn.Text == null ? "" : ":\n    " + drawn.Text.TrimEnd().Replace("\n", "\n    ")));
			}
			Console.WriteLine("Positions:");
			foreach (Position position in Account.All.SelectMany(a => a.Positions))
				Console.WriteLine(position.Account.Name + " " + position.Instrument.FullName + ": " + position.MarketPosition + " " + position.Quantity);
			Console.WriteLine("Plots (last value):");
			for (int p = 0; p < indicator.Plots.Length; p++)
				Console.WriteLine(indicator.Plots[p].Name + " = " + indicator.Values[p][0].ToString("F2"));
			return 0;
		}

		/// <summary>Turns the rotator on, copies one master order, and lets the active follower lose.</summary>
		private static void RunRotatorFlow(JaltaTraAccountRotator rotator, Account master, Account follower1, Instrument instrument, double price)
		{
			// The first Button in any Grid of the collection is taken as the toggle; First throws
			// if there is none.
			Button toggle = rotator.UserControlCollection.OfType<Grid>().SelectMany(g => g.Children.OfType<Button>()).First();
			// Raising ClickEvent runs the button's Click handlers just as a mouse click would.
			toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
			RunDispatcher();

			Order entry = master.CreateOrder(instrument, OrderAction.Buy, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
				1, 0.0, 0.0, string.Empty, "Entry", DateTime.MaxValue, null);
			master.Submit(new[] { entry });
			RunDispatcher();

			follower1.UpdatePosition(instrument, MarketPosition.Long, 1, price);
			RunDispatcher();
			// The loss is booked before the flat update, so handlers that see the position close
			// already read -50.
			follower1.SetValue(AccountItem.RealizedProfitLoss, -50.0);
			follower1.UpdatePosition(instrument, MarketPosition.Flat, 0, 0.0);
			RunDispatcher();

			// Every account except the master is listed, so the output shows which follower got
			// the copied order and which did not.
			foreach (Account follower in Account.All.Where(a => a != master))
				Console.WriteLine("Orders received by " + follower.Name + ": "
					+ string.Join(", ", follower.Orders.Select(o => o.Name + " " + o.OrderAction + " " + o.Quantity + " " + o.OrderType + " " + o.OrderState)));
			Console.WriteLine("Follower dropdown: " + string.Join(", ",
				new RotatorFollowerAccountNameConverter().GetStandardValues(new DialogContext(rotator)).Cast<string>()));
		}

		/// <summary>Reads "yyyy-MM-dd HH:mm:ss,open,high,low,close,volume" lines; the first bar of each date opens a session.</summary>
		private static void LoadBars(Bars bars, string path)
		{
			// MinValue differs from every parsed date, so the first line always opens a session.
			DateTime lastDate = DateTime.MinValue;
			// Blank lines are skipped, and any other malformed line throws: a bad time or number
			// gives a FormatException and too few fields an index error.
			foreach (string line in File.ReadLines(path).Where(l => l.Trim().Length > 0))
			{
				string[] f = line.Split(',');
				DateTime time = DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				double[] v = f.Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
				// A bar at 23:59 followed by one at 00:00 has a new date, so the 00:00 bar opens a
				// session; the file is assumed to be in time order.
				bars.Add(time, v[0], v[1], v[2], v[3], v[4], time.Date != lastDate);
				lastDate = time.Date;
			}
		}

		/// <summary>Lets the WPF dispatcher run everything the indicator queued, idle work included.</summary>
		private static void RunDispatcher()
		{
			DispatcherFrame frame = new DispatcherFrame();
			// SystemIdle is below every normal and idle priority, so all queued work runs first,
			// including work queued by those handlers, before this callback ends the frame.
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => frame.Continue = false));
			// PushFrame pumps messages and blocks until Continue becomes false.
			Dispatcher.PushFrame(frame);
		}

		/// <summary>The property grid's context: which indicator the dropdown belongs to.</summary>
		private sealed class DialogContext : ITypeDescriptorContext
		{
			public DialogContext(object instance)
			{
				Instance = instance;
			}

			/// <summary>
			/// Only Instance carries data; the other members return null or true, or do nothing.
			/// </summary>
			public object Instance { get; }
			public IContainer Container => null;
			public PropertyDescriptor PropertyDescriptor => null;
			public bool OnComponentChanging() => true;
			public void OnComponentChanged() { }
			public object GetService(Type serviceType) => null;
		}
	}
}
