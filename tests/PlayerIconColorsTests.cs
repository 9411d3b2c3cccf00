/*
 * Tests that player pins get recoloured icons. After a player joins and a frame runs,
 * PlayerIconColors.TryGetIcon should give a sprite for that player's pin, and the matching
 * CompassHUD pin image should show it. When no icon exists, the image falls back to the game's
 * marker sprite. The cases cover a marker with no red, a null graphics device and the mod being
 * turned off.
 */
using UnityEngine;
using Xunit;

namespace Compass.Tests;

public class PlayerIconColorsTests
{
    [Fact]
    public void IconsRecolourReddishPixelsAndFollowEachPlayerPin()
    {
        using Host host = new Host();
        host.Join("Steam_1");
        host.Frame();
        Assert.True(PlayerIconColors.TryGetIcon(host.minimap.m_playerPins[0], out Sprite icon));
        // Red excess 160 is the strongest, so Color 01 (204, 100, 100) is added in full less the excess.
        Assert.Equal(new[] { new Color32(244, 140, 140, 255), new Color32(244, 140, 140, 255), Host.blue, Host.blue }, icon.texture.GetPixels32());
    }

    [Fact]
    public void CompassShowsThePlayerIconElseTheGameMarker()
    {
        using Host host = new Host();
        // A default player entry comes before the joined one, so pin 0 is expected to keep the
        // marker while pin 1 gets an icon.
        host.network.m_players.Add(default);
        host.Join("Steam_1");
        host.Frame();
        Assert.Same(host.marker, CompassHUD.pinsList[0].image.sprite);
        PlayerIconColors.TryGetIcon(host.minimap.m_playerPins[1], out Sprite icon);
        Assert.Same(icon, CompassHUD.pinsList[1].image.sprite);
    }

    [Fact]
    public void MarkerWithoutRedFailsOnceAndPinsKeepTheMarker()
    {
        using Host host = new Host();
        // An all-blue marker has no reddish pixels to recolour, so building an icon from it must
        // fail.
        Sprite marker = Host.Marker(Host.blue);
        host.minimap.m_publicPosition = null;
        host.minimap.m_icons[0].m_icon = marker;
        host.Join("Steam_1");
        host.Frame();
        // Changing the colour and running another frame gives the icon code a second try, yet the
        // log check expects the missing-red message only once.
        host.Setting<Color>("Color 01").Value = Color.clear;
        host.Frame();
        Assert.Single(host.log.ToString().Split('\n'), line => line.Contains("no red pixels"));
        Assert.False(PlayerIconColors.TryGetIcon(host.minimap.m_playerPins[0], out _));
        Assert.Same(marker, CompassHUD.pinsList[0].image.sprite);
    }

    [Fact]
    public void NoIconsWithoutAGraphicsDevice()
    {
        using Host host = new Host();
        // With no graphics device, textures can't be built, so no icon should exist.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        host.Join("Steam_1");
        host.Frame();
        Assert.False(PlayerIconColors.TryGetIcon(host.minimap.m_playerPins[0], out _));
    }

    [Fact]
    public void IconsDroppedWhileOffSendCompassImagesBackToTheMarker()
    {
        using Host host = new Host();
        host.Join("Steam_1");
        host.Frame();
        Sprite icon = CompassHUD.pinsList[0].image.sprite;
        host.Setting<bool>("Enabled").Value = false;
        PlayerIconColors.Update();
        // Unity's bool conversion is false for a destroyed object, so this proves the icon was
        // destroyed when the mod was turned off.
        Assert.False(icon);
        Assert.Same(host.marker, CompassHUD.pinsList[0].image.sprite);
    }
}
