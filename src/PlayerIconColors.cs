/*
 * Builds recolored copies of the minimap's player pin sprite, one per color in PlayerColorSync's
 * palette and assigned colors, and maps each minimap player pin to the copy for its player's color
 * so TryGetIcon can hand it out. The Harmony patches reset all state when a Minimap wakes or is
 * destroyed, and rebuild the pin mapping after the minimap rebuilds its player pins. Update is
 * meant to run repeatedly: it notices a changed source sprite, reads that sprite's pixels once,
 * and regenerates icons only after InvalidatePalette or InvalidateAssignments marks them dirty. A
 * failure marks the source as failed and logs once per sprite.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Compass;

internal static class PlayerIconColors
{
    /// <summary>
    /// Pairs a generated sprite with the texture it was built on; DestroyIcon destroys both
    /// together.
    /// </summary>
    private sealed class ColoredIcon
    {
        internal Sprite sprite;
        internal Texture2D texture;
    }

    [HarmonyPatch(typeof(Minimap), "Awake")]
    private static class Minimap_Awake_PlayerIconColors
    {
        private static void Postfix() => Reset();
    }

    /// <summary>
    /// Runs after the minimap rebuilds its player pins, so the mapping is redone against the
    /// current pin objects.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePlayerPins")]
    private static class Minimap_UpdatePlayerPins_PlayerIconColors
    {
        private static void Postfix(Minimap __instance) => RefreshPlayerPins(__instance);
    }

    [HarmonyPatch(typeof(Minimap), "OnDestroy")]
    private static class Minimap_OnDestroy_PlayerIconColors
    {
        private static void Prefix() => Reset();
    }

    /// <summary>
    /// Generated icons keyed by Pack, so colors that differ only in alpha share one icon.
    /// </summary>
    private static readonly Dictionary<int, ColoredIcon> icons = new();
    /// <summary>
    /// Rebuilt from scratch on every RefreshPlayerPins; a pin with no entry falls back to the
    /// default icon.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, Sprite> playerPins = new();
    private static readonly HashSet<int> wantedColors = new();
    /// <summary>
    /// Instance IDs of sprites already warned about. Reset does not clear it, so each sprite logs
    /// at most one warning.
    /// </summary>
    private static readonly HashSet<int> warnedSources = new();
    private static readonly List<int> removedColors = new();
    private static Sprite sourceSprite;
    private static Color32[] sourcePixels;
    /// <summary>
    /// Per source pixel, how far red exceeds the larger of green and blue; zero means CreateIcon
    /// leaves the pixel unchanged.
    /// </summary>
    private static byte[] redAmounts;
    private static int maximumRed;
    private static int sourceWidth;
    private static int sourceHeight;
    /// <summary>
    /// Blocks further attempts on the same source until Reset runs, either from a minimap patch or
    /// because the source sprite changed.
    /// </summary>
    private static bool sourceFailed;
    private static bool paletteDirty = true;
    private static bool assignmentsDirty = true;

    internal static void InvalidatePalette() => paletteDirty = true;
    internal static void InvalidateAssignments() => assignmentsDirty = true;

    /// <summary>
    /// Fails when syncing is off, the pin has no mapping, or the mapped sprite has been destroyed,
    /// which the implicit Unity bool check catches.
    /// </summary>
    internal static bool TryGetIcon(Minimap.PinData pin, out Sprite sprite)
    {
        sprite = null;
        return PlayerColorSync.Enabled && pin != null && playerPins.TryGetValue(pin, out sprite) && sprite;
    }

    internal static void Update()
    {
        // No icons are built without a graphics device, because reading the atlas needs
        // Graphics.Blit.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (!PlayerColorSync.Enabled)
        {
            // Destroys icons while disabled and marks assignments dirty so that re-enabling
            // rebuilds them.
            ClearIcons();
            assignmentsDirty = true;
            return;
        }

        Minimap minimap = Minimap.instance;
        if (!minimap) return;
        Sprite currentSource = GetSourceSprite(minimap);
        if (currentSource != sourceSprite)
        {
            // Reset nulls sourceSprite, so the new source is assigned after it, not before.
            Reset();
            sourceSprite = currentSource;
        }
        // && binds tighter than ||, so this also returns when neither dirty flag is set.
        if (!sourceSprite || sourceFailed || !paletteDirty && !assignmentsDirty) return;

        // Flags are cleared before the work starts. A throw inside then sets sourceFailed instead
        // of retrying every frame.
        paletteDirty = false;
        assignmentsDirty = false;
        try
        {
            // Pixels are read once per source sprite; later palette changes only regenerate icons.
            if (sourcePixels == null) ReadSourcePixels();
            UpdateIconCache();
            RefreshPlayerPins(minimap);
            CompassHUD.UpdatePins();
        }
        catch (Exception exception)
        {
            sourceFailed = true;
            ClearIcons();
            int sourceID = sourceSprite.GetInstanceID();
            if (warnedSources.Add(sourceID)) Compass.LogWarning($"Could not create colored player icons from '{sourceSprite.name}': {exception.Message}");
        }
    }

    internal static void Reset()
    {
        ClearIcons();
        sourceSprite = null;
        sourcePixels = null;
        redAmounts = null;
        maximumRed = 0;
        sourceWidth = 0;
        sourceHeight = 0;
        sourceFailed = false;
        paletteDirty = true;
        assignmentsDirty = true;
    }

    /// <summary>
    /// Prefers the sprite on the public position marker's Image, then the first Player entry in
    /// m_icons; null if neither exists.
    /// </summary>
    private static Sprite GetSourceSprite(Minimap minimap)
    {
        if (minimap.m_publicPosition && minimap.m_publicPosition.graphic is Image image && image.sprite) return image.sprite;
        if (minimap.m_icons != null)
            foreach (Minimap.SpriteData icon in minimap.m_icons)
                if (icon.m_name == Minimap.PinType.Player && icon.m_icon) return icon.m_icon;
        return null;
    }

    /// <summary>
    /// Wanted colors are the palette plus all assigned colors. Unwanted icons are collected first
    /// and removed afterwards, because a Dictionary cannot be changed while it is enumerated.
    /// Missing icons are then created.
    /// </summary>
    private static void UpdateIconCache()
    {
        wantedColors.Clear();
        IReadOnlyList<Color32> palette = PlayerColorSync.Palette;
        for (int i = 0; i < palette.Count; ++i) wantedColors.Add(Pack(palette[i]));
        foreach (Color32 color in PlayerColorSync.AssignedColors) wantedColors.Add(Pack(color));

        removedColors.Clear();
        foreach (KeyValuePair<int, ColoredIcon> icon in icons) if (!wantedColors.Contains(icon.Key)) removedColors.Add(icon.Key);
        foreach (int color in removedColors)
        {
            DestroyIcon(icons[color]);
            icons.Remove(color);
        }

        foreach (int color in wantedColors)
            if (!icons.ContainsKey(color)) icons.Add(color, CreateIcon(new Color32((byte)(color >> 16), (byte)(color >> 8), (byte)color, 255)));
    }

    /// <summary>
    /// Packs RGB into 24 bits and drops alpha; e.g. (51, 102, 255) becomes 0x3366FF.
    /// </summary>
    private static int Pack(Color32 color) => color.r << 16 | color.g << 8 | color.b;

    /// <summary>
    /// m_playerPins and m_tempPlayerInfo are treated as parallel lists paired by index. The Min
    /// guards against different lengths. Pins whose color has no icon stay unmapped.
    /// </summary>
    private static void RefreshPlayerPins(Minimap minimap)
    {
        playerPins.Clear();
        if (!PlayerColorSync.Enabled || sourceFailed || icons.Count == 0) return;
        int count = Math.Min(minimap.m_playerPins.Count, minimap.m_tempPlayerInfo.Count);
        for (int i = 0; i < count; ++i)
        {
            Minimap.PinData pin = minimap.m_playerPins[i];
            if (pin != null && PlayerColorSync.TryGetColor(minimap.m_tempPlayerInfo[i], out Color32 color)
                && icons.TryGetValue(Pack(color), out ColoredIcon icon) && icon.sprite) playerPins[pin] = icon.sprite;
        }
    }

    private static void ClearIcons()
    {
        playerPins.Clear();
        foreach (ColoredIcon icon in icons.Values) DestroyIcon(icon);
        icons.Clear();
        wantedColors.Clear();
        removedColors.Clear();
    }

    /// <summary>
    /// Compass HUD pins still showing this sprite are switched back to the source sprite, or null,
    /// before it is destroyed, so they don't hold a destroyed sprite.
    /// </summary>
    private static void DestroyIcon(ColoredIcon icon)
    {
        foreach (CompassHUD.PinElement pin in CompassHUD.pinsList)
            if (pin.image && pin.image.sprite == icon.sprite) pin.image.sprite = sourceSprite ? sourceSprite : null;
        if (icon.sprite) Object.Destroy(icon.sprite);
        if (icon.texture) Object.Destroy(icon.texture);
    }

    /// <summary>
    /// Replaces each pixel's red excess with the target color scaled by that excess relative to
    /// maximumRed. E.g. pixel (200,40,40) with maximumRed 160 and target (0,128,255): amount 1,
    /// result (40,168,255), since blue 295 clamps. A pixel with excess 80 gets half-strength color.
    /// Alpha is kept.
    /// </summary>
    private static ColoredIcon CreateIcon(Color32 color)
    {
        // Works on a clone so sourcePixels stays unchanged for the next color.
        Color32[] pixels = (Color32[])sourcePixels.Clone();
        for (int i = 0; i < pixels.Length; ++i)
        {
            int red = redAmounts[i];
            if (red == 0) continue;

            Color32 original = pixels[i];
            float amount = (float)red / maximumRed;
            pixels[i] = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(original.r - red + color.r * amount), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(original.g + color.g * amount), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(original.b + color.b * amount), 0, 255),
                original.a);
        }

        Texture2D texture = null;
        Sprite sprite = null;
        try
        {
            texture = new Texture2D(sourceWidth, sourceHeight, TextureFormat.RGBA32, false)
            {
                name = $"Compass player icon {Pack(color):X6}",
                filterMode = sourceSprite.texture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // makeNoLongerReadable drops the CPU copy, so this texture's pixels cannot be read
            // back afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // Sprite.Create takes a normalized pivot; e.g. pivot (16,16) on a 32×32 rect becomes
            // (0.5,0.5).
            Vector2 pivot = sourceSprite.pivot;
            sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, sourceWidth, sourceHeight),
                new Vector2(pivot.x / sourceWidth, pivot.y / sourceHeight),
                sourceSprite.pixelsPerUnit,
                0u,
                SpriteMeshType.FullRect,
                sourceSprite.border);
            if (!sprite) throw new InvalidOperationException("Unity could not create the player icon sprite.");
            sprite.name = texture.name;
            return new ColoredIcon { sprite = sprite, texture = texture };
        }
        catch
        {
            if (sprite) Object.Destroy(sprite);
            if (texture) Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the sprite as a rect-sized pixel buffer. It rasterizes the sprite's mesh triangles
    /// and samples the atlas through their UVs, which does not depend on how the sprite is laid out
    /// in the atlas.
    /// </summary>
    private static void ReadSourcePixels()
    {
        Texture2D atlas = sourceSprite.texture;
        Vector2[] vertices = sourceSprite.vertices;
        Vector2[] uv = sourceSprite.uv;
        ushort[] triangles = sourceSprite.triangles;
        sourceWidth = Mathf.RoundToInt(sourceSprite.rect.width);
        sourceHeight = Mathf.RoundToInt(sourceSprite.rect.height);
        if (!atlas || sourceWidth <= 0 || sourceHeight <= 0 || vertices.Length == 0 || uv.Length != vertices.Length
            || triangles.Length == 0 || triangles.Length % 3 != 0)
            throw new InvalidOperationException("The player icon has no usable sprite geometry.");

        // The UV bounds become an atlas pixel box, and only that region is read. E.g. a 1024-wide
        // atlas with u from 0.25 to 0.28125 gives left 256, right 288, width 32. The clamps keep
        // width and height at least 1.
        Vector2 minimum = uv[0];
        Vector2 maximum = uv[0];
        for (int i = 1; i < uv.Length; ++i)
        {
            minimum = Vector2.Min(minimum, uv[i]);
            maximum = Vector2.Max(maximum, uv[i]);
        }
        int left = Mathf.Clamp(Mathf.FloorToInt(minimum.x * atlas.width), 0, atlas.width - 1);
        int bottom = Mathf.Clamp(Mathf.FloorToInt(minimum.y * atlas.height), 0, atlas.height - 1);
        int right = Mathf.Clamp(Mathf.CeilToInt(maximum.x * atlas.width), left + 1, atlas.width);
        int top = Mathf.Clamp(Mathf.CeilToInt(maximum.y * atlas.height), bottom + 1, atlas.height);
        int width = right - left;
        int height = top - bottom;
        Color32[] croppedPixels = ReadAtlasRegion(atlas, left, bottom, width, height);

        // Vertices are in units relative to the pivot. Scaling by pixelsPerUnit and adding the
        // pivot moves them into sprite-rect pixels; e.g. (-0.16,-0.16) at 100 ppu with pivot
        // (16,16) becomes (0,0).
        for (int i = 0; i < vertices.Length; ++i)
            vertices[i] = vertices[i] * sourceSprite.pixelsPerUnit + sourceSprite.pivot;

        // Pixels no triangle covers keep the default value, fully transparent black.
        sourcePixels = new Color32[sourceWidth * sourceHeight];
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int a = triangles[i];
            int b = triangles[i + 1];
            int c = triangles[i + 2];
            CopyTriangle(vertices[a], vertices[b], vertices[c], uv[a], uv[b], uv[c],
                atlas.width, atlas.height, croppedPixels, left, bottom, width, height);
        }

        // Red excess is r minus max(g,b); e.g. (220,60,90) gives 130. Transparent pixels are
        // skipped, and maximumRed is kept to normalize excesses in CreateIcon.
        redAmounts = new byte[sourcePixels.Length];
        maximumRed = 0;
        for (int i = 0; i < sourcePixels.Length; ++i)
        {
            Color32 pixel = sourcePixels[i];
            if (pixel.a == 0) continue;
            int red = pixel.r - Math.Max(pixel.g, pixel.b);
            if (red <= 0) continue;
            redAmounts[i] = (byte)red;
            maximumRed = Math.Max(maximumRed, red);
        }
        if (maximumRed == 0) throw new InvalidOperationException("The player icon has no red pixels to recolor.");
    }

    /// <summary>
    /// Copies one atlas region to a temporary render texture through a blit whose scale and offset
    /// select it, then reads it back. The active render texture and sRGB write state are restored
    /// in finally.
    /// </summary>
    private static Color32[] ReadAtlasRegion(Texture2D atlas, int left, int bottom, int width, int height)
    {
        RenderTexture previousActive = RenderTexture.active;
        bool previousSRGBWrite = GL.sRGBWrite;
        RenderTexture temporary = null;
        Texture2D result = null;
        try
        {
            temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            result = new Texture2D(width, height, TextureFormat.RGBA32, false);

            // Blit uses the GPU graphics API rather than the CPU readback API,
            // which keeps texture decompression and color-space handling in Unity.
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(
                atlas,
                temporary,
                new Vector2((float)width / atlas.width, (float)height / atlas.height),
                new Vector2((float)left / atlas.width, (float)bottom / atlas.height));

            // ReadPixels reads from the active render texture, so the temporary must be active
            // first.
            RenderTexture.active = temporary;
            result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
            return result.GetPixels32();
        }
        finally
        {
            RenderTexture.active = previousActive;
            GL.sRGBWrite = previousSRGBWrite;
            if (temporary) RenderTexture.ReleaseTemporary(temporary);
            if (result) Object.Destroy(result);
        }
    }

    /// <summary>
    /// Fills sourcePixels for one triangle. It tests each pixel center in its bounding box with
    /// barycentric weights, interpolates the UV, and copies the nearest pixel from the cropped
    /// atlas region.
    /// </summary>
    private static void CopyTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC,
        int atlasWidth, int atlasHeight, Color32[] croppedPixels, int left, int bottom, int width, int height)
    {
        // This is twice the triangle's signed area; near-zero triangles are degenerate and
        // skipped.
        float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        if (Mathf.Abs(denominator) < 0.00001f) return;

        // The bounding box is clamped into the sprite rect so indexing into sourcePixels stays in
        // range.
        int minimumX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, sourceWidth - 1);
        int maximumX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, sourceWidth);
        int minimumY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, sourceHeight - 1);
        int maximumY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, sourceHeight);
        for (int y = minimumY; y < maximumY; ++y)
            for (int x = minimumX; x < maximumX; ++x)
            {
                float px = x + 0.5f - c.x;
                float py = y + 0.5f - c.y;
                float weightA = ((b.y - c.y) * px + (c.x - b.x) * py) / denominator;
                float weightB = ((c.y - a.y) * px + (a.x - c.x) * py) / denominator;
                float weightC = 1f - weightA - weightB;
                // The small tolerance still fills pixel centers lying on an edge, where rounding
                // can make a weight slightly negative.
                if (weightA < -0.0001f || weightB < -0.0001f || weightC < -0.0001f) continue;

                Vector2 uv = uvA * weightA + uvB * weightB + uvC * weightC;
                // Converts the UV to atlas pixels, then shifts by the crop origin into the
                // croppedPixels buffer, clamped to its bounds.
                int sampleX = Mathf.Clamp(Mathf.FloorToInt(uv.x * atlasWidth) - left, 0, width - 1);
                int sampleY = Mathf.Clamp(Mathf.FloorToInt(uv.y * atlasHeight) - bottom, 0, height - 1);
                // Where triangles overlap, the later one overwrites the pixel.
                sourcePixels[y * sourceWidth + x] = croppedPixels[sampleY * width + sampleX];
            }
    }
}
