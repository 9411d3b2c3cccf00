/*
 * Checks the plugin lifecycle. Awake binds the settings and patches exactly six game methods, and
 * a joined player gets a colour and an icon. Destroying the mod object then clears that colour and
 * stops anything being published for later joins.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Compass.Tests;

public class StartTests
{
    [Fact]
    public void AwakeBindsSettingsAndPatchesTheGameAndOnDestroyStopsEverything()
    {
        using Host host = new Host();
        // Binding an existing section and key returns the entry already bound, so the false
        // default here is ignored.
        Assert.Same(Compass.modEnabled, host.plugin.Config.Bind("General", "Enabled", false, ""));
        Assert.Equal(new Color32(204, 100, 100, 255), (Color32)host.Setting<Color>("Color 01").Value);
        Assert.Equal(0f, host.Setting<Color>("Color 30").Value.a);
        Assert.Equal(
            new[] { "Minimap.Awake", "Minimap.OnDestroy", "Minimap.UpdatePlayerPins", "ZNet.Awake", "ZNet.OnDestroy", "ZNet.UpdatePlayerList" },
            Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name));

        host.Join("Steam_1");
        host.Frame();
        Assert.NotNull(host.ColorOf("Steam_1"));
        Assert.NotSame(host.marker, CompassHUD.pinsList[0].image.sprite);

        Object.Destroy(host.modObject);
        Assert.Null(host.ColorOf("Steam_1"));
        host.Join("Steam_2");
        Assert.Empty(host.Published);
    }
}
