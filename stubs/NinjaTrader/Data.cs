// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): bars as the indicators read them.
// The host fills them and moves CurrentBar as it hands each bar to the indicator.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType { Minute }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
	}

	public class Bars
	{
		private readonly List<Bar> bars = new List<Bar>();

		public Bars(Instrument instrument, BarsPeriod barsPeriod)
		{
			Instrument = instrument;
			BarsPeriod = barsPeriod;
		}

		public Instrument Instrument { get; }
		public BarsPeriod BarsPeriod { get; }
		public int Count => bars.Count;

		/// <summary>Index of the bar in progress; -1 before the first.</summary>
		public int CurrentBar { get; set; } = -1;

		public bool IsFirstBarOfSession => bars[CurrentBar].IsFirstBarOfSession;

		/// <summary>Host side: appends a bar.</summary>
		public void Add(DateTime time, double open, double high, double low, double close, double volume, bool isFirstBarOfSession)
		{
			bars.Add(new Bar
			{
				Time = time, Open = open, High = high, Low = low, Close = close, Volume = volume,
				IsFirstBarOfSession = isFirstBarOfSession
			});
		}

		public DateTime GetTime(int index) => bars[index].Time;
		public double GetOpen(int index) => bars[index].Open;
		public double GetHigh(int index) => bars[index].High;
		public double GetLow(int index) => bars[index].Low;
		public double GetClose(int index) => bars[index].Close;
		public double GetVolume(int index) => bars[index].Volume;

		private sealed class Bar
		{
			public DateTime Time;
			public double Open, High, Low, Close, Volume;
			public bool IsFirstBarOfSession;
		}
	}
}
