// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): the Draw methods the indicators
// call. Each keeps what it was given in one DrawingTool, stored on its owner by tag (replacing the
// object of the same tag), with bars-ago anchors turned into bar indexes; no chart renders them.
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public enum TextPosition { TopLeft, TopRight, BottomLeft, BottomRight, Center }

	public class DrawingTool
	{
		public string Tag { get; set; }
		public string Kind { get; set; }
		public bool IsAutoScale { get; set; }
		public string Text { get; set; }
		public TextPosition TextPosition { get; set; }
		public TextAlignment TextAlignment { get; set; }
		public SimpleFont Font { get; set; }
		public int StartBar { get; set; }
		public double StartY { get; set; }
		public int EndBar { get; set; }
		public double EndY { get; set; }
		public int YPixelOffset { get; set; }
		public Brush Brush { get; set; }
		public Brush OutlineBrush { get; set; }
		public Brush AreaBrush { get; set; }
		public int AreaOpacity { get; set; }
		public DashStyleHelper DashStyle { get; set; }
		public int Width { get; set; }
	}

	public static class Draw
	{
		private static DrawingTool Keep(NinjaScriptBase owner, DrawingTool drawingTool)
		{
			owner.SetDrawObject(drawingTool);
			return drawingTool;
		}

		/// <summary>
		/// Every method here returns a plain DrawingTool told apart by its Kind string, whereas
		/// NinjaTrader returns the specific tool type, such as TextFixed, Text, Rectangle, Dot or
		/// Line.
		/// </summary>
		public static DrawingTool TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition,
			Brush textBrush, SimpleFont font, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new DrawingTool
			{
				Tag = tag, Kind = "TextFixed", Text = text, TextPosition = textPosition, Brush = textBrush, Font = font,
				OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity
			});
		}

		public static DrawingTool Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo,
			double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush,
			Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new DrawingTool
			{
				Tag = tag, Kind = "Text", IsAutoScale = isAutoScale, Text = text, StartBar = owner.CurrentBar - barsAgo,
				StartY = y, YPixelOffset = yPixelOffset, Brush = textBrush, Font = font, TextAlignment = alignment,
				OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity
			});
		}

		public static DrawingTool Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo,
			double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new DrawingTool
			{
				Tag = tag, Kind = "Rectangle", IsAutoScale = isAutoScale, StartBar = owner.CurrentBar - startBarsAgo,
				StartY = startY, EndBar = owner.CurrentBar - endBarsAgo, EndY = endY, Brush = brush,
				AreaBrush = areaBrush, AreaOpacity = areaOpacity
			});
		}

		public static DrawingTool Dot(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{
			return Keep(owner, new DrawingTool
			{
				Tag = tag, Kind = "Dot", IsAutoScale = isAutoScale, StartBar = owner.CurrentBar - barsAgo, StartY = y,
				Brush = brush
			});
		}

		public static DrawingTool Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo,
			double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{
			return Keep(owner, new DrawingTool
			{
				Tag = tag, Kind = "Line", IsAutoScale = isAutoScale, StartBar = owner.CurrentBar - startBarsAgo,
				StartY = startY, EndBar = owner.CurrentBar - endBarsAgo, EndY = endY, Brush = brush,
				DashStyle = dashStyle, Width = width
			});
		}
	}
}
