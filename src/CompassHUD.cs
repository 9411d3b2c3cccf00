using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Compass;

internal static class CompassHUD
{
    internal sealed class PinElement
    {
        internal Image image;
    }

    internal static readonly List<PinElement> pinsList = new();

    /// <summary>
    /// Keeps one pin element for each player pin of the minimap, in the same order, each showing the
    /// player's coloured icon where there is one and the pin's own icon otherwise.
    /// </summary>
    internal static void UpdatePins()
    {
        List<Minimap.PinData> pins = Minimap.instance ? Minimap.instance.m_playerPins : new List<Minimap.PinData>();
        for (int i = pinsList.Count - 1; i >= pins.Count; --i)
        {
            Object.Destroy(pinsList[i].image.gameObject);
            pinsList.RemoveAt(i);
        }
        while (pinsList.Count < pins.Count)
            pinsList.Add(new PinElement { image = new GameObject("Compass player pin").AddComponent<Image>() });
        for (int i = 0; i < pins.Count; ++i)
            pinsList[i].image.sprite = PlayerIconColors.TryGetIcon(pins[i], out Sprite icon) ? icon : pins[i].m_icon;
    }
}
