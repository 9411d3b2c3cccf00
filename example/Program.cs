// Plays the host's part for Compass: BepInEx creates the plug-in, the game creates its network and map and
// runs the frames. Everything here goes through the stand-ins in stubs/ and the mod's own calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Compass;
using ConditionalConfigSync;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

GameObject modObject = new GameObject("BepInEx_Manager");
Compass.Compass plugin = modObject.AddComponent<Compass.Compass>();
ZNet network = new GameObject("ZNet").AddComponent<ZNet>();
network.m_isServer = true;
GameObject mapObject = new GameObject("Minimap");
Minimap minimap = mapObject.AddComponent<Minimap>();

// The player marker is cut from a larger atlas: a red arrow (rows 1 and 2) on a white disc.
Texture2D atlas = new Texture2D(8, 8, TextureFormat.RGBA32, false);
Color32[] atlasPixels = new Color32[64];
for (int i = 0; i < 64; ++i) atlasPixels[i] = i / 8 is 3 or 4 ? new Color32(200, 40, 40, 255) : new Color32(255, 255, 255, 255);
atlas.SetPixels32(atlasPixels);
Sprite marker = Sprite.Create(atlas, new Rect(2, 2, 4, 4), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, default);
marker.name = "game player marker";
minimap.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Player, m_icon = marker });
Image markerImage = new GameObject("Public position").AddComponent<Image>();
markerImage.sprite = marker;
minimap.m_publicPosition = new GameObject("Public position toggle").AddComponent<Toggle>();
minimap.m_publicPosition.graphic = markerImage;

ConfigEntry<Color> Setting(string key) => plugin.Config.Bind("Player colors", key, Color.clear, "");
void Frame()
{
    mapObject.SendMessage("Update");
    modObject.SendMessage("Update");
}
void Players(string heading)
{
    Console.WriteLine(heading);
    foreach (ZNet.PlayerInfo player in network.GetPlayerList())
        Console.WriteLine($"  {player.m_userInfo.m_id}: " + (PlayerColorSync.TryGetColor(player, out Color32 color) ? color.ToString() : "no colour"));
}
void Pins()
{
    // Pixel 4 is the first red pixel of the 4x4 marker; the recoloured icon has the player's colour there.
    foreach (CompassHUD.PinElement pin in CompassHUD.pinsList)
        Console.WriteLine(pin.image.sprite == marker ? "  compass pin shows the game's marker"
            : $"  compass pin icon '{pin.image.sprite.name}', arrow pixel {pin.image.sprite.texture.GetPixels32()[4]}");
}
void PublishedMap(string heading)
{
    Dictionary<string, Color> map = Compass.Compass.configSync.Find<Dictionary<string, Color>>("Player colors").Value;
    Console.WriteLine($"{heading}: {{{string.Join(", ", map.Select(entry => $"{entry.Key} = {(Color32)entry.Value}"))}}}");
}
ZNet.PlayerInfo Player(string id) => new ZNet.PlayerInfo { m_userInfo = { m_id = new PlatformUserID(id) } };

network.m_players.AddRange(new[] { Player("Steam_1"), Player("Steam_2"), Player("Steam_3") });
network.UpdatePlayerList();
Frame();
Players("Three players connect to the server and get the first palette colours:");
Pins();

Setting("Color 02").Value = new Color(0.5f, 0.5f, 0.5f, 0f);
Setting("Color 05").Value = new Color(float.NaN, 0f, 0f, 1f);
Frame();
Players("Color 02 set to alpha 0 and Color 05 to a non-finite value; after the next frame:");

Color32 freed = PlayerColorSync.TryGetColor(network.m_players[0], out Color32 color1) ? color1 : default;
network.m_players.RemoveAt(0);
network.m_players.Add(Player("Steam_4"));
network.UpdatePlayerList();
Frame();
Players($"Steam_1 leaves and frees {freed}; Steam_4 joins and gets the next free colour after the last pick:");

ConfigEntry<bool> colorsEnabled = plugin.Config.Bind("Player colors", "Enabled", true, "");
colorsEnabled.Value = false;
Frame();
PublishedMap("Published map with Player colors off");
colorsEnabled.Value = true;
Frame();
PublishedMap("Published map with Player colors on again");

// The peer joins another server as a client: a new network, and the server's colours arrive.
UnityEngine.Object.Destroy(network.gameObject);
network = new GameObject("ZNet").AddComponent<ZNet>();
network.m_players.AddRange(new[] { Player("Steam_7"), Player("Steam_8") });
Compass.Compass.configSync.ReceiveServerValues(new Dictionary<string, object>
{
    ["Player colors"] = new Dictionary<string, Color>
    {
        ["Steam_7"] = new Color(0.2f, 0.4f, 1f, 1f),
        ["not-an-id"] = new Color(1f, 1f, 0f, 1f)
    }
});
Frame();
Players("As a client, with the server's map (the malformed id is warned about and skipped):");
Pins();
Compass.Compass.configSync.EndServerConnection();
Frame();
Players("The server connection ends:");

UnityEngine.Object.Destroy(modObject);
Console.WriteLine("Plug-in destroyed.");
