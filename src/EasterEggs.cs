/*
 * Finds two other BepInEx plugins through the chainloader, reads marker settings from their config
 * files, and draws the markers on the map view. Refresh caches both markers and rereads them at
 * most every two seconds of unscaled time, and only while the current map is the one MapId names.
 * The Brown Pearl is also left out when this instance runs only as a network client. Any exception
 * while reading turns the markers off for the rest of the session, because Clear resets the cache
 * and timer but not the failure flag.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using FishNet;

namespace FlightMap
{
    /// <summary>
    /// Map markers for two easter-egg mods, read live from those mods' own settings:
    /// Cthulhu, and the Brown Pearl with its patrol radius. Mods that aren't loaded
    /// simply have no marker. The pearl is not shown on multiplayer clients that
    /// aren't also the server.
    /// </summary>
    internal static partial class EasterEggs
    {
        private const string CthulhuGuid = "jalteria.sp2.cthulhu";
        private const string BrownPearlGuid = "jalteria.sp2.brownpearl";
        private const string MapId = "DefaultMap";
        private const float RefreshInterval = 2f;

        /// <summary>
        /// A default Marker has Present false, which stands for no marker.
        /// </summary>
        private struct Marker
        {
            public bool Present;
            public Vector2 Center;
            public float Radius;
        }

        private static Marker _cthulhu;
        private static Marker _brownPearl;
        private static float _nextRefresh;
        private static bool _failed;

        /// <summary>Forgets the markers so the settings are reread on the next draw.</summary>
        public static void Clear()
        {
            // Zeroing the timer makes the next Refresh reread at once; the failure flag is left as
            // it is.
            _cthulhu = default;
            _brownPearl = default;
            _nextRefresh = 0f;
        }

        private static void Refresh()
        {
            var now = Time.unscaledTime;
            // Skipped until the interval has passed, and permanently once a read has failed.
            if (now < _nextRefresh || _failed) return;
            _nextRefresh = now + RefreshInterval;
            try
            {
                // A missing game, map or map id compares unequal, so both markers are cleared
                // whenever this map is not the current one.
                var onMap = Assets.Scripts.Game.Instance?.CurrentMap?.MapId == MapId;
                _cthulhu = onMap
                    ? Read(CthulhuGuid, "Cthulhu", null)
                    : default;
                _brownPearl = onMap && !IsClientOnly()
                    ? Read(BrownPearlGuid, "Brown Pearl", "PatrolRadius")
                    : default;
            }
            catch (Exception e)
            {
                _failed = true;
                _cthulhu = _brownPearl = default;
                Plugin.Log.LogWarning("Flight Map: can't read the easter egg mods' settings (" +
                    e.GetType().Name + ": " + e.Message + "); their map markers are off.");
            }
        }

        private static Marker Read(string guid, string section, string radiusKey)
        {
            // A marker is returned only when the plugin is loaded with an instance, its section
            // has Enabled set to true, and both CenterX and CenterZ exist as floats; the centre
            // takes world X and Z.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info?.Instance == null)
                return default;
            var cfg = info.Instance.Config;
            if (!cfg.TryGetEntry(section, "Enabled", out ConfigEntry<bool> enabled)
                || !enabled.Value)
                return default;
            if (!cfg.TryGetEntry(section, "CenterX", out ConfigEntry<float> cx)
                || !cfg.TryGetEntry(section, "CenterZ", out ConfigEntry<float> cz))
                return default;
            float radius = 0f;
            // The radius key is optional; without it the radius stays 0.
            if (radiusKey != null && cfg.TryGetEntry(section, radiusKey, out ConfigEntry<float> r))
                radius = r.Value;
            return new Marker { Present = true, Center = new Vector2(cx.Value, cz.Value), Radius = radius };
        }

        // Client-only: networked, server not running. Singleplayer is host and
        // client both, so the pearl still shows there.
        private static bool IsClientOnly()
        {
            // If the network query throws, the instance counts as not client-only, so the pearl
            // stays visible.
            try { return InstanceFinder.IsClientStarted && !InstanceFinder.IsServerStarted; }
            catch (Exception) { return false; }
        }

        public static void Draw(MapView view, bool labels)
        {
            // With both toggles off, nothing is refreshed or drawn.
            if (!Plugin.ShowEasterEggs.Value && !Plugin.ShowBrownPearl.Value) return;
            Refresh();
            var style = Palette.CurrentStyle;
            if (_brownPearl.Present && Plugin.ShowBrownPearl.Value)
                DrawBrownPearl(view, labels, style);
            if (_cthulhu.Present && Plugin.ShowEasterEggs.Value)
                DrawCthulhu(view, labels, style);
        }

        private static void DrawBrownPearl(MapView view, bool labels, MapStyle style)
        {
            var p0 = view.ToScreen(_brownPearl.Center);
            // The radius in screen pixels; for example, 3000 m at 50 m per pixel is 60 px. The
            // test below skips drawing when the ring's bounding square lies wholly outside the
            // view.
            var rPx = _brownPearl.Radius / view.MetresPerPixel;
            var r = view.Rect;
            if (p0.x + rPx < r.xMin || p0.x - rPx > r.xMax
                || p0.y + rPx < r.yMin || p0.y - rPx > r.yMax)
                return;
            var pearl = style == MapStyle.Chart ? new Color(0.5f, 0.28f, 0.1f)
                      : style == MapStyle.Night ? new Color(0.85f, 0.6f, 0.35f, 0.85f)
                      : new Color(0.95f, 0.7f, 0.4f);
            // the patrol ring only once it's large enough to read
            if (rPx > 12f) FlightMap.Draw.DashedCircle(p0, rPx, r, pearl);
            // The cross and label need the centre on screen, even when part of the ring is
            // visible.
            if (r.Contains(p0))
            {
                FlightMap.Draw.Cross(p0, labels ? 6f : 5f, pearl, OutlineFor(style));
                if (labels) view.Text(p0 + new Vector2(0f, 9f), "Brown Pearl", pearl, 12,
                    TextAnchor.UpperCenter, 0f);
            }
        }

        /// <summary>An outline colour that stands off the style's map background.</summary>
        private static Color OutlineFor(MapStyle style)
            => style == MapStyle.Chart ? new Color(1f, 1f, 1f, 0.85f) : new Color(0f, 0f, 0f, 0.85f);
    }
}
