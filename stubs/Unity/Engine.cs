// Stand-in for Unity's engine services (UnityEngine): Time, Screen, Cursor, Application, Terrain, TerrainData, Resources, Texture2D; all state is set by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float fixedTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; }

        public static int height { get; internal set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static string version { get; internal set; } = "";
    }

    public class Terrain : Behaviour
    {
        /// <summary>The loaded terrains, as the host placed them.</summary>
        public static Terrain[] activeTerrains { get; internal set; } = new Terrain[0];

        public TerrainData terrainData { get; set; }
    }

    public class TerrainData : Object
    {
        /// <summary>Heights normalised 0..1 (1 is size.y metres), indexed [y, x]; square, heightmapResolution on a side.</summary>
        internal float[,] Heights { get; set; } = new float[1, 1];

        public Vector3 size { get; set; }

        public int heightmapResolution => Heights.GetLength(0);

        /// <summary>Normalised heights of a block, indexed [y, x].</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    result[y, x] = Heights[yBase + y, xBase + x];
            return result;
        }

        /// <summary>
        /// Heights in metres at the normalised points (xBase + i * xInterval, yBase + j * yInterval),
        /// written to results[resultYOffset + j, resultXOffset + i].
        /// </summary>
        public void GetInterpolatedHeights(float[,] results, int resultXOffset, int resultYOffset, float xBase, float yBase,
            int xCount, int yCount, float xInterval, float yInterval)
        {
            for (var j = 0; j < yCount; j++)
                for (var i = 0; i < xCount; i++)
                    results[resultYOffset + j, resultXOffset + i] = Interpolated(xBase + i * xInterval, yBase + j * yInterval);
        }

        /// <summary>Bilinear height in metres at normalised coordinates, clamped to the heightmap.</summary>
        internal float Interpolated(float x, float y)
        {
            var last = heightmapResolution - 1;
            var fx = Mathf.Clamp01(x) * last;
            var fy = Mathf.Clamp01(y) * last;
            var x0 = Math.Min((int)fx, Math.Max(last - 1, 0));
            var y0 = Math.Min((int)fy, Math.Max(last - 1, 0));
            var x1 = Math.Min(x0 + 1, last);
            var y1 = Math.Min(y0 + 1, last);
            float tx = fx - x0, ty = fy - y0;
            var low = Heights[y0, x0] + (Heights[y0, x1] - Heights[y0, x0]) * tx;
            var high = Heights[y1, x0] + (Heights[y1, x1] - Heights[y1, x0]) * tx;
            return (low + (high - low) * ty) * size.y;
        }
    }

    public static class Resources
    {
        /// <summary>Prefabs by resource path, registered by the host.</summary>
        internal static readonly Dictionary<string, Object> Prefabs = new Dictionary<string, Object>();

        public static ResourceRequest LoadAsync<T>(string path) where T : Object =>
            new ResourceRequest { asset = Prefabs.TryGetValue(path, out var prefab) ? prefab as T : null };
    }

    /// <summary>Done at once: the host's prefabs are already in memory.</summary>
    public class ResourceRequest
    {
        public bool isDone => true;

        public Object asset { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }

        /// <summary>The pixels, row by row from the bottom; read by the host.</summary>
        internal Color32[] Pixels { get; }

        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors) => colors.CopyTo(Pixels, 0);

        public void Apply(bool updateMipmaps = true)
        {
        }
    }
}
