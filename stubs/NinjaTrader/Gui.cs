// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): the chart, font and Chart Trader
// pieces the indicators touch. Real WPF controls; no chart is drawn.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using SharpDX.DirectWrite;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Solid, DashDot }

	public static class DependencyObjectExtensions
	{
		/// <summary>The first element of that name in the logical tree below this one.</summary>
		public static DependencyObject FindFirst(this DependencyObject root, string name)
		{
			return LogicalTreeHelper.FindLogicalNode(root, name);
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont
	{
		public SimpleFont(string family, int size)
		{
			Family = family;
			Size = size;
		}

		public string Family { get; }
		public int Size { get; }

		public TextFormat ToDirectWriteTextFormat()
		{
			return new TextFormat(Core.Globals.DirectWriteFactory, Family, Size);
		}
	}

	/// <summary>Chart Trader's account box.</summary>
	public class AccountSelector : Control
	{
		private string desiredAccount;

		public Account SelectedAccount { get; set; }

		/// <summary>Setting a name selects that account from Account.All.</summary>
		public string DesiredAccount
		{
			get { return desiredAccount; }
			set
			{
				desiredAccount = value;
				lock (Account.All)
					SelectedAccount = Account.All.FirstOrDefault(a => a.Name == value) ?? SelectedAccount;
			}
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification { Right }

	public class ChartControl : Control
	{
		public ChartControlProperties Properties { get; } = new ChartControlProperties();
	}

	public class ChartControlProperties
	{
		public SimpleFont LabelFont { get; set; } = new SimpleFont("Arial", 12);
	}

	public class ChartScale
	{
	}

	public class ChartPanel
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
	}

	public class ChartBars
	{
		public Bars Bars { get; set; }
	}
}
