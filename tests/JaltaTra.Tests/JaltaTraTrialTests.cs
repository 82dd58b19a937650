/*
 * Checks the trial gate against files in a throwaway user data folder. The constructor points
 * Globals.UserDataDir at a new temporary folder, and Dispose deletes it. Each test seeds the pack
 * folder under it with nothing, a legacy start file, a corrupt state file or an unlock file. It
 * then reads the gate's verdict and its days-remaining count.
 */
using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.JaltaTra;
using Xunit;

namespace JaltaTra.Tests
{
	/// <summary>
	/// The trial gate's rules, which every indicator's bar update rests on. Each test points
	/// Globals.UserDataDir at a new folder of its own; xunit runs the tests of one class one at a time.
	/// </summary>
	public class JaltaTraTrialTests : IDisposable
	{
		/// <summary>
		/// Xunit makes a new class instance for each test, so the Guid, written as 32 hex digits
		/// with no dashes, gives every test its own folder.
		/// </summary>
		private readonly string userDataDir = Path.Combine(Path.GetTempPath(), "JaltaTraTests_" + Guid.NewGuid().ToString("N"));
		private string PackDir => Path.Combine(userDataDir, "JaltaTra");
		private string StatePath => Path.Combine(PackDir, "fp_sync_state.dat");

		public JaltaTraTrialTests()
		{
			Globals.UserDataDir = userDataDir;
		}

		public void Dispose()
		{
			// Tests that never touch the folder leave it uncreated, so the check avoids a throw.
			if (Directory.Exists(userDataDir))
				Directory.Delete(userDataDir, true);
		}

		[Fact]
		public void FreshFolderCountsDownWithoutStartingUntilFirstAccessStartsTheTrial()
		{
			// Asking for the days remaining alone creates nothing on disk.
			Assert.Equal(7, JaltaTraTrial.GetTrialDaysRemainingApprox());
			Assert.False(Directory.Exists(PackDir));

			// The first access check writes the state file, and the count stays at the full 7
			// days.
			Assert.False(JaltaTraTrial.IsAccessBlocked(null));
			Assert.True(File.Exists(StatePath));
			Assert.Equal(7, JaltaTraTrial.GetTrialDaysRemainingApprox());
		}

		[Fact]
		public void LegacyStartEightDaysAgoIsMigratedAndBlocks()
		{
			Directory.CreateDirectory(PackDir);
			string legacy = Path.Combine(PackDir, "trial_start_utc.txt");
			// The legacy file holds UTC ticks 8 days back, past a 7-day trial, so access is
			// blocked and the count stops at 0 rather than going negative.
			File.WriteAllText(legacy, DateTime.UtcNow.AddDays(-8).Ticks.ToString());

			Assert.True(JaltaTraTrial.IsAccessBlocked(null));
			Assert.False(File.Exists(legacy));
			Assert.True(File.Exists(StatePath));
			Assert.Equal(0, JaltaTraTrial.GetTrialDaysRemainingApprox());
		}

		[Fact]
		public void UnreadableStateRestartsTheTrial()
		{
			Directory.CreateDirectory(PackDir);
			File.WriteAllText(StatePath, "not a trial state");

			Assert.False(JaltaTraTrial.IsAccessBlocked(null));
			Assert.Equal(7, JaltaTraTrial.GetTrialDaysRemainingApprox());
		}

		[Fact]
		public void BadlySignedUnlockIsInvalidAndLeavesTheTrialInCharge()
		{
			Assert.False(JaltaTraTrial.HasInvalidUnlockFile());

			Directory.CreateDirectory(PackDir);
			// The unlock file has three lines: a header token, this machine's id and a base64
			// block of 256 bytes. The id matches, so only the signature check can fail.
			File.WriteAllText(Path.Combine(PackDir, "unlock"),
				"JALTATRA2\n" + UserEntitlement.MachineId + "\n" + Convert.ToBase64String(new byte[256]) + "\n");

			Assert.True(JaltaTraTrial.HasInvalidUnlockFile());
			Assert.False(JaltaTraTrial.HasUnlockFileButWrongMachine());
			Assert.False(JaltaTraTrial.IsMachineLicensed());
			Assert.False(JaltaTraTrial.IsAccessBlocked(null));
			Assert.Equal(7, JaltaTraTrial.GetTrialDaysRemainingApprox());
		}

		[Fact]
		public void HudCornerIndexMapsFiveCornersAndFallsBackToTopLeft()
		{
			Assert.Equal(TextPosition.TopLeft, JaltaTraTrial.MapHudCornerIndex(0));
			Assert.Equal(TextPosition.TopRight, JaltaTraTrial.MapHudCornerIndex(1));
			Assert.Equal(TextPosition.BottomLeft, JaltaTraTrial.MapHudCornerIndex(2));
			Assert.Equal(TextPosition.BottomRight, JaltaTraTrial.MapHudCornerIndex(3));
			Assert.Equal(TextPosition.Center, JaltaTraTrial.MapHudCornerIndex(4));
			// The out-of-range values 5 and -1 both fall back to TopLeft.
			Assert.Equal(TextPosition.TopLeft, JaltaTraTrial.MapHudCornerIndex(5));
			Assert.Equal(TextPosition.TopLeft, JaltaTraTrial.MapHudCornerIndex(-1));
		}
	}
}
