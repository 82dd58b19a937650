/*
 * Decides whether the pack's indicators may draw. A machine counts as licensed when a three-line
 * unlock file carries an RSA-SHA256 signature over a machine id, that signature verifies against
 * the embedded public key, and the signed id equals the platform's current machine id. Otherwise a
 * trial runs for TrialDays from the first time access is checked. The trial start is stored as
 * masked, Base64-encoded ticks in a state file, and a plain-ticks legacy file is migrated when it
 * is first read. All state-file work is serialized by FileLock, and DrawExpiredNoticeIfNeeded
 * chooses which of three messages to show once access is blocked.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
	/// <summary>
	/// Trial expires 7 days after first use, then indicators stop drawing.
	/// Per-machine unlock: server-signed <c>JALTATRA2</c> file under JaltaTra\\unlock; machine id from UserEntitlement.MachineId (NT 8.1.1+).
	/// </summary>
	internal static class JaltaTraTrial
	{
		/// <summary>
		/// Used both as the expiry offset added to the trial start and as the countdown's fallback
		/// when no start can be read.
		/// </summary>
		internal const int TrialDays = 7;
		/// <summary>First line of signed unlocks; second line machine id; third Base64 RSA-SHA256 signature.</summary>
		private const string UnlockFormatMarker = "JALTATRA2";
		/// <summary>RSA public key (2048-bit): server signs with the matching private key only. Modulus and exponent Base64url (no padding).</summary>
		private const string UnlockPublicKeyModulusB64Url =
			"uSEsEwoBqVSmkv4PTv-xZnJUU1Lt6EW4l8RTZRu6sNUq6stVX0a_5fJ8MqphR2hrdLkTrXlruc5n__aSAwf_6XPmQr_shrt0ArToKxJr5orStGEY4vHmseL7FmD1zG-jq0VwJsVZM5jUiOFPPXaRPPkt5EWZJCUp5aUsSbHZ27RyJH_zRPp3mV-iVDd7xknqiaEcWdzAZ7IxDHG7EtHTDbVqbK_hpffLvkoHnAa6Gr-ugSes05KPHyISjIRQA8-w9UivKvSyvnxSxeKw8Vytn2ch33z6AHMR6H1Dkg9Qe0WYolQZRWa0uwWnpB6p412hOFcom6RqF3clZdIPCxBLJQ";
		private const string UnlockPublicKeyExponentB64Url = "AQAB";
		/// <summary>
		/// Static, so it serializes state-file reads, writes and migration, plus the print throttle
		/// timestamp, across every indicator instance in the process.
		/// </summary>
		private static readonly object FileLock = new object();
		/// <summary>XOR mask applied to the stored trial-start ticks.</summary>
		private const long SyncStateXor = -4325241374489967249L;
		/// <summary>
		/// MinValue means nothing has been printed yet in this process, so the first eligible call
		/// always prints.
		/// </summary>
		private static DateTime lastTrialDaysPrintUtc = DateTime.MinValue;

		private static string PackDirectory =>
			Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "JaltaTra");

		private static string SyncStatePath =>
			Path.Combine(PackDirectory, "fp_sync_state.dat");

		private static string LegacyTrialStartPath =>
			Path.Combine(PackDirectory, "trial_start_utc.txt");

		private static string UnlockPath =>
			Path.Combine(PackDirectory, "unlock");

		/// <summary>
		/// Callers treat the empty result as unlicensed. Blank values and any exception from the
		/// property both collapse to empty.
		/// </summary>
		internal static string GetMachineIdForLicense()
		{
			try
			{
				string v = NinjaTrader.Cbi.UserEntitlement.MachineId;
				return string.IsNullOrWhiteSpace(v) ? string.Empty : v.Trim();
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Maps '-' and '_' back to '+' and '/' and restores padding from the length mod 4. For
		/// example, a 6-character input gets "==" to reach 8, while "AQAB" (length 4) needs none. A
		/// length of 1 mod 4 is left for Convert to reject.
		/// </summary>
		private static byte[] Base64UrlDecode(string s)
		{
			if (string.IsNullOrEmpty(s))
				return Array.Empty<byte>();
			string b64 = s.Replace('-', '+').Replace('_', '/');
			switch (b64.Length % 4)
			{
				case 2: b64 += "=="; break;
				case 3: b64 += "="; break;
			}
			return Convert.FromBase64String(b64);
		}

		/// <summary>
		/// The caller owns and disposes the returned provider, as VerifySignature does with its
		/// using block.
		/// </summary>
		private static RSACryptoServiceProvider BuildRsaFromEmbeddedPublicKey()
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(new RSAParameters
			{
				Modulus = Base64UrlDecode(UnlockPublicKeyModulusB64Url),
				Exponent = Base64UrlDecode(UnlockPublicKeyExponentB64Url)
			});
			return rsa;
		}

		/// <summary>
		/// The signature covers only the UTF-8 bytes of the trimmed machine-id line, hashed with
		/// SHA-256. Verification goes through RSACryptoServiceProvider.VerifyHash with the SHA-256
		/// OID. Empty inputs and any cryptographic exception both yield false.
		/// </summary>
		private static bool VerifySignature(string machineIdLine, byte[] signature)
		{
			if (string.IsNullOrEmpty(machineIdLine) || signature == null || signature.Length == 0)
				return false;
			try
			{
				byte[] hash;
				string oid;
				using (SHA256 sha = SHA256.Create())
					hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineIdLine));
				// If the name lookup returns null, the literal SHA-256 algorithm OID is used
				// instead.
				oid = CryptoConfig.MapNameToOID("SHA256") ?? "2.16.840.1.101.3.4.2.1";
				using (RSACryptoServiceProvider rsa = BuildRsaFromEmbeddedPublicKey())
					return rsa.VerifyHash(hash, oid, signature);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>True only when unlock file has valid RSA signature for this machine id.</summary>
		private static bool TryGetSignedMachineId(out string machineId)
		{
			machineId = null;
			try
			{
				if (!File.Exists(UnlockPath))
					return false;
				string raw = File.ReadAllText(UnlockPath, Encoding.UTF8).Trim();
				if (string.IsNullOrEmpty(raw))
					return false;
				string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				if (lines.Length < 3)
					return false;
				if (!string.Equals(lines[0].Trim(), UnlockFormatMarker, StringComparison.Ordinal))
					return false;
				string mid = lines[1].Trim();
				if (string.IsNullOrEmpty(mid))
					return false;
				byte[] sig;
				try
				{
					sig = Convert.FromBase64String(lines[2].Trim());
				}
				catch
				{
					return false;
				}
				if (!VerifySignature(mid, sig))
					return false;
				machineId = mid;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Requires an exact ordinal, case-sensitive match between the signed id and the current
		/// id. An empty current id never matches, even when the signed file is valid.
		/// </summary>
		internal static bool IsMachineLicensed()
		{
			string signedMid;
			if (!TryGetSignedMachineId(out signedMid))
				return false;
			string mid = GetMachineIdForLicense();
			if (string.IsNullOrEmpty(mid))
				return false;
			return string.Equals(signedMid, mid, StringComparison.Ordinal);
		}

		/// <summary>
		/// True only for a correctly signed file whose id differs from a non-empty current id.
		/// Unsigned or malformed files return false here and are reported by HasInvalidUnlockFile.
		/// </summary>
		internal static bool HasUnlockFileButWrongMachine()
		{
			try
			{
				if (!File.Exists(UnlockPath))
					return false;
				string signedMid;
				if (TryGetSignedMachineId(out signedMid))
				{
					string mid = GetMachineIdForLicense();
					return !string.IsNullOrEmpty(mid)
						&& !string.Equals(signedMid, mid, StringComparison.Ordinal);
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		internal static bool HasInvalidUnlockFile()
		{
			try
			{
				if (!File.Exists(UnlockPath))
					return false;
				// This is true for format or signature failures, and also for a valid signed file
				// when the current machine id is empty, because neither of the other two checks
				// succeeds in that case.
				return !IsMachineLicensed() && !HasUnlockFileButWrongMachine();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// XOR with the mask, then the 8 bytes in machine byte order go to Base64, giving 12
		/// characters. XOR is its own inverse, so TryDecodeSyncState applies the same mask to
		/// recover the ticks.
		/// </summary>
		private static string EncodeSyncState(long ticks)
		{
			return Convert.ToBase64String(BitConverter.GetBytes(ticks ^ SyncStateXor));
		}

		private static bool TryDecodeSyncState(string raw, out long ticks)
		{
			ticks = 0L;
			try
			{
				raw = raw.Trim();
				byte[] bin = Convert.FromBase64String(raw);
				if (bin == null || bin.Length != 8)
					return false;
				long enc = BitConverter.ToInt64(bin, 0);
				ticks = enc ^ SyncStateXor;
				// Rejects values outside the DateTime tick range so that later new DateTime(ticks)
				// calls cannot throw.
				return ticks >= 0L && ticks <= DateTime.MaxValue.Ticks;
			}
			catch
			{
				return false;
			}
		}

		private static void WriteSyncState(long ticks)
		{
			File.WriteAllText(SyncStatePath, EncodeSyncState(ticks), Encoding.ASCII);
		}

		/// <summary>Sync state preferred; plain <c>trial_start_utc.txt</c> migrates once if present.</summary>
		private static bool TryReadOrMigrateTrialTicks(out long ticks)
		{
			ticks = 0L;
			if (File.Exists(SyncStatePath))
			{
				string raw = File.ReadAllText(SyncStatePath, Encoding.UTF8);
				if (TryDecodeSyncState(raw, out ticks))
					return true;
			}

			if (File.Exists(LegacyTrialStartPath))
			{
				try
				{
					string leg = File.ReadAllText(LegacyTrialStartPath).Trim();
					long legTicks;
					if (long.TryParse(leg, out legTicks) && legTicks > 0L)
					{
						WriteSyncState(legTicks);
						try { File.Delete(LegacyTrialStartPath); } catch { }
						ticks = legTicks;
						return true;
					}
				}
				catch { }
			}

			return false;
		}

		/// <summary>HUD corner: 0 TopLeft,1 TopRight,2 BottomLeft,3 BottomRight,4 Center.</summary>
		internal static NinjaTrader.NinjaScript.DrawingTools.TextPosition MapHudCornerIndex(int index)
		{
			switch (index)
			{
				case 0: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.TopLeft;
				case 1: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.TopRight;
				case 2: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.BottomLeft;
				case 3: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.BottomRight;
				case 4: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.Center;
				default: return NinjaTrader.NinjaScript.DrawingTools.TextPosition.TopLeft;
			}
		}

		/// <summary>Rough UI countdown: ceil(hoursUntilExpiry / 24), at least 1; 0 when trial ended or licensed.</summary>
		internal static int GetTrialDaysRemainingApprox()
		{
			if (IsMachineLicensed())
				return 0;
			try
			{
				lock (FileLock)
				{
					if (!Directory.Exists(PackDirectory))
						return TrialDays;
					if (!File.Exists(SyncStatePath) && !File.Exists(LegacyTrialStartPath))
						return TrialDays;
					long ticks;
					if (!TryReadOrMigrateTrialTicks(out ticks))
						return TrialDays;

					DateTime trialStart = new DateTime(ticks, DateTimeKind.Utc);
					DateTime expiryUtc = trialStart.AddDays(TrialDays);
					double totalHours = (expiryUtc - DateTime.UtcNow).TotalHours;
					if (totalHours <= 0.0)
						return 0;
					return Math.Max(1, (int)Math.Ceiling(totalHours / 24.0));
				}
			}
			catch
			{
				return TrialDays;
			}
		}

		/// <summary>Approx day count, printed at most once every 20 hours; quiet when unlocked or blocked.</summary>
		internal static void MaybePrintTrialDaysRemaining(Indicator host)
		{
			if (host == null)
				return;
			if (IsMachineLicensed())
				return;
			if (IsAccessBlocked(host))
				return;
			DateTime now = DateTime.UtcNow;
			lock (FileLock)
			{
				if (lastTrialDaysPrintUtc != DateTime.MinValue)
				{
					if ((now - lastTrialDaysPrintUtc).TotalHours < 20.0)
						return;
				}
				lastTrialDaysPrintUtc = now;
			}
			int days = GetTrialDaysRemainingApprox();
			host.Print("JaltaTra trial: approximately " + days + " day(s) remaining.");
		}

		/// <summary>Swallow exceptions so chart line stacks stay clean.</summary>
		internal static void RunBarUpdateSafely(Action action)
		{
			if (action == null)
				return;
			try
			{
				action();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Licensing is checked first, so licensed machines never touch the state files. The first
		/// unlicensed call creates the folder and starts the trial at now. Blocked means strictly
		/// later than start plus TrialDays, and any exception counts as not blocked.
		/// </summary>
		internal static bool IsAccessBlocked(Indicator host)
		{
			if (IsMachineLicensed())
				return false;
			try
			{
				lock (FileLock)
				{
					Directory.CreateDirectory(PackDirectory);
					if (!File.Exists(SyncStatePath) && !File.Exists(LegacyTrialStartPath))
					{
						WriteSyncState(DateTime.UtcNow.Ticks);
						return false;
					}
					long ticks;
					if (!TryReadOrMigrateTrialTicks(out ticks))
					{
						WriteSyncState(DateTime.UtcNow.Ticks);
						return false;
					}
					DateTime trialStart = new DateTime(ticks, DateTimeKind.Utc);
					return DateTime.UtcNow > trialStart.AddDays(TrialDays);
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>True if access blocked; caller should skip the rest of OnBarUpdate.</summary>
		internal static bool DrawExpiredNoticeIfNeeded(Indicator ind, string drawTag)
		{
			if (!IsAccessBlocked(ind))
				return false;
			string msg;
			if (HasUnlockFileButWrongMachine())
				msg = "JaltaTra - unlock is for a different Machine ID.\n"
				      + "Purchase includes a signed unlock for one PC. Download unlock again after checkout for this "
				      + "Machine ID,\n"
				      + "or copy your ID from Control Center - Help - About (NT 8.1.1+).";
			else if (HasInvalidUnlockFile())
				msg = "JaltaTra - unlock file is missing, outdated, or invalid.\n"
				      + "Remove or replace the file under user data JaltaTra/unlock and download "
				      + "a fresh unlock from your purchase.\n"
				      + "Plain-text unlocks are no longer accepted (must be server-signed).";
			else
				msg = "JaltaTra - 7-day free trial has ended.\n"
				      + "Purchase to receive a signed unlock file for this Machine ID.\n\n"
				      + "Copy your Machine ID from Control Center - Help - About (NT 8.1.1+).";
			NinjaTrader.NinjaScript.DrawingTools.Draw.TextFixed(
				ind,
				drawTag,
				msg,
				NinjaTrader.NinjaScript.DrawingTools.TextPosition.Center,
				Brushes.Moccasin,
				new NinjaTrader.Gui.Tools.SimpleFont("Consolas", 13),
				new SolidColorBrush(Color.FromArgb(208, 0, 0, 0)),
				new SolidColorBrush(Color.FromArgb(232, 18, 14, 12)),
				90);
			return true;
		}
	}
}
