/*
 * Holds one colour set per map style and hands drawing code the set for the style now configured.
 * Current reads CurrentStyle on every access, which takes Plugin.Style's value or falls back to
 * Classic when that setting is null, so a change of setting shows on the next read. The three sets
 * are shared static instances with public fields, so writing a field changes that style for every
 * later reader. Each Water colour comes from MapImage rather than being set here.
 */
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Current maps only Night and Chart by name; Classic and any other value, such as an undefined
    /// cast, give the Classic set.
    /// </summary>
    internal enum MapStyle { Classic, Night, Chart }

    /// <summary>
    /// Each field colours one kind of map element, and every set fills all sixteen.
    /// </summary>
    internal class Palette
    {
        public Color Background;
        public Color Water;
        public Color RunwayFill;
        public Color RunwayEdge;
        public Color ThresholdDot;
        public Color Route;
        /// <summary>
        /// In every set this is Route's colour with a lower alpha, for example 0.35 against 1 in
        /// Classic, so flown legs show as a faded version of the route.
        /// </summary>
        public Color RouteDone;
        public Color Centreline;
        public Color Text;
        /// <summary>
        /// Drawn behind Text to keep it readable, so it is dark in Classic and Night and white
        /// behind Chart's dark blue text.
        /// </summary>
        public Color TextHalo;
        public Color AirportName;
        public Color AirportSymbol;
        public Color Grid;
        public Color Frame;
        public Color OwnShip;
        public Color Carrot;

        /// <summary>
        /// Which chart is configured right now.
        /// </summary>
        public static MapStyle CurrentStyle =>
            Plugin.Style?.Value ?? MapStyle.Classic;

        /// <summary>
        /// A switch expression evaluated on each access; nothing is cached.
        /// </summary>
        public static Palette Current => CurrentStyle switch
        {
            MapStyle.Night => Night,
            MapStyle.Chart => Chart,
            _ => Classic
        };

        /// <summary>
        /// AirportSymbol and Grid have zero alpha here and in Night, so anything drawn in them is
        /// fully transparent; only Chart gives them visible alpha.
        /// </summary>
        public static readonly Palette Classic = new Palette
        {
            Background = new Color(0.12f, 0.16f, 0.22f, 1f),
            Water = MapImage.ClassicDeep,
            RunwayFill = new Color(0.15f, 0.15f, 0.15f, 1f),
            RunwayEdge = new Color(1f, 1f, 1f, 0.9f),
            ThresholdDot = Color.white,
            Route = new Color(1f, 0.25f, 0.85f, 1f),
            RouteDone = new Color(1f, 0.25f, 0.85f, 0.35f),
            Centreline = new Color(0.3f, 1f, 0.4f, 0.9f),
            Text = Color.white,
            TextHalo = new Color(0f, 0f, 0f, 0.85f),
            AirportName = new Color(1f, 0.95f, 0.6f),
            AirportSymbol = new Color(0f, 0f, 0f, 0f),
            Grid = new Color(1f, 1f, 1f, 0f),
            Frame = new Color(1f, 1f, 1f, 0.5f),
            OwnShip = Color.yellow,
            Carrot = new Color(0.3f, 0.95f, 1f, 1f),
        };

        /// <summary>
        /// Dark print for night flying.
        /// </summary>
        public static readonly Palette Night = new Palette
        {
            Background = new Color(0.02f, 0.03f, 0.05f, 1f),
            Water = MapImage.NightDeep,
            RunwayFill = new Color(0.22f, 0.22f, 0.24f, 1f),
            RunwayEdge = new Color(1f, 0.82f, 0.45f, 0.95f),
            ThresholdDot = new Color(0.45f, 1f, 0.5f, 1f),
            Route = new Color(1f, 0.35f, 0.9f, 1f),
            RouteDone = new Color(1f, 0.35f, 0.9f, 0.3f),
            Centreline = new Color(0.35f, 0.9f, 0.45f, 0.8f),
            Text = new Color(0.82f, 0.88f, 1f),
            TextHalo = new Color(0f, 0f, 0f, 0.9f),
            AirportName = new Color(1f, 0.85f, 0.5f),
            AirportSymbol = new Color(0f, 0f, 0f, 0f),
            Grid = new Color(1f, 1f, 1f, 0f),
            Frame = new Color(0.6f, 0.7f, 0.9f, 0.4f),
            OwnShip = new Color(1f, 0.85f, 0.2f),
            Carrot = new Color(0.3f, 0.9f, 1f, 1f),
        };

        /// <summary>
        /// Cream with heavy blue ink.
        /// </summary>
        public static readonly Palette Chart = new Palette
        {
            Background = new Color(0.90f, 0.91f, 0.88f, 1f),
            Water = MapImage.ChartDeep,
            RunwayFill = new Color(0.30f, 0.32f, 0.45f, 1f),
            RunwayEdge = new Color(1f, 1f, 1f, 1f),
            ThresholdDot = new Color(0.15f, 0.20f, 0.45f, 1f),
            Route = new Color(0.85f, 0.10f, 0.65f, 1f),
            RouteDone = new Color(0.85f, 0.10f, 0.65f, 0.30f),
            Centreline = new Color(0.10f, 0.50f, 0.20f, 0.9f),
            Text = new Color(0.12f, 0.16f, 0.35f),
            TextHalo = new Color(1f, 1f, 1f, 0.8f),
            AirportName = new Color(0.12f, 0.16f, 0.45f),
            AirportSymbol = new Color(0.18f, 0.28f, 0.62f, 0.95f),
            Grid = new Color(0.25f, 0.35f, 0.60f, 0.35f),
            Frame = new Color(0.15f, 0.20f, 0.40f, 0.8f),
            OwnShip = new Color(1f, 0.55f, 0f),
            Carrot = new Color(0f, 0.55f, 0.75f, 1f),
        };
    }
}
