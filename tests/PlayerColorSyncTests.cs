/*
 * Tests, through Host, how player colours are assigned and published. The cases cover palette
 * settings taking effect on the next frame, which players get colours on a server, slot picking
 * order, random picking, turning colours off, a client taking the server's map, and session
 * changes clearing colours. Each test builds and disposes its own Host because the mod's state is
 * static.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Compass.Tests;

public class PlayerColorSyncTests
{
    private static readonly Color32 color01 = new Color32(204, 100, 100, 255);
    private static readonly Color32 color02 = new Color32(132, 180, 212, 255);
    private static readonly Color32 color03 = new Color32(220, 204, 100, 255);

    [Fact]
    public void SettingsChangeThePaletteTogetherOnTheNextFrameAndMovePlayersOffUnusedSlots()
    {
        using Host host = new Host();
        host.Join("Steam_1");
        host.Setting<Color>("Color 01").Value = new Color(1f, 0f, 0f, 0f);
        host.Setting<Color>("Color 03").Value = new Color32(132, 180, 212, 128);
        host.Setting<Color>("Color 04").Value = new Color(float.NaN, 0f, 0f, 1f);
        host.Setting<Color>("Color 21").Value = new Color(0f, 0f, 1f, 1f);
        // Still 20 colours with Steam_1 on Color 01, because the setting changes above wait for
        // the next frame.
        Assert.Equal(20, PlayerColorSync.Palette.Count);
        Assert.Equal(color01, host.ColorOf("Steam_1"));

        host.Frame();
        // 20 defaults, minus Color 01 (alpha 0), Color 03 (alpha 128) and Color 04 (NaN), plus the
        // new Color 21, gives 18; Color 02 becomes first and Color 21 last.
        Assert.Equal(18, PlayerColorSync.Palette.Count);
        Assert.Equal(color02, PlayerColorSync.Palette[0]);
        Assert.Equal(new Color32(0, 0, 255, 255), PlayerColorSync.Palette[^1]);
        Assert.Single(host.log.ToString().Split('\n'), line => line.Contains("Player color 04 contains an invalid color value"));
        // Color 01 left the palette, so Steam_1 moves to color02.
        Assert.Equal(color02, host.ColorOf("Steam_1"));
    }

    [Fact]
    public void ServerGivesEachValidPlayerAColorAndPublishesTheMap()
    {
        using Host host = new Host();
        // A default PlayerInfo has an invalid id and Steam_1 is listed twice, so only two keys are
        // expected.
        host.network.m_players.Add(default);
        host.Join("Steam_1", "Steam_2", "Steam_1");
        Assert.Equal(new[] { "Steam_1", "Steam_2" }, host.Published.Keys.OrderBy(key => key));
        Assert.Equal(color01, (Color32)host.Published["Steam_1"]);
        Assert.Equal(color02, host.ColorOf("Steam_2"));
    }

    [Fact]
    public void SlotsGoInPaletteOrderAfterTheLastPickAndWrapAroundThenAreReused()
    {
        using Host host = new Host();
        for (int slot = 3; slot <= 20; ++slot) host.Setting<Color>("Color " + slot.ToString("00")).Value = Color.clear;
        // With Color 03 to 20 cleared, the palette is Color 01, 02 and 30, so Steam_1 and Steam_2
        // take 01 and 02.
        host.Setting<Color>("Color 30").Value = new Color(0f, 0f, 1f, 1f);
        Color32 color30 = new Color32(0, 0, 255, 255);
        host.Frame();
        host.Join("Steam_1", "Steam_2");
        host.Leave("Steam_1");
        // Steam_3 takes the slot after the last pick, not the freed one; Steam_4 wraps around to it; then
        // every slot is taken and the next ones are reused in order, again wrapping after Color 30.
        host.Join("Steam_3", "Steam_4", "Steam_5", "Steam_6", "Steam_7");
        Assert.Equal(new Color32?[] { color30, color01, color02, color30, color01 },
            new[] { "Steam_3", "Steam_4", "Steam_5", "Steam_6", "Steam_7" }.Select(host.ColorOf));
    }

    [Fact]
    public void RandomAssignmentPicksOnlyFreeSlots()
    {
        using Host host = new Host();
        host.Setting<bool>("Random assignment").Value = true;
        host.Frame();
        // Twenty players against the twenty default colours; if all colours are distinct, no slot
        // was picked twice.
        string[] players = Enumerable.Range(1, 20).Select(player => "Steam_" + player).ToArray();
        host.Join(players);
        Assert.Equal(20, players.Select(host.ColorOf).Distinct().Count());
    }

    [Fact]
    public void TurningPlayerColorsOffPublishesAnEmptyMapAndKeepsTheSlots()
    {
        using Host host = new Host();
        host.Join("Steam_1", "Steam_2");
        host.Leave("Steam_1");
        host.Setting<bool>("Enabled").Value = false;
        host.Frame();
        Assert.Empty(host.Published);
        Assert.Null(host.ColorOf("Steam_2"));

        // Re-enabling gives Steam_2 back color02, the slot it kept, not Color 01 freed by Steam_1.
        host.Setting<bool>("Enabled").Value = true;
        host.Frame();
        Assert.Equal(color02, host.ColorOf("Steam_2"));
    }

    [Fact]
    public void ClientTakesTheServerMapAndSkipsInvalidEntries()
    {
        using Host host = new Host();
        // As a client the peer publishes nothing of its own.
        host.network.m_isServer = false;
        host.Join("Steam_7", "Steam_8", "Steam_9");
        Assert.Empty(host.Published);

        Compass.configSync.ReceiveServerValues(new Dictionary<string, object>
        {
            ["Player colors"] = new Dictionary<string, Color>
            {
                ["Steam_7"] = new Color(0f, 0f, 1f, 1f), ["not-an-id"] = new Color(1f, 1f, 0f, 1f), ["Steam_8"] = Color.clear
            }
        });
        // Steam_8's clear colour and Steam_9's absence from the map both leave those players
        // without a colour.
        Assert.Equal(new Color32(0, 0, 255, 255), host.ColorOf("Steam_7"));
        Assert.Null(host.ColorOf("Steam_8"));
        Assert.Null(host.ColorOf("Steam_9"));
        Assert.Single(host.log.ToString().Split('\n'), line => line.Contains("invalid player color identifier: 'not-an-id'"));
    }

    [Fact]
    public void SessionChangesClearColors()
    {
        using Host host = new Host();
        host.Join("Steam_1");
        ZNet other = new GameObject("ZNet").AddComponent<ZNet>();
        Assert.Null(host.ColorOf("Steam_1"));
        Assert.Empty(host.Published);
        host.Join("Steam_2");
        // Destroying other sets ZNet.instance to null, so host.network is no longer the instance.
        Object.Destroy(other.gameObject);
        Assert.Null(host.ColorOf("Steam_2"));

        host.Join("Steam_3");
        // An empty server map makes this peer a client; ending the connection is expected to leave
        // Steam_3 uncoloured.
        Compass.configSync.ReceiveServerValues(new Dictionary<string, object>());
        Assert.Empty(Compass.configSync.Find<Dictionary<string, Color>>("Player colors").LocalValue);
        Compass.configSync.EndServerConnection();
        Assert.Null(host.ColorOf("Steam_3"));
        Assert.Empty(host.Published);
    }
}
