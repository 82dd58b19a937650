/*
 * Mirrors orders placed on one master account onto a single follower picked from up to ten
 * configured slots, and moves to the next follower after the current one closes a losing position
 * on the chart instrument. At DataLoaded, ResolveAccountsAndSubscribe builds the follower list and
 * records each follower's realized P/L, position and open P/L. It also hooks the master's
 * OrderUpdate and each follower's PositionUpdate. While the chart button has the rotator switched
 * on, OnMasterOrderUpdate feeds SendCopyOrder. OnPositionUpdate compares each transition with the
 * stored values and either rotates at once or queues CompleteDeferredLossCheck for an idle
 * re-read. Event handlers and dispatcher callbacks take stateLock before touching the snapshot
 * dictionaries, the active index or the deferred-check fields; methods ending in Locked leave the
 * locking to their caller.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

// JaltaTra — Master copies orders from `MasterAccountName` (default Sim101) on this chart's instrument to one rotation follower at a time.
// When the active follower goes from an open position to flat (or flips direction) on this instrument, the rotator checks realized P/L vs the
// last snapshot and/or that instrument's last open unrealized P/L before flat. If either indicates a loss, the next slot becomes the copy target.
// After rotate, Chart Trader can be synced to the master account via an Account Selector found on the chart window (unsupported NinjaTrader API — may break across releases).

namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
	public class JaltaTraAccountRotator : Indicator
	{
		/// <summary>
		/// Guards the per-account snapshot dictionaries, activeAccountIndex and the deferred-check
		/// fields, which account events, the toggle click and idle dispatcher callbacks all reach.
		/// </summary>
		private readonly object stateLock = new object();
		/// <summary>
		/// Followers in slot order, with blank slots, unknown names, master matches and repeats
		/// left out; activeAccountIndex indexes this list, so its order is the rotation order.
		/// </summary>
		private readonly List<Account> rotationAccounts = new List<Account>();
		/// <summary>
		/// Whole-account realized P/L in USD per follower name, as last read; a close on the active
		/// follower counts as a loss when a new reading falls below this value.
		/// </summary>
		private readonly Dictionary<string, double> lastRealizedPnLByAccount = new Dictionary<string, double>();
		/// <summary>
		/// Effective position on the chart instrument per follower, as last seen; comparing the
		/// stored value with a new one tells opens, closes to flat and flips apart.
		/// </summary>
		private readonly Dictionary<string, MarketPosition> lastPositionByAccount = new Dictionary<string, MarketPosition>();
		/// <summary>Last known signed open P/L in account USD currency per account (from Position reports while account had an open position on this instrument).</summary>
		private readonly Dictionary<string, double> lastInstrumentUnrealizedUsd = new Dictionary<string, double>();


		/// <summary>
		/// Null when the configured name matches nothing in Account.All; nothing is copied then,
		/// because OnMasterOrderUpdate is not attached and would return early anyway.
		/// </summary>
		private Account masterAccount;
		/// <summary>
		/// Position of the current copy target in rotationAccounts; it is reset to 0 in Configure
		/// and whenever it falls outside the list.
		/// </summary>
		private int activeAccountIndex;
		/// <summary>
		/// Switched on only by the toggle button and cleared in Configure and Terminated; while it
		/// is false, no orders are copied and position changes only refresh the snapshots.
		/// </summary>
		private bool isRotationEnabled;
		private Button toggleButton;
		private Grid panelGrid;
		/// <summary>
		/// Pending idle re-check after a close that showed no loss at once: the follower, its
		/// realized P/L from before the close, and whether a callback is already queued. Only one
		/// check is held, so a newer close overwrites the account and the snapshot.
		/// </summary>
		private Account deferredLossAccount;
		private double deferredLossPrevRealized;
		private bool deferredLossPending;

		/// <summary>
		/// Rebuilds the follower pool from the slot properties and resubscribes from scratch.
		/// UnsubscribeAccounts runs first, so a repeated call does not attach the handlers twice.
		/// </summary>
		private void ResolveAccountsAndSubscribe()
		{
			UnsubscribeAccounts();

			lock (Account.All)
			{
				// A blank or whitespace name falls back to Sim101. Matching is case-insensitive
				// after trimming, so ' sim101 ' still finds an account named Sim101.
				string masterInput = string.IsNullOrWhiteSpace(MasterAccountName) ? "Sim101" : MasterAccountName.Trim();
				masterAccount = Account.All.FirstOrDefault(a => string.Equals(a.Name, masterInput, StringComparison.OrdinalIgnoreCase));

				// Uses the account's own spelling when one is found, otherwise the configured
				// text, so slots with the master's name are excluded even before the master
				// account exists.
				string masterCanon = masterAccount != null ? masterAccount.Name : masterInput;
				// Slots are tried in order from 1 to 10, which fixes the rotation order.
				AddFollowerSlot(masterCanon, Accountname_1);
				AddFollowerSlot(masterCanon, Accountname_2);
				AddFollowerSlot(masterCanon, Accountname_3);
				AddFollowerSlot(masterCanon, Accountname_4);
				AddFollowerSlot(masterCanon, Accountname_5);
				AddFollowerSlot(masterCanon, Accountname_6);
				AddFollowerSlot(masterCanon, Accountname_7);
				AddFollowerSlot(masterCanon, Accountname_8);
				AddFollowerSlot(masterCanon, Accountname_9);
				AddFollowerSlot(masterCanon, Accountname_10);
			}

			// Baselines are taken at subscribe time so the first close compares against values
			// from before it, not against zero; under stateLock, as a fill may already arrive.
			lock (stateLock)
			{
				foreach (Account account in rotationAccounts)
				{
					// The handler is attached inside stateLock, so an update delivered on another
					// thread waits for the lock; by then this account's baselines are stored.
					account.PositionUpdate += OnPositionUpdate;
					lastRealizedPnLByAccount[account.Name] = GetRealizedPnlSafe(account);
					lastPositionByAccount[account.Name] = GetMarketPositionSafe(account);
					Position p = GetPositionForInstrument(account);
					if (p != null && p.MarketPosition != MarketPosition.Flat)
						lastInstrumentUnrealizedUsd[account.Name] = GetInstrumentUnrealizedUsd(p);
					else
						lastInstrumentUnrealizedUsd[account.Name] = 0.0;
				}
			}

			// Only the master's order events drive copying; order events from followers are not
			// subscribed.
			if (masterAccount != null)
				masterAccount.OrderUpdate += OnMasterOrderUpdate;

			// Brings back into range an index left over from a larger earlier pool. With an empty
			// pool it becomes 0, and GetActiveAccountLocked then returns null.
			if (activeAccountIndex >= rotationAccounts.Count)
				activeAccountIndex = 0;

			if (masterAccount == null)
			{
				string cfg = string.IsNullOrWhiteSpace(MasterAccountName) ? "Sim101" : MasterAccountName.Trim();
				Print("JaltaTraAccountRotator: master account '" + cfg + "' not found in Account.All; copy is disabled until it exists. Rotation slots matching that name are still excluded.");
			}

			if (rotationAccounts.Count == 0)
				Print("JaltaTraAccountRotator: no follower accounts in slots 1–10 (or all match master); copy targets empty.");

			if (LogRotationDebug)
				PrintRotationPoolResolution();
		}

		/// <summary>
		/// Detaches both kinds of handler and empties the pool and all three snapshot dictionaries.
		/// activeAccountIndex and the deferred-check fields are left as they are.
		/// </summary>
		private void UnsubscribeAccounts()
		{
			if (masterAccount != null)
			{
				masterAccount.OrderUpdate -= OnMasterOrderUpdate;
				masterAccount = null;
			}

			foreach (Account account in rotationAccounts)
				account.PositionUpdate -= OnPositionUpdate;

			rotationAccounts.Clear();
			lastRealizedPnLByAccount.Clear();
			lastPositionByAccount.Clear();
			lastInstrumentUnrealizedUsd.Clear();
		}

		/// <summary>
		/// Checks the master name twice: first against the trimmed slot text, then against the name
		/// of the account that was found.
		/// </summary>
		private void AddFollowerSlot(string canonicalMasterAccountName, string accountName)
		{
			if (string.IsNullOrWhiteSpace(accountName))
				return;

			string slotTrim = accountName.Trim();
			if (!string.IsNullOrWhiteSpace(canonicalMasterAccountName) && string.Equals(slotTrim, canonicalMasterAccountName.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				DbgRot("Rotation slot skipped (must not duplicate master '" + canonicalMasterAccountName + "'): '" + slotTrim + "'.");
				return;
			}

			// Unlike the master lookup, this match is exact and case-sensitive, so 'sim102' does
			// not find an account named 'Sim102'.
			Account account = Account.All.FirstOrDefault(a => a.Name == slotTrim);
			if (account == null)
				return;

			if (string.Equals(account.Name, canonicalMasterAccountName.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				DbgRot("Rotation slot skipped (resolved account matches master '" + canonicalMasterAccountName + "'): '" + account.Name + "'.");
				return;
			}

			// When a name appears in several slots, only the first slot's position in the rotation
			// is kept.
			if (rotationAccounts.Any(a => a.Name == account.Name))
				return;

			rotationAccounts.Add(account);
		}

		/// <summary>
		/// Decides which master order events become follower orders. A market order is copied as
		/// soon as it reaches Submitted. Limit and stop-market orders are copied only once Filled,
		/// and then as market orders, so the follower never holds a working limit or stop of its
		/// own. Other states and order types are ignored. The follower is read under stateLock, and
		/// the order is sent outside it.
		/// </summary>
		private void OnMasterOrderUpdate(object sender, OrderEventArgs e)
		{
			if (!isRotationEnabled || e.Order == null)
				return;

			// These are reference comparisons: only events for this exact Account object and this
			// chart's Instrument object get through.
			if (masterAccount == null || e.Order.Account != masterAccount)
				return;

			if (e.Order.Instrument != Instrument)
				return;

			Account follower;
			lock (stateLock)
			{
				follower = GetActiveAccountLocked();
			}

			if (follower == null)
			{
				DbgRot("Master order update: no follower in pool; copy skipped.");
				return;
			}

			if (e.Order.OrderState == OrderState.Submitted && e.Order.IsMarket)
			{
				// The quantity sent is the Quantity the master order reports in this event.
				SendCopyOrder(follower, e.Order.OrderAction, e.Order.OrderType, e.Order.Quantity, e.Order.OrderId);
				return;
			}

			// For example, a filled Buy limit for 2 becomes a Buy market order for 2 on the
			// follower.
			if (e.Order.OrderState == OrderState.Filled && (e.Order.IsLimit || e.Order.IsStopMarket))
				SendCopyOrder(follower, e.Order.OrderAction, OrderType.Market, e.Order.Quantity, e.Order.OrderId);
		}

		/// <summary>
		/// Builds and submits one manual-entry Day order on the chart instrument, with zero limit
		/// and stop prices, an empty OCO string and a name carrying the master's order id. For
		/// example, id 123 gives 'FPRot_123', and 'FPRotCopy' is used when there is no id.
		/// isRotationEnabled is checked again because the toggle can change between the event and
		/// this call. Any exception is printed and swallowed, so the master's event handler keeps
		/// running.
		/// </summary>
		private void SendCopyOrder(Account acc, OrderAction ordAction, OrderType ordType, int ordQuantity, string referenceOrderId)
		{
			if (!isRotationEnabled || acc == null)
				return;

			try
			{
				string orderName = string.IsNullOrEmpty(referenceOrderId) ? "FPRotCopy" : "FPRot_" + referenceOrderId;
				Order copyOrder = acc.CreateOrder(Instrument, ordAction, ordType, OrderEntry.Manual, TimeInForce.Day, ordQuantity, 0.0, 0.0, string.Empty, orderName, DateTime.MaxValue, null);
				acc.Submit(new[] { copyOrder });
			}
			catch (Exception ex)
			{
				Print("JaltaTraAccountRotator copy order failed on " + acc.Name + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Called when the rotator is switched on. It replaces every follower's baselines with
		/// current values, so the first close afterwards is measured from that moment rather than
		/// from load time or from the last update seen while the rotator was off.
		/// </summary>
		private void ResyncPoolPositionSnapshots()
		{
			lock (stateLock)
			{
				foreach (Account account in rotationAccounts)
				{
					lastRealizedPnLByAccount[account.Name] = GetRealizedPnlSafe(account);
					lastPositionByAccount[account.Name] = GetMarketPositionSafe(account);
					Position p = GetPositionForInstrument(account);
					// Uses the effective position here, which treats a zero quantity as Flat; the
					// loop in ResolveAccountsAndSubscribe tests the reported MarketPosition instead.
					if (p != null && GetEffectiveMarketPosition(p) != MarketPosition.Flat)
						lastInstrumentUnrealizedUsd[account.Name] = GetInstrumentUnrealizedUsd(p);
					else
						lastInstrumentUnrealizedUsd[account.Name] = 0.0;
				}
			}
		}

		/// <summary>
		/// Callers still build the message when logging is off; only the Print call is skipped.
		/// </summary>
		private void DbgRot(string message)
		{
			if (!LogRotationDebug)
				return;

			Print("JaltaTraAccountRotator [debug] " + message);
		}

		/// <summary>
		/// Reports per slot how it resolves, using the same case-insensitive master test and
		/// case-sensitive account lookup as AddFollowerSlot. It does not test for repeats, so a
		/// name entered twice shows OK twice while the pool holds it once. Any error is only
		/// printed.
		/// </summary>
		private void PrintRotationPoolResolution()
		{
			if (!LogRotationDebug)
				return;

			try
			{
				Print("JaltaTraAccountRotator [debug] Chart instrument: " + Instrument.FullName);
				string[] slots = { Accountname_1, Accountname_2, Accountname_3, Accountname_4, Accountname_5, Accountname_6, Accountname_7, Accountname_8, Accountname_9, Accountname_10 };

				lock (Account.All)
				{
					string masterName = masterAccount != null ? masterAccount.Name : (string.IsNullOrWhiteSpace(MasterAccountName) ? "Sim101" : MasterAccountName.Trim());
					for (int i = 0; i < slots.Length; i++)
					{
						string raw = slots[i];
						string slotLabel = "JaltaTraAccountRotator [debug]   Slot " + (i + 1).ToString();
						if (string.IsNullOrWhiteSpace(raw))
						{
							Print(slotLabel + ": (empty)");
							continue;
						}

						string rawTrim = raw.Trim();
						if (string.Equals(rawTrim, masterName, StringComparison.OrdinalIgnoreCase))
							Print(slotLabel + ": '" + raw + "' -> skipped (same name as master '" + masterName + "'; cannot use master in rotation slots).");
						else if (Account.All.FirstOrDefault(a => a.Name == rawTrim) == null)
							Print(slotLabel + ": '" + raw + "' - no Account.All match (check spelling vs Control Center account name).");
						else
							Print(slotLabel + ": '" + raw + "' -> OK");
					}
				}

				string masterText = masterAccount != null ? masterAccount.Name : "(master not resolved — check Master account name)";
				Print("JaltaTraAccountRotator [debug] Master: " + masterText);
				Print("JaltaTraAccountRotator [debug] Followers (" + rotationAccounts.Count.ToString() + "): " + GetRotationPoolSummaryForPrint() + "; active follower index=" + activeAccountIndex.ToString());
			}
			catch (Exception ex)
			{
				Print("JaltaTraAccountRotator [debug] PrintRotationPoolResolution error: " + ex.Message);
			}
		}

		/// <summary>
		/// Adds the bottom-right button through the chart's dispatcher. It starts in the OFF look,
		/// which matches isRotationEnabled being cleared in Configure.
		/// </summary>
		private void BuildToggleUi()
		{
			if (UserControlCollection.Contains(panelGrid))
				return;

			Dispatcher.InvokeAsync(() =>
			{
				panelGrid = new Grid
				{
					Name = "JaltaTraAccountRotatorGrid",
					HorizontalAlignment = HorizontalAlignment.Right,
					VerticalAlignment = VerticalAlignment.Bottom
				};
				panelGrid.ColumnDefinitions.Add(new ColumnDefinition());

				toggleButton = new Button
				{
					Name = "RotationToggle",
					Content = "Rotator OFF",
					Foreground = Brushes.White,
					Background = Brushes.Maroon
				};
				toggleButton.Click += OnToggleClick;
				Grid.SetColumn(toggleButton, 0);
				panelGrid.Children.Add(toggleButton);
				UserControlCollection.Add(panelGrid);
			});
		}

		/// <summary>
		/// Detaches the Click handler and clears toggleButton, so later UpdateToggleLabel calls
		/// return at their null check.
		/// </summary>
		private void TeardownToggleUi()
		{
			Dispatcher.InvokeAsync(() =>
			{
				if (panelGrid == null)
					return;

				if (toggleButton != null)
				{
					panelGrid.Children.Remove(toggleButton);
					toggleButton.Click -= OnToggleClick;
					toggleButton = null;
				}
			});
		}

		/// <summary>
		/// Switching off only changes the flag and the button look; a queued deferred check sees
		/// the flag and clears itself. Switching on resyncs the baselines, prints the master, the
		/// active follower and the pool, relabels the button and points Chart Trader at the master.
		/// </summary>
		private void OnToggleClick(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			if (button == null || button != toggleButton)
				return;

			if (isRotationEnabled)
			{
				isRotationEnabled = false;
				button.Content = "Rotator OFF";
				button.Background = Brushes.Maroon;
				return;
			}

			isRotationEnabled = true;
			// The content is left for UpdateToggleLabel to fill in with the master, the follower
			// and the slot.
			button.Background = Brushes.DarkGreen;
			ResyncPoolPositionSnapshots();
			Print("JaltaTraAccountRotator enabled. Master: " + GetSyncChartTraderAccountName() + "; active copy target (follower): " + GetActiveAccountName() + " (" + GetActiveSlotSummary() + ")");
			Print("JaltaTraAccountRotator followers: " + GetRotationPoolSummaryForPrint());
			// With 0 or 1 followers a rotation leaves the index at 0, because (0+1) % 1 = 0.
			if (GetRotationAccountCount() <= 1)
				Print("JaltaTraAccountRotator note: with only one follower, after a loss the copy target stays the same (1/1); add more rotation slots for rotation.");
			if (LogRotationDebug)
				Print("JaltaTraAccountRotator [debug] Log rotation debug is ON. Chart instrument: " + Instrument.FullName + " (slot resolution was printed at DataLoaded if indicator reloaded).");

			UpdateToggleLabel();
			RequestChartTraderAccountSync(GetSyncChartTraderAccountName());
		}

		/// <summary>
		/// Posts the label change to the dispatcher, so callers on account event threads do not set
		/// the button themselves. toggleButton is tested again inside the callback because teardown
		/// may clear it before the callback runs. An example result is 'ON: Sim101→Follower2 2/3'.
		/// </summary>
		private void UpdateToggleLabel()
		{
			if (toggleButton == null)
				return;

			Dispatcher.InvokeAsync(() =>
			{
				if (toggleButton == null)
					return;

				if (!isRotationEnabled)
				{
					toggleButton.Content = "Rotator OFF";
					return;
				}

				string masterName, followerName, slotSummary;
				lock (stateLock)
				{
					// The three values are read under stateLock together, so a rotation on another
					// thread cannot change the index between the name and the slot summary.
					masterName = masterAccount != null ? masterAccount.Name : (string.IsNullOrWhiteSpace(MasterAccountName) ? "Sim101" : MasterAccountName.Trim());
					followerName = GetActiveAccountNameLocked();
					slotSummary = GetActiveSlotSummaryLocked();
				}
				toggleButton.Content = "ON: " + masterName + "→" + followerName + " " + slotSummary;
			});
		}

		/// <summary>
		/// Gives a one-based slot label: index 1 of 3 followers gives '2/3', and an empty pool
		/// gives '0/0'. GetActiveSlotSummaryLocked does the same without taking the lock.
		/// </summary>
		private string GetActiveSlotSummary()
		{
			lock (stateLock)
			{
				if (rotationAccounts.Count == 0)
					return "0/0";
				return (activeAccountIndex + 1).ToString() + "/" + rotationAccounts.Count.ToString();
			}
		}

		/// <summary>
		/// Runs for every position report from a subscribed follower. It filters to the chart
		/// instrument and the pool, then records the new effective position and, while a position
		/// is open, its unrealized P/L. Only the active follower closing to flat or flipping
		/// between Long and Short is evaluated; any other change just refreshes the realized
		/// snapshot. A loss seen at once rotates immediately. Otherwise a deferred check is queued,
		/// so realized P/L is read again once the dispatcher is idle.
		/// </summary>
		private void OnPositionUpdate(object sender, PositionEventArgs e)
		{
			if (e.Position == null)
			{
				DbgRot("PositionUpdate ignored: e.Position is null.");
				return;
			}

			if (e.Position.Account == null)
			{
				DbgRot("PositionUpdate ignored: e.Position.Account is null.");
				return;
			}

			if (e.Position.Instrument != Instrument)
			{
				DbgRot("PositionUpdate ignored: instrument mismatch. Event=" + e.Position.Instrument.FullName + " chart=" + Instrument.FullName + " account=" + e.Position.Account.Name);
				return;
			}

			Account account = e.Position.Account;
			// Pool membership is tested by name, the same key the snapshot dictionaries use.
			if (!rotationAccounts.Any(a => a.Name == account.Name))
			{
				DbgRot("PositionUpdate ignored: account '" + account.Name + "' not in follower pool.");
				return;
			}

			lock (stateLock)
			{
				string name = account.Name;
				// Missing keys default to Flat and 0.0, so an account with no baseline is treated
				// as having been flat with no open P/L.
				MarketPosition previous = lastPositionByAccount.ContainsKey(name) ? lastPositionByAccount[name] : MarketPosition.Flat;
				// The effective position turns a zero-quantity report into Flat, so a report of
				// Long with Qty 0 counts as a close.
				MarketPosition current = GetEffectiveMarketPosition(e.Position);
				// Read before this update overwrites it. On a close or a flip this is the open P/L
				// the old leg had at its last report, which is what lossByUnrealized tests.
				double lastOpenUnrealized = lastInstrumentUnrealizedUsd.ContainsKey(name) ? lastInstrumentUnrealizedUsd[name] : 0.0;
				bool changed = previous != current;

				lastPositionByAccount[name] = current;
				// On Flat the stored value is kept rather than zeroed, so the deferred check can
				// still use it. It is zeroed when an immediate loss rotates or when the deferred
				// check runs.
				if (current != MarketPosition.Flat)
					lastInstrumentUnrealizedUsd[name] = GetInstrumentUnrealizedUsd(e.Position);

				if (LogRotationDebug && changed && e.Position.MarketPosition != current)
					DbgRot("Position normalized for tracking: reported " + e.Position.MarketPosition.ToString() + " Qty=" + e.Position.Quantity.ToString() + " -> effective " + current.ToString() + " (Qty==0 is treated as Flat).");

				// While the rotator is off, realized P/L is kept current, so switching it on later
				// does not count losses made before. No rotation happens in this state.
				if (!isRotationEnabled)
				{
					lastRealizedPnLByAccount[name] = GetRealizedPnlSafe(account);
					return;
				}

				// Reopening a position on the account that is waiting for a deferred check cancels
				// that check, because the close it was queued for has been superseded.
				if (deferredLossPending && deferredLossAccount != null && deferredLossAccount.Name == name && current != MarketPosition.Flat)
				{
					DbgRot("Deferred loss check cancelled: " + name + " opened position again before deferred ran.");
					deferredLossPending = false;
					deferredLossAccount = null;
				}

				// Inactive followers only refresh their realized P/L; their losses do not move the
				// index here.
				Account active = GetActiveAccountLocked();
				if (active == null || active.Name != name)
				{
					if (LogRotationDebug && changed)
						DbgRot("Follower " + name + " position " + previous.ToString() + " -> " + current.ToString() + " (active copy target is " + (active != null ? active.Name : "null") + "; no rotation logic on inactive slots).");
					lastRealizedPnLByAccount[name] = GetRealizedPnlSafe(account);
					return;
				}

				// Long→Flat and Short→Flat are closes, and Long→Short and Short→Long are flips.
				// Flat→Long, or Long→Long after added contracts, returns at the next test after
				// refreshing realized P/L.
				bool closedToFlat = previous != MarketPosition.Flat && current == MarketPosition.Flat;
				bool flipped = (previous == MarketPosition.Long && current == MarketPosition.Short) || (previous == MarketPosition.Short && current == MarketPosition.Long);

				if (previous == MarketPosition.Flat || (!closedToFlat && !flipped))
				{
					if (LogRotationDebug && changed)
					{
						double realizedNow = GetRealizedPnlSafe(account);
						double openLegUnrealized = current != MarketPosition.Flat ? (lastInstrumentUnrealizedUsd.ContainsKey(name) ? lastInstrumentUnrealizedUsd[name] : 0.0) : 0.0;
						DbgRot("Active follower " + name + " " + previous.ToString() + " -> " + current.ToString() + " Qty=" + e.Position.Quantity.ToString() + " (no close/flip for rotation). realized=" + realizedNow.ToString("F2") + " openLegU=" + openLegUnrealized.ToString("F2"));
					}
					lastRealizedPnLByAccount[name] = GetRealizedPnlSafe(account);
					return;
				}

				double prevRealized = lastRealizedPnLByAccount.ContainsKey(name) ? lastRealizedPnLByAccount[name] : 0.0;
				double nowRealized = GetRealizedPnlSafe(account);
				// A realized loss is any drop of more than 1e-08 from the snapshot: 500.00→480.00
				// is a loss, while 500.00→500.00 is not. An unrealized loss is a last open P/L
				// below -0.01 USD: -12.50 counts, -0.005 does not. Either flag alone is enough to
				// rotate.
				bool lossByRealized = nowRealized < prevRealized - 1e-08;
				bool lossByUnrealized = lastOpenUnrealized < -0.01;
				string closeKind = flipped
					? "direction flip without intermediate Flat (prior-leg unreal for loss; Flat may be missing if rotator was off or NT coalesced updates)"
					: "flat-after-open";

				DbgRot(closeKind + " on active follower " + name + " evtQty=" + e.Position.Quantity.ToString() + ": prevRealized=" + prevRealized.ToString("F2") + " nowRealized=" + nowRealized.ToString("F2") + " delta=" + (nowRealized - prevRealized).ToString("F2") + " lastOpenUnrealUsd=" + lastOpenUnrealized.ToString("F2") + " lossByRealized=" + lossByRealized.ToString() + " lossByUnrealized=" + lossByUnrealized.ToString() + " (unreal threshold -0.01)");

				if (lossByRealized || lossByUnrealized)
				{
					// Both snapshots are reset before rotating, so the next close on this account
					// starts from the new realized value with no stale open P/L.
					lastRealizedPnLByAccount[name] = nowRealized;
					lastInstrumentUnrealizedUsd[name] = 0.0;
					string lossDetail = BuildLossDetailForPrint(lossByRealized, lossByUnrealized, nowRealized - prevRealized, lastOpenUnrealized);
					DbgRot("Rotating now. " + lossDetail);
					HandleRotateAfterLossLocked(lossDetail);
					return;
				}

				// No loss is visible yet. The deferred check receives the pre-close snapshot, and
				// lastRealizedPnLByAccount stays unchanged, so a later drop is still compared
				// against it.
				DbgRot("No immediate loss flags; scheduling deferred realized re-check vs snapshot " + prevRealized.ToString("F2") + ".");
				ScheduleDeferredLossCheckLocked(account, prevRealized);
			}
		}

		/// <summary>
		/// Joins one or both reasons with '; '. For example, both flags with a change of -20 and an
		/// open P/L of -12.5 give 'account realized Δ -20.00 USD; this instrument was -12.50 USD
		/// open P/L before flat/flip'. The result is empty when neither flag is set.
		/// </summary>
		private static string BuildLossDetailForPrint(bool byRealized, bool byUnrealized, double realizedDelta, double lastUnrealUsd)
		{
			StringBuilder sb = new StringBuilder();
			if (byRealized)
				sb.Append("account realized Δ ").Append(realizedDelta.ToString("0.00")).Append(" USD");
			if (byUnrealized)
			{
				if (sb.Length > 0)
					sb.Append("; ");
				sb.Append("this instrument was ").Append(lastUnrealUsd.ToString("0.00")).Append(" USD open P/L before flat/flip");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the first position of this account whose Instrument is the chart's instrument
		/// object. An exception while enumerating gives null, which callers treat as flat.
		/// </summary>
		private Position GetPositionForInstrument(Account acct)
		{
			try
			{
				return acct.Positions.FirstOrDefault(p => p != null && p.Instrument == Instrument);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns 0 for null, for a position reported Flat and on any exception, so a pricing
		/// error reads as break-even rather than as a loss.
		/// </summary>
		private double GetInstrumentUnrealizedUsd(Position pos)
		{
			if (pos == null || pos.MarketPosition == MarketPosition.Flat)
				return 0.0;

			try
			{
				// The position's own pricing is asked for with double.MinValue; Close[0] is the last
				// completed bar's close, which a fill can lie above or below, so a new position would
				// start with an open P/L it never had.
				return pos.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
			}
			catch
			{
				return 0.0;
			}
		}

		/// <summary>
		/// Runs under the caller's stateLock. The pending account and snapshot are always
		/// overwritten, but at most one callback is queued, and that callback reads whatever values
		/// are newest when it runs. The ApplicationIdle priority lets queued higher-priority
		/// dispatcher work finish first. Without a Dispatcher the check runs inline while the lock
		/// is still held, which works because C# locks are reentrant on the same thread.
		/// </summary>
		private void ScheduleDeferredLossCheckLocked(Account account, double previousRealizedSnapshot)
		{
			deferredLossAccount = account;
			deferredLossPrevRealized = previousRealizedSnapshot;

			if (deferredLossPending)
			{
				DbgRot("Deferred check already queued; updated snapshot account=" + account.Name + " prevRealizedSnap=" + previousRealizedSnapshot.ToString("F2") + " (one idle callback will run).");
				return;
			}

			deferredLossPending = true;
			DbgRot("Queue deferred realized check for " + account.Name + " vs snapshot " + previousRealizedSnapshot.ToString("F2") + ".");

			if (Dispatcher != null)
			{
				Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(CompleteDeferredLossCheck));
				return;
			}

			CompleteDeferredLossCheck();
		}

		/// <summary>
		/// Takes a second look, at idle time, at a close that showed no loss. It copies the pending
		/// account and snapshot under the lock, reads realized P/L outside it, then takes the lock
		/// again to clear the pending flag and decide. It rotates only when the rotator is still
		/// on, the account is still the active follower, and its position still equals the one
		/// recorded at the close. The loss test is the same as in OnPositionUpdate. Any exception
		/// clears the pending state, so later closes can queue a check again.
		/// </summary>
		private void CompleteDeferredLossCheck()
		{
			try
			{
				Account account;
				double prevRealized;
				lock (stateLock)
				{
					if (!isRotationEnabled || deferredLossAccount == null)
					{
						DbgRot("Deferred check skipped: rotator off or no pending account.");
						deferredLossPending = false;
						deferredLossAccount = null;
						return;
					}
					account = deferredLossAccount;
					prevRealized = deferredLossPrevRealized;
				}

				double nowRealized = GetRealizedPnlSafe(account);

				lock (stateLock)
				{
					deferredLossPending = false;
					deferredLossAccount = null;

					if (!isRotationEnabled)
					{
						DbgRot("Deferred check ended: rotator turned off before callback.");
						return;
					}

					string name = account.Name;
					Account active = GetActiveAccountLocked();
					if (active == null || active.Name != name)
					{
						DbgRot("Deferred check: active follower changed (now " + (active != null ? active.Name : "null") + ", expected " + name + "). Syncing realized=" + nowRealized.ToString("F2") + " only.");
						// Realized P/L is still synced, so this account's next close is compared
						// against the value after this one.
						lastRealizedPnLByAccount[name] = nowRealized;
						return;
					}

					lastRealizedPnLByAccount[name] = nowRealized;

					MarketPosition position = GetMarketPositionSafe(account);
					// A position other than the one the close left (flat, or the new leg of a flip)
					// means it was reopened before the idle callback; no rotation is done.
					if (position != (lastPositionByAccount.ContainsKey(name) ? lastPositionByAccount[name] : MarketPosition.Flat))
					{
						DbgRot("Deferred check: " + name + " not flat anymore (" + position.ToString() + "); no rotation. realized=" + nowRealized.ToString("F2") + ".");
						return;
					}

					double lastOpenUnrealized = lastInstrumentUnrealizedUsd.ContainsKey(name) ? lastInstrumentUnrealizedUsd[name] : 0.0;
					bool lossByRealized = nowRealized < prevRealized - 1e-08;
					bool lossByUnrealized = lastOpenUnrealized < -0.01;
					DbgRot("Deferred check result: " + name + " flat. nowRealized=" + nowRealized.ToString("F2") + " prevSnap=" + prevRealized.ToString("F2") + " lastOpenUnrealUsd=" + lastOpenUnrealized.ToString("F2") + " lossByRealized=" + lossByRealized.ToString() + " lossByUnrealized=" + lossByUnrealized.ToString());

					// Both branches zero the stored open P/L, so the same losing leg cannot
					// trigger a second rotation.
					if (lossByRealized || lossByUnrealized)
					{
						lastInstrumentUnrealizedUsd[name] = 0.0;
						DbgRot("Deferred path rotating. " + BuildLossDetailForPrint(lossByRealized, lossByUnrealized, nowRealized - prevRealized, lastOpenUnrealized));
						HandleRotateAfterLossLocked(BuildLossDetailForPrint(lossByRealized, lossByUnrealized, nowRealized - prevRealized, lastOpenUnrealized));
					}
					else
					{
						lastInstrumentUnrealizedUsd[name] = 0.0;
						DbgRot("Deferred check: still no loss vs snapshot (realized may include other symbols/fees). Not rotating.");
					}
				}
			}
			catch (Exception ex)
			{
				if (LogRotationDebug)
					Print("JaltaTraAccountRotator [debug] Deferred check exception: " + ex.Message);

				lock (stateLock)
				{
					deferredLossPending = false;
					deferredLossAccount = null;
				}
			}
		}

		/// <summary>
		/// Advances to the next follower (index 2 of 3 wraps to 0) and prints the outcome. It then
		/// queues a label update and a Chart Trader sync. Both post to dispatchers, so their UI
		/// work runs later and takes stateLock on its own rather than running under the caller's
		/// lock.
		/// </summary>
		private void HandleRotateAfterLossLocked(string lossDetail)
		{
			RotateToNextAccountLocked();
			string nextName = GetActiveAccountNameLocked();

			if (rotationAccounts.Count <= 1)
				Print("JaltaTraAccountRotator: follower loss on close (" + lossDetail + "). Only one follower; copy target stays " + nextName + " (1/1).");
			else
				Print("JaltaTraAccountRotator: follower loss on close (" + lossDetail + "). Next copy target: " + nextName + " (" + GetActiveSlotSummaryLocked() + ")");

			UpdateToggleLabel();
			RequestChartTraderAccountSync(GetSyncChartTraderAccountName());
		}

		/// <summary>
		/// Gives the name Chart Trader is pointed at: the resolved master's spelling, otherwise the
		/// trimmed configured name, otherwise Sim101. A follower name is never returned.
		/// </summary>
		private string GetSyncChartTraderAccountName()
		{
			lock (stateLock)
			{
				if (masterAccount != null)
					return masterAccount.Name;
			}

			string configured = MasterAccountName;
			if (!string.IsNullOrWhiteSpace(configured))
				return configured.Trim();

			return "Sim101";
		}

		/// <summary>
		/// Runs on the chart's dispatcher. It finds the chart window's account selector by element
		/// name and sets DesiredAccount only when the current selection differs. It returns quietly
		/// when the option is off, the name is blank or 'None', or there is no ChartControl. A
		/// missing window, a missing selector and any exception are printed, not thrown.
		/// </summary>
		private void RequestChartTraderAccountSync(string accountName)
		{
			if (!SyncChartTraderAccount || string.IsNullOrWhiteSpace(accountName) || accountName == "None")
				return;

			if (ChartControl == null)
			{
				DbgRot("Chart Trader sync skipped: ChartControl is null (chart-only indicator).");
				return;
			}

			ChartControl.Dispatcher.InvokeAsync(() =>
			{
				try
				{
					Window chartWindow = Window.GetWindow(ChartControl.Parent);
					if (chartWindow == null)
					{
						Print("JaltaTraAccountRotator: Chart Trader sync skipped (chart window not found).");
						return;
					}

					AccountSelector selector = chartWindow.FindFirst("ChartTraderControlAccountSelector") as AccountSelector;
					if (selector == null)
					{
						Print("JaltaTraAccountRotator: Chart Trader sync skipped (account selector not found). Open Chart Trader on this chart or disable Sync Chart Trader in indicator properties.");
						return;
					}

					if (selector.SelectedAccount != null && selector.SelectedAccount.Name == accountName)
					{
						DbgRot("Chart Trader already on " + accountName + "; no change.");
						return;
					}

					selector.DesiredAccount = accountName;
					Print("JaltaTraAccountRotator: Chart Trader account set to " + accountName + " (master).");
				}
				catch (Exception ex)
				{
					Print("JaltaTraAccountRotator: Chart Trader sync failed: " + ex.Message);
				}
			});
		}

		private int GetRotationAccountCount()
		{
			lock (stateLock)
			{
				return rotationAccounts.Count;
			}
		}

		/// <summary>
		/// Returns the follower names in rotation order, separated by commas, or '(none)' for an
		/// empty pool.
		/// </summary>
		private string GetRotationPoolSummaryForPrint()
		{
			lock (stateLock)
			{
				if (rotationAccounts.Count == 0)
					return "(none)";
				return string.Join(", ", rotationAccounts.Select(a => a.Name));
			}
		}

		private string GetActiveSlotSummaryLocked()
		{
			if (rotationAccounts.Count == 0)
				return "0/0";
			return (activeAccountIndex + 1).ToString() + "/" + rotationAccounts.Count.ToString();
		}

		/// <summary>
		/// Uses the same instrument lookup as GetPositionForInstrument, then reduces it to an
		/// effective position. No position on the instrument, or any exception, reads as Flat.
		/// </summary>
		private MarketPosition GetMarketPositionSafe(Account account)
		{
			try
			{
				return GetEffectiveMarketPosition(account.Positions.FirstOrDefault(p => p != null && p.Instrument == Instrument));
			}
			catch
			{
				return MarketPosition.Flat;
			}
		}

		/// <summary>
		/// Quantity 0 wins over the reported direction, so Long with Qty 0 gives Flat. Each
		/// property read is guarded on its own, so a getter that throws yields Flat.
		/// </summary>
		private static MarketPosition GetEffectiveMarketPosition(Position p)
		{
			if (p == null)
				return MarketPosition.Flat;

			try
			{
				if (p.Quantity == 0)
					return MarketPosition.Flat;
			}
			catch
			{
				return MarketPosition.Flat;
			}

			try
			{
				return p.MarketPosition;
			}
			catch
			{
				return MarketPosition.Flat;
			}
		}

		/// <summary>
		/// Returns whole-account realized P/L in USD, not limited to the chart instrument, so fills
		/// on other instruments also move the snapshots. An exception reads as 0.0.
		/// </summary>
		private double GetRealizedPnlSafe(Account account)
		{
			try
			{
				return account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
			}
			catch
			{
				return 0.0;
			}
		}

		/// <summary>
		/// Resets an out-of-range index to 0 instead of throwing: index 4 after the pool shrank to
		/// 3 returns the first follower. The caller must hold stateLock, because this may write
		/// activeAccountIndex.
		/// </summary>
		private Account GetActiveAccountLocked()
		{
			if (rotationAccounts.Count == 0)
				return null;
			if (activeAccountIndex < 0 || activeAccountIndex >= rotationAccounts.Count)
				activeAccountIndex = 0;
			return rotationAccounts[activeAccountIndex];
		}

		/// <summary>
		/// Wraps around, so with 3 followers the index goes 0, 1, 2, 0. An empty pool leaves the
		/// index unchanged.
		/// </summary>
		private void RotateToNextAccountLocked()
		{
			if (rotationAccounts.Count == 0)
				return;
			activeAccountIndex = (activeAccountIndex + 1) % rotationAccounts.Count;
		}

		/// <summary>
		/// Locking wrapper; GetActiveAccountNameLocked is the same without the lock. Both return
		/// 'None' for an empty pool.
		/// </summary>
		private string GetActiveAccountName()
		{
			lock (stateLock)
			{
				Account active = GetActiveAccountLocked();
				return active != null ? active.Name : "None";
			}
		}

		private string GetActiveAccountNameLocked()
		{
			Account active = GetActiveAccountLocked();
			if (active == null)
				return "None";
			return active.Name;
		}

		/// <summary>
		/// The states run in order. Configure clears the flag and the index. DataLoaded resolves
		/// the accounts and subscribes. Historical adds the button. Terminated clears the flag and
		/// the deferred check before tearing down the UI and unsubscribing.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = "Copies orders from a master account (default Sim101) to one follower at a time (slots 1–10), SimpleTradeCopier-style. After the active follower loses and flattens on this chart instrument, the next follower becomes the copy target. Loss detection uses realized P/L change and/or last open unrealized on this instrument.";
				Name = "JaltaTraAccountRotator";
				Calculate = Calculate.OnBarClose;
				IsOverlay = true;
				DisplayInDataBox = false;
				DrawOnPricePanel = false;
				DrawHorizontalGridLines = false;
				DrawVerticalGridLines = false;
				PaintPriceMarkers = false;
				ScaleJustification = ScaleJustification.Right;
				IsSuspendedWhileInactive = true;

				ThisTool = "Master (Sim101) copies to one rotation slot at a time; slot advances after follower loss on this instrument.";
				MasterAccountName = "Sim101";
				LogRotationDebug = false;
				SyncChartTraderAccount = true;
			}
			else if (State == State.Configure)
			{
				isRotationEnabled = false;
				activeAccountIndex = 0;
			}
			else if (State == State.DataLoaded)
			{
				ResolveAccountsAndSubscribe();
			}
			else if (State == State.Historical)
			{
				BuildToggleUi();
			}
			else if (State == State.Terminated)
			{
				// The flag is cleared first, so an idle callback or an order event still in flight
				// stops at its isRotationEnabled check.
				isRotationEnabled = false;
				deferredLossPending = false;
				deferredLossAccount = null;
				TeardownToggleUi();
				UnsubscribeAccounts();
			}
		}

		/// <summary>
		/// Left empty: all the work happens in account and UI events, not on bars.
		/// </summary>
		protected override void OnBarUpdate()
		{
		}

		public override string DisplayName
		{
			get { return "JaltaTra Account Rotator"; }
		}

		/// <summary>
		/// Holds help text for the property grid. XmlIgnore keeps it out of XML serialization.
		/// </summary>
		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(Name = "Support/HowToUse/SetUp -> :", Order = 0, GroupName = "0. Support")]
		public string ThisTool { get; set; }

		/// <summary>
		/// Resolved into masterAccount at DataLoaded. Later reads of this property serve only as a
		/// fallback name for labels, debug output and the Chart Trader sync.
		/// </summary>
		[NinjaScriptProperty]
		[RefreshProperties(RefreshProperties.All)]
		[Display(Name = "Master account (copy from)", Description = "Orders on this account for this chart instrument are copied to the active follower (default Sim101). Rotation slots 1–10 cannot use this same account name; matching slots are ignored (case-insensitive).", Order = 0, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(AccountNameConverter))]
		public string MasterAccountName { get; set; }

		/// <summary>
		/// Slot numbers set the rotation order. To join the pool, a name must match an account
		/// exactly, including case, and must differ from the master.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 1", Order = 1, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_1 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 2", Order = 2, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_2 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 3", Order = 3, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_3 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 4", Order = 4, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_4 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 5", Order = 5, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_5 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 6", Order = 6, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_6 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 7", Order = 7, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_7 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 8", Order = 8, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_8 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 9", Order = 9, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_9 { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Rotation slot 10", Order = 10, GroupName = "1. Master & followers")]
		[TypeConverter(typeof(RotatorFollowerAccountNameConverter))]
		public string Accountname_10 { get; set; }

		/// <summary>
		/// Gates every DbgRot line, the slot report printed at DataLoaded and the extra note
		/// printed when the rotator is switched on.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Log rotation debug", Description = "When true, prints detailed lines to the Output window (instrument vs chart, pool slot resolution, position transitions, realized/unrealized, deferred checks). Turn off after troubleshooting.", Order = 0, GroupName = "2. Debug")]
		public bool LogRotationDebug { get; set; }

		/// <summary>
		/// Checked on each sync request, which happens when the rotator is switched on and after
		/// each rotation. When false, RequestChartTraderAccountSync returns before touching the
		/// chart.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Sync Chart Trader account", Description = "When true, after follower rotation (and when you turn the rotator ON), sets Chart Trader to the master account via ChartTraderControlAccountSelector.DesiredAccount so manual/strategy orders stay on Sim101. Unsupported as a stable NT API; disable if needed.", Order = 0, GroupName = "3. Chart Trader")]
		public bool SyncChartTraderAccount { get; set; }
	}
}
