/*
 * Builds a fresh world around the plug-in for each test and tears it down. The constructor
 * captures console output in log so tests can search warnings, then creates the plug-in, a server
 * ZNet and a minimap whose public-position image and player icon both use the marker. Join and
 * Leave edit the network's player list and then call UpdatePlayerList, as the game does after a
 * change. Frame updates the map before the plug-in. Dispose destroys the objects, which runs their
 * OnDestroy methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The mod keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Compass.Tests;

/// <summary>
/// Plays BepInEx and the game for a test: creates the plug-in, a server network and a map whose player
/// marker is a 2x2 sprite cut from a 4x4 atlas, with a red bottom row and a blue top row.
/// </summary>
internal sealed class Host : IDisposable
{
    internal static readonly Color32 red = new Color32(200, 40, 40, 255);
    internal static readonly Color32 blue = new Color32(40, 120, 200, 255);
    private readonly TextWriter console = Console.Out;
    internal readonly StringWriter log = new StringWriter();
    internal readonly GameObject modObject = new GameObject("BepInEx_Manager");
    internal readonly Compass plugin;
    internal readonly ZNet network;
    internal readonly Minimap minimap;
    internal readonly Sprite marker = Marker(red);

    internal Host()
    {
        // Redirected before the plug-in exists, so everything it writes from Awake onward lands in
        // log.
        Console.SetOut(log);
        plugin = modObject.AddComponent<Compass>();
        network = new GameObject("ZNet").AddComponent<ZNet>();
        network.m_isServer = true;
        minimap = new GameObject("Minimap").AddComponent<Minimap>();
        minimap.m_publicPosition = new GameObject("Public position").AddComponent<Toggle>();
        Image image = new GameObject("Public position image").AddComponent<Image>();
        image.sprite = marker;
        minimap.m_publicPosition.graphic = image;
        minimap.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Player, m_icon = marker });
    }

    internal static Sprite Marker(Color32 arrow)
    {
        Texture2D atlas = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[16];
        // i / 4 == 1 picks pixels 4 to 7, which is texture row 1 counted from the bottom; the 2x2
        // rect at (1,1) covers rows 1 and 2, so the sprite's bottom row takes arrow and its top
        // row is blue.
        for (int i = 0; i < pixels.Length; ++i) pixels[i] = i / 4 == 1 ? arrow : blue;
        atlas.SetPixels32(pixels);
        return Sprite.Create(atlas, new Rect(1, 1, 2, 2), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, default);
    }

    internal static ZNet.PlayerInfo Player(string id) => new ZNet.PlayerInfo { m_userInfo = { m_id = new PlatformUserID(id) } };

    internal ConfigEntry<T> Setting<T>(string key) => plugin.Config.Bind("Player colors", key, default(T), "");

    internal Dictionary<string, Color> Published => Compass.configSync.Find<Dictionary<string, Color>>("Player colors").Value;

    internal Color32? ColorOf(string id) => PlayerColorSync.TryGetColor(Player(id), out Color32 color) ? color : null;

    internal void Join(params string[] ids)
    {
        foreach (string id in ids) network.m_players.Add(Player(id));
        network.UpdatePlayerList();
    }

    internal void Leave(string id)
    {
        // Removes every entry with that id, duplicates included.
        network.m_players.RemoveAll(player => player.m_userInfo.m_id.ToString() == id);
        network.UpdatePlayerList();
    }

    internal void Frame()
    {
        minimap.gameObject.SendMessage("Update");
        modObject.SendMessage("Update");
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(minimap.gameObject);
        UnityEngine.Object.Destroy(network.gameObject);
        UnityEngine.Object.Destroy(modObject);
        // The property is static, so a value set by one test would otherwise carry into the next.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        Console.SetOut(console);
    }
}
