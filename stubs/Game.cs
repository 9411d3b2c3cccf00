// Stand-in for the game that Compass is a mod of: not a rebuild of it, only the members that Compass, its
// example and its tests call. The host (example/ or a test) fills ZNet's player list and runs the frames.
// The methods that Compass patches are kept from inlining so that their patches always run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ZNet : MonoBehaviour
{
    public struct UserInfo
    {
        public Splatform.PlatformUserID m_id;
    }

    public struct PlayerInfo
    {
        public UserInfo m_userInfo;
    }

    public static ZNet instance;
    public bool m_isServer;
    public bool HaveStopped;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public List<PlayerInfo> GetPlayerList() => m_players;

    // The game runs this when its player list changes; here the host does, after changing m_players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => instance = null;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Player }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinData
    {
        public Sprite m_icon;
    }

    public static Minimap instance;
    public Toggle m_publicPosition;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public readonly List<PinData> m_playerPins = new List<PinData>();
    public readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void Update() => UpdatePlayerPins();

    // One pin with the game's player marker for each player in ZNet's list, matched by index.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins()
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance) m_tempPlayerInfo.AddRange(ZNet.instance.GetPlayerList());
        while (m_playerPins.Count > m_tempPlayerInfo.Count) m_playerPins.RemoveAt(m_playerPins.Count - 1);
        while (m_playerPins.Count < m_tempPlayerInfo.Count)
            m_playerPins.Add(new PinData { m_icon = m_icons.Find(icon => icon.m_name == PinType.Player)?.m_icon });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => instance = null;
}

namespace Splatform
{
    // A player's id in its text form, platform and user id joined by an underscore, such as "Steam_123".
    public readonly record struct PlatformUserID
    {
        private readonly string text;

        public PlatformUserID(string text)
        {
            int separator = text.IndexOf('_');
            if (separator <= 0 || separator == text.Length - 1) throw new FormatException($"'{text}' is not a platform user id.");
            this.text = text;
        }

        // A default id, as a player who has not logged in has, is not valid.
        public bool IsValid => text != null;

        public override string ToString() => text ?? "";
    }
}
