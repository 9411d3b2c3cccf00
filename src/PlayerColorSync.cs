/*
 * Assigns each connected player a compass icon color from a configurable palette of up to thirty
 * slots and shares those assignments from the server to clients. Config changes only mark the
 * palette dirty. Update then rebuilds the palette, and on a server that is the source of truth
 * ReconcilePlayers drops stale assignments, gives free slots to new players and publishes a
 * player-id-to-color dictionary through a synced value. OnColorsChanged turns that dictionary into
 * activePlayerColors, which TryGetColor reads. Register must run first, because RefreshPalette
 * reads the config entries it creates, and session resets clear all per-session state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

using UnityEngine;
using HarmonyLib;
using ConditionalConfigSync;

using static Compass.Compass;

namespace Compass
{
	internal static class PlayerColorSync
	{
		private const string configSection = "Player colors";
		private const int colorCount = 30;
		/// <summary>
		/// Only twenty defaults exist for thirty slots, so slots 21 to 30 start as Color.clear and
		/// stay unused until configured.
		/// </summary>
		private static readonly Color32[] defaultColors = new Color32[] {
			new Color32(204, 100, 100, 255), new Color32(132, 180, 212, 255), new Color32(220, 204, 100, 255),
			new Color32(76, 188, 124, 255), new Color32(164, 140, 212, 255), new Color32(228, 164, 84, 255),
			new Color32(60, 164, 148, 255), new Color32(204, 100, 188, 255), new Color32(220, 212, 188, 255),
			new Color32(164, 188, 100, 255), new Color32(77, 123, 193, 255), new Color32(233, 160, 198, 255),
			new Color32(197, 144, 127, 255), new Color32(145, 228, 224, 255), new Color32(205, 192, 238, 255),
			new Color32(232, 123, 79, 255), new Color32(137, 156, 168, 255), new Color32(240, 182, 154, 255),
			new Color32(161, 214, 172, 255), new Color32(199, 223, 120, 255)
		};
		private static readonly ConfigEntry<Color>[] colorEntries = new ConfigEntry<Color>[colorCount];
		/// <summary>
		/// Opaque color per slot, indexed like colorEntries; it is read only for slots that are
		/// active.
		/// </summary>
		private static readonly Color32[] slotColors = new Color32[colorCount];
		/// <summary>
		/// A slot is active when its alpha is above zero, all components are finite and its RGB is
		/// the first occurrence in slot order.
		/// </summary>
		private static readonly bool[] activeSlots = new bool[colorCount];
		/// <summary>
		/// Number of players holding each slot, rebuilt on every reconcile and used by SelectSlot
		/// to find unused slots.
		/// </summary>
		private static readonly int[] slotUseCounts = new int[colorCount];
		private static readonly List<Color32> palette = new List<Color32>(colorCount);
		private static readonly HashSet<Color32> uniqueColors = new HashSet<Color32>();
		/// <summary>
		/// Keys are player id strings as produced by ToString; this map is filled only while this
		/// peer is the source-of-truth server.
		/// </summary>
		private static readonly Dictionary<string, int> serverSlots = new Dictionary<string, int>(StringComparer.Ordinal);
		private static readonly List<string> connectedPlayers = new List<string>();
		private static readonly HashSet<string> connectedPlayerSet = new HashSet<string>(StringComparer.Ordinal);
		private static readonly List<string> removedPlayers = new List<string>();
		private static readonly Dictionary<Splatform.PlatformUserID, Color32> activePlayerColors = new Dictionary<Splatform.PlatformUserID, Color32>();
		private static readonly List<int> freeSlots = new List<int>(colorCount);
		private static readonly System.Random random = new System.Random();
		private static ConfigEntry<bool> enabled;
		private static ConfigEntry<bool> randomAssignment;
		private static CustomSyncedValue<Dictionary<string, Color>> syncedColors;
		/// <summary>
		/// Where SelectSlot starts scanning, kept just past the last assigned slot so palette-order
		/// assignment continues round-robin.
		/// </summary>
		private static int nextSlot;
		private static bool paletteDirty = true;

		[HarmonyPatch(typeof(ZNet), "Awake")]
		static class ZNet_Awake_PlayerColors
		{
			static void Prefix()
			{
				PlayerColorSync.ResetSession();
			}
		}

		[HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
		static class ZNet_UpdatePlayerList_PlayerColors
		{
			static void Postfix(ZNet __instance)
			{
				PlayerColorSync.ReconcilePlayers(__instance);
			}
		}

		[HarmonyPatch(typeof(ZNet), "OnDestroy")]
		static class ZNet_OnDestroy_PlayerColors
		{
			static void Prefix()
			{
				PlayerColorSync.ResetSession();
			}
		}

		internal static bool Enabled
		{
			// Both this section's toggle and the mod-wide toggle must be on; it is false before
			// Register creates the entry.
			get { return enabled != null && enabled.Value && modEnabled.Value; }
		}

		internal static IReadOnlyList<Color32> Palette
		{
			get { return palette; }
		}

		internal static IEnumerable<Color32> AssignedColors
		{
			get { return activePlayerColors.Values; }
		}

		internal static void Register(
			Func<string, string, bool, string, ConfigEntry<bool>> boolConfig,
			Func<string, string, Color, string, ConfigEntry<Color>> colorConfig)
		{
			enabled = boolConfig(configSection, "Enabled", true, "Use a different color for each player's compass icon. Install Compass on the server and clients to share the same colors. Map icons are not changed.");
			randomAssignment = boolConfig(configSection, "Random assignment", false, "Choose a random unused color when a player connects. When disabled, use palette order. When all colors are in use, reuse them in palette order.");
			enabled.SettingChanged += OnConfigChanged;
			randomAssignment.SettingChanged += OnConfigChanged;
			for (int i = 0; i < colorCount; i++)
			{
				Color defaultColor = i < defaultColors.Length ? defaultColors[i] : Color.clear;
				colorEntries[i] = colorConfig(configSection, "Color " + (i + 1).ToString("00"), defaultColor, "Player icon color. Set alpha to 0 to leave this slot unused. Other alpha values keep the original icon transparency. Duplicate RGB colors use one slot.");
				colorEntries[i].SettingChanged += OnConfigChanged;
			}

			// Starts as an empty ordinal dictionary so clients see no colors until the server
			// publishes.
			syncedColors = new CustomSyncedValue<Dictionary<string, Color>>(
				configSync, configSection, new Dictionary<string, Color>(StringComparer.Ordinal));
			syncedColors.ValueChanged += OnColorsChanged;
			configSync.SourceOfTruthChanged += OnSourceOfTruthChanged;
			configSync.ServerConnectionReset += ResetSession;
			// paletteDirty starts true, so this call builds the initial palette.
			RefreshPalette();
		}

		private static void OnConfigChanged(object sender, EventArgs e)
		{
			// The rebuild waits for the next Update, so several setting changes cause only one
			// rebuild and reconcile.
			paletteDirty = true;
		}

		internal static void Update()
		{
			if (!paletteDirty) return;

			RefreshPalette();
			// Reconciling right after the rebuild drops players whose slots just became inactive
			// and republishes the colors.
			ReconcilePlayers(ZNet.instance);
		}

		private static void RefreshPalette()
		{
			if (!paletteDirty) return;

			paletteDirty = false;
			palette.Clear();
			uniqueColors.Clear();
			Array.Clear(activeSlots, 0, activeSlots.Length);
			for (int i = 0; i < colorEntries.Length; i++)
			{
				Color configuredColor = colorEntries[i].Value;
				if (configuredColor.a <= 0f) continue;
				if (!IsFinite(configuredColor.r) || !IsFinite(configuredColor.g) || !IsFinite(configuredColor.b) || !IsFinite(configuredColor.a))
				{
					LogWarning("Player color " + (i + 1).ToString("00") + " contains an invalid color value. This slot is not used.");
					continue;
				}

				// The Color32 conversion is followed by forcing alpha to 255, so slots differing
				// only in alpha collapse to one color: (1,0,0,0.5) and (1,0,0,1) both become
				// (255,0,0,255), and the later slot is skipped as a duplicate.
				Color32 color = configuredColor;
				color.a = 255;
				slotColors[i] = color;
				// A duplicate still updates slotColors but stays inactive and adds nothing to the
				// palette.
				if (!uniqueColors.Add(color)) continue;
				activeSlots[i] = true;
				palette.Add(color);
			}

			PlayerIconColors.InvalidatePalette();
		}

		private static bool IsFinite(float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		private static void ReconcilePlayers(ZNet network)
		{
			// Only the source-of-truth server assigns slots; other peers just receive the synced
			// dictionary.
			if (network == null || network.HaveStopped || !network.IsServer() || !configSync.IsSourceOfTruth || syncedColors == null) return;

			RefreshPalette();
			connectedPlayers.Clear();
			connectedPlayerSet.Clear();
			foreach (ZNet.PlayerInfo player in network.GetPlayerList())
			{
				if (!player.m_userInfo.m_id.IsValid) continue;
				string key = player.m_userInfo.m_id.ToString();
				// A player listed twice is counted once.
				if (!connectedPlayerSet.Add(key)) continue;

				connectedPlayers.Add(key);
			}

			removedPlayers.Clear();
			foreach (KeyValuePair<string, int> assignment in serverSlots)
			{
				// Assignments for disconnected players or slots that became inactive are collected
				// first and removed afterwards, because removing from a dictionary while
				// enumerating it throws.
				if (!connectedPlayerSet.Contains(assignment.Key) || !activeSlots[assignment.Value])
				{
					removedPlayers.Add(assignment.Key);
				}
			}
			foreach (string playerId in removedPlayers)
			{
				serverSlots.Remove(playerId);
			}

			Array.Clear(slotUseCounts, 0, slotUseCounts.Length);
			foreach (int slot in serverSlots.Values)
			{
				slotUseCounts[slot]++;
			}

			// New players are handled in player-list order. A negative slot means no slot is
			// active, so the remaining players get no color.
			foreach (string playerId in connectedPlayers)
			{
				if (serverSlots.ContainsKey(playerId)) continue;

				int slot = SelectSlot();
				if (slot < 0)
				{
					break;
				}

				serverSlots.Add(playerId, slot);
				slotUseCounts[slot]++;
				// Wraps around, so choosing slot 29 sets nextSlot to 0.
				nextSlot = (slot + 1) % colorCount;
			}

			Dictionary<string, Color> updatedColors = new Dictionary<string, Color>(StringComparer.Ordinal);
			// When disabled, slot assignments are kept but an empty dictionary is published, so no
			// peer shows custom colors.
			if (enabled.Value)
			{
				foreach (KeyValuePair<string, int> assignment in serverSlots)
				{
					updatedColors.Add(assignment.Key, slotColors[assignment.Value]);
				}
			}

			// Skips publishing when nothing changed, which avoids resending on every player-list
			// update.
			if (!ColorsEqual(syncedColors.Value, updatedColors))
			{
				syncedColors.AssignLocalValueIfChanged(updatedColors);
			}
		}

		/// <summary>
		/// Scans all thirty slots starting at nextSlot with wraparound and collects active slots
		/// that have no users. For example, with nextSlot 5, slot 5 used once and slot 6 unused,
		/// palette order returns 6. When every active slot is taken, the first active slot in scan
		/// order is reused, and -1 is returned when none is active. Random assignment picks
		/// uniformly among the free slots.
		/// </summary>
		private static int SelectSlot()
		{
			freeSlots.Clear();
			int firstActive = -1;
			for (int offset = 0; offset < colorCount; offset++)
			{
				int slot = (nextSlot + offset) % colorCount;
				if (!activeSlots[slot]) continue;
				if (firstActive < 0) firstActive = slot;
				if (slotUseCounts[slot] == 0) freeSlots.Add(slot);
			}

			if (freeSlots.Count == 0) return firstActive;
			return freeSlots[randomAssignment.Value ? random.Next(freeSlots.Count) : 0];
		}

		private static bool ColorsEqual(Dictionary<string, Color> left, Dictionary<string, Color> right)
		{
			// A null left side counts as different. The right side comes from ReconcilePlayers and
			// is never null there.
			if (left == null || left.Count != right.Count) return false;
			foreach (KeyValuePair<string, Color> assignment in right)
			{
				if (!left.TryGetValue(assignment.Key, out Color value) || !value.Equals(assignment.Value)) return false;
			}
			return true;
		}

		/// <summary>
		/// Rebuilds the lookup from scratch on every change. Each id string is parsed back into a
		/// PlatformUserID, and entries that are malformed, invalid, transparent or non-finite are
		/// skipped because the data comes from another peer.
		/// </summary>
		private static void OnColorsChanged()
		{
			activePlayerColors.Clear();
			if (syncedColors.Value != null)
			{
				foreach (KeyValuePair<string, Color> assignment in syncedColors.Value)
				{
					Splatform.PlatformUserID playerId;
					try
					{
						playerId = new Splatform.PlatformUserID(assignment.Key);
					}
					catch (Exception exception)
					{
						LogWarning("Received an invalid player color identifier: " + exception.Message);
						continue;
					}

					Color configuredColor = assignment.Value;
					if (!playerId.IsValid ||
						configuredColor.a <= 0f ||
						!IsFinite(configuredColor.r) || !IsFinite(configuredColor.g) || !IsFinite(configuredColor.b) || !IsFinite(configuredColor.a))
					{
						continue;
					}

					Color32 color = configuredColor;
					color.a = 255;
					activePlayerColors[playerId] = color;
				}
			}
			PlayerIconColors.InvalidateAssignments();
		}

		/// <summary>
		/// Returns false for any player without a published color, including every player when the
		/// feature is disabled on the server.
		/// </summary>
		internal static bool TryGetColor(ZNet.PlayerInfo player, out Color32 color)
		{
			return activePlayerColors.TryGetValue(player.m_userInfo.m_id, out color);
		}

		private static void OnSourceOfTruthChanged(bool isSourceOfTruth)
		{
			// When this peer stops being the source of truth, its server-side assignments are
			// discarded and the published value is emptied.
			if (isSourceOfTruth) return;

			serverSlots.Clear();
			nextSlot = 0;
			syncedColors.AssignLocalValueIfChanged(new Dictionary<string, Color>(StringComparer.Ordinal));
		}

		/// <summary>
		/// Setting paletteDirty makes the next Update rebuild the palette and reconcile. The
		/// null-conditional is needed because syncedColors stays null until Register runs.
		/// </summary>
		private static void ResetSession()
		{
			serverSlots.Clear();
			connectedPlayers.Clear();
			connectedPlayerSet.Clear();
			removedPlayers.Clear();
			activePlayerColors.Clear();
			nextSlot = 0;
			paletteDirty = true;
			syncedColors?.AssignLocalValueIfChanged(new Dictionary<string, Color>(StringComparer.Ordinal));
			PlayerIconColors.Reset();
		}

		/// <summary>
		/// Detaches every handler that Register attached, then resets the session; it needs
		/// Register to have run because it dereferences the entries directly.
		/// </summary>
		internal static void Shutdown()
		{
			if (syncedColors != null) syncedColors.ValueChanged -= OnColorsChanged;
			configSync.SourceOfTruthChanged -= OnSourceOfTruthChanged;
			configSync.ServerConnectionReset -= ResetSession;
			enabled.SettingChanged -= OnConfigChanged;
			randomAssignment.SettingChanged -= OnConfigChanged;
			foreach (ConfigEntry<Color> color in colorEntries) color.SettingChanged -= OnConfigChanged;
			ResetSession();
		}
	}
}
