/*
 * Plug-in entry point. Awake binds the enabled setting, creates the ConfigSync, registers player
 * colour sync and applies this assembly's Harmony patches. Each frame, Update refreshes colours,
 * icons and compass pins. OnDestroy shuts the sync down and removes the patches.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;

namespace Compass
{
	[BepInPlugin(GUID, "Compass", "1.0.0")]
	public class Compass : BaseUnityPlugin
	{
		private const string GUID = "compass";
		internal static ConfigEntry<bool> modEnabled;
		internal static ConfigSync configSync;
		private static Compass instance;
		private Harmony harmony;

		private void Awake()
		{
			instance = this;
			modEnabled = Config.Bind("General", "Enabled", true, "Enable the mod.");
			configSync = new ConfigSync(GUID);
			PlayerColorSync.Register(Config.Bind, Config.Bind);
			harmony = new Harmony(GUID);
			harmony.PatchAll(Assembly.GetExecutingAssembly());
		}

		private void Update()
		{
			PlayerColorSync.Update();
			// This runs before UpdatePins, which reads TryGetIcon, so the pins show this frame's
			// icons.
			PlayerIconColors.Update();
			CompassHUD.UpdatePins();
		}

		private void OnDestroy()
		{
			PlayerColorSync.Shutdown();
			harmony.UnpatchAll(GUID);
		}

		internal static void LogWarning(string message)
		{
			instance.Logger.LogWarning(message);
		}
	}
}
