// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): the NinjaTrader.Core members that the indicators call.
using System;
using System.IO;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static SharpDX.DirectWrite.Factory directWriteFactory;

		/// <summary>The user's NinjaTrader folder; the trial gate keeps its state in JaltaTra below it.</summary>
		public static string UserDataDir { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

		/// <summary>The host's install folder: here, the folder of the running program.</summary>
		public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>The DirectWrite factory for chart text, made on first use.</summary>
		public static SharpDX.DirectWrite.Factory DirectWriteFactory =>
			directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory());
	}
}

namespace NinjaTrader.Core.FloatingPoint
{
}
