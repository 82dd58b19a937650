// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): the NinjaScript base the indicators
// build on. The host (or the example that plays its part) sets the state, gives the bars and runs
// OnBarUpdate one bar of one series at a time; Print writes the Output window to standard output.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Historical, Realtime, Terminated }

	public enum Calculate { OnBarClose }

	public enum MaximumBarsLookBack { Infinite }

	public enum Priority { Low, Medium, High }

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NinjaScriptPropertyAttribute : Attribute
	{
	}

	public interface ISeries<T>
	{
		T this[int barsAgo] { get; }
	}

	/// <summary>One value per bar of the owner's primary bars, by bars-ago; unset slots read as default.</summary>
	public class Series<T> : ISeries<T>
	{
		private readonly NinjaScriptBase owner;
		private readonly List<T> values = new List<T>();

		public Series(NinjaScriptBase owner, MaximumBarsLookBack maximumBarsLookBack)
		{
			this.owner = owner;
		}

		public T this[int barsAgo]
		{
			get
			{
				int index = owner.BarsArray[0].CurrentBar - barsAgo;
				return index >= 0 && index < values.Count ? values[index] : default(T);
			}
			set
			{
				int index = owner.BarsArray[0].CurrentBar - barsAgo;
				while (values.Count <= index)
					values.Add(default(T));
				values[index] = value;
			}
		}
	}

	/// <summary>A price or time of one bars series, by bars-ago from that series' bar in progress.</summary>
	public sealed class BarsSeries<T> : ISeries<T>
	{
		private readonly Func<Bars> bars;
		private readonly Func<Bars, int, T> read;

		public BarsSeries(Func<Bars> bars, Func<Bars, int, T> read)
		{
			this.bars = bars;
			this.read = read;
		}

		public T this[int barsAgo]
		{
			get
			{
				Bars b = bars();
				return read(b, b.CurrentBar - barsAgo);
			}
		}
	}

	public class Plot
	{
		public string Name { get; set; }
		public Brush Brush { get; set; }
		public float Width { get; set; }
	}

	/// <summary>Lists the names of the accounts in Account.All.</summary>
	public class AccountNameConverter : TypeConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			lock (Account.All)
				return new StandardValuesCollection(Account.All.Select(a => a.Name).ToList());
		}
	}

	public abstract class NinjaScriptBase : DispatcherObject
	{
		private readonly Dictionary<string, DrawingTool> drawObjects = new Dictionary<string, DrawingTool>();

		protected NinjaScriptBase()
		{
			Open = new BarsSeries<double>(() => Bars, (b, i) => b.GetOpen(i));
			High = new BarsSeries<double>(() => Bars, (b, i) => b.GetHigh(i));
			Low = new BarsSeries<double>(() => Bars, (b, i) => b.GetLow(i));
			Close = new BarsSeries<double>(() => Bars, (b, i) => b.GetClose(i));
			Volume = new BarsSeries<double>(() => Bars, (b, i) => b.GetVolume(i));
			Time = new BarsSeries<DateTime>(() => Bars, (b, i) => b.GetTime(i));
		}

		/// <summary>HHmmss as one number, e.g. 9:30:05 gives 93005.</summary>
		public static int ToTime(DateTime time)
		{
			return time.Hour * 10000 + time.Minute * 100 + time.Second;
		}

		public State State { get; private set; }
		public Bars[] BarsArray { get; private set; } = new Bars[0];
		public int BarsInProgress { get; private set; }
		public int[] CurrentBars => BarsArray.Select(b => b.CurrentBar).ToArray();
		public int CurrentBar => Bars.CurrentBar;
		public Bars Bars => BarsArray[BarsInProgress];
		public BarsPeriod BarsPeriod => Bars.BarsPeriod;
		public Instrument Instrument => Bars.Instrument;
		public double TickSize => Instrument.MasterInstrument.TickSize;
		public ISeries<double> Open { get; }
		public ISeries<double> High { get; }
		public ISeries<double> Low { get; }
		public ISeries<double> Close { get; }
		public ISeries<double> Volume { get; }
		public ISeries<DateTime> Time { get; }

		/// <summary>The close of each bars series, read at that series' bar in progress.</summary>
		public ISeries<double>[] Closes =>
			BarsArray.Select(b => (ISeries<double>)new BarsSeries<double>(() => b, (x, i) => x.GetClose(i))).ToArray();

		/// <summary>What the script has drawn, by tag.</summary>
		public IReadOnlyDictionary<string, DrawingTool> DrawObjects => drawObjects;

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		/// <summary>Host side: moves the script to a state and lets it react.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>Host side: adds a bars series (the first is the primary).</summary>
		public void AddBars(Bars bars)
		{
			BarsArray = BarsArray.Concat(new[] { bars }).ToArray();
		}

		/// <summary>Host side: makes the next bar of one series the bar in progress and runs OnBarUpdate for it.</summary>
		public void RunBarUpdate(int barsInProgress)
		{
			BarsInProgress = barsInProgress;
			BarsArray[barsInProgress].CurrentBar++;
			OnBarUpdate();
		}

		public void Print(string message)
		{
			Console.WriteLine(message);
		}

		public void RemoveDrawObject(string tag)
		{
			drawObjects.Remove(tag);
		}

		internal void SetDrawObject(DrawingTool drawingTool)
		{
			drawObjects[drawingTool.Tag] = drawingTool;
		}
	}
}
