// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): the Indicator base class. Plots,
// added data series, alerts (the Alerts window: standard output) and the chart members; no chart
// is rendered, so the chart members stay null or empty until a host sets them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators
{
	public class Indicator : NinjaScriptBase
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DrawHorizontalGridLines { get; set; }
		public bool DrawVerticalGridLines { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public ScaleJustification ScaleJustification { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public int BarsRequiredToPlot { get; set; }

		public virtual string DisplayName => Name;

		public Plot[] Plots { get; private set; } = new Plot[0];
		public Series<double>[] Values { get; private set; } = new Series<double>[0];
		public Series<Brush>[] PlotBrushes { get; private set; } = new Series<Brush>[0];

		public ChartControl ChartControl { get; set; }
		public ChartBars ChartBars { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
		public bool IsInHitTest { get; set; }
		public List<UIElement> UserControlCollection { get; } = new List<UIElement>();

		protected void AddPlot(Brush brush, string name)
		{
			Plots = Plots.Concat(new[] { new Plot { Name = name, Brush = brush, Width = 1f } }).ToArray();
			Values = Values.Concat(new[] { new Series<double>(this, MaximumBarsLookBack.Infinite) }).ToArray();
			PlotBrushes = PlotBrushes.Concat(new[] { new Series<Brush>(this, MaximumBarsLookBack.Infinite) }).ToArray();
		}

		/// <summary>Adds a series for that instrument, named by its full name; the host fills its bars.</summary>
		protected void AddDataSeries(string instrumentFullName, BarsPeriodType barsPeriodType, int barsPeriodValue)
		{
			Instrument instrument = new Instrument
			{
				FullName = instrumentFullName,
				MasterInstrument = new MasterInstrument { Name = instrumentFullName.Split(' ')[0] }
			};
			AddBars(new Bars(instrument, new BarsPeriod { BarsPeriodType = barsPeriodType, Value = barsPeriodValue }));
		}

		protected void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds,
			Brush backBrush, Brush foreBrush)
		{
			Console.WriteLine("Alert (" + priority + ") " + id + ": " + message);
		}

		/// <summary>Draws on the chart; with no chart renderer here, nothing.</summary>
		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}
	}
}
