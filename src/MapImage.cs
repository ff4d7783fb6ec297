/*
 * Builds a height map of the loaded world in square chunks of N×N samples and turns each chunk
 * into a shaded texture. Each main-thread Tick waits for the background read of the disk cache and
 * merges it. After that it queues the loaded terrain tiles, and it loads not-yet-loaded loader
 * prefabs one at a time and queues their terrains too. Queued tiles are sampled row by row within
 * a per-frame time budget. Dirty chunks go, with a snapshot of all height arrays, to a single
 * thread-pool worker that shades pixels, and the finished pixels are uploaded to textures under a
 * second budget. Scene and style generation counters let stale shading work be dropped, and a
 * cache epoch lets stale disk saves be dropped; heights and tile records are saved to disk on pool
 * threads under CacheIoLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Assets.Scripts;
using Assets.Scripts.Flight.Proximity;
using BepInEx;
using Gravy.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FlightMap;

/// <summary>
/// The live terrain map. Every terrain tile the game has loaded is sampled into the world grid of
/// height squares, one at a time, with the work spread thinly across frames; terrain prefabs of
/// proximity loaders that have not loaded yet are read in the background. Squares are shaded on a
/// background thread and their heights are cached on disk.
/// </summary>
internal static class MapImage
{
    /// <summary>
    /// Side of a chunk in samples and pixels; a chunk's arrays are indexed z * N + x, so each holds
    /// 65536 entries.
    /// </summary>
    public const int N = 256;

    /// <summary>
    /// Milliseconds of sampling per Tick, counted from the start of Tick, and halved by BudgetScale
    /// when frames are slow.
    /// </summary>
    private const double SampleBudgetMs = 1.0;
    private const double UploadBudgetMs = 1.0;
    /// <summary>
    /// First int of every .bin cache file; LoadCacheFiles skips any file that starts with another
    /// value.
    /// </summary>
    private const int FileMagic = 0x31434D46; // "FMC1"

    private static bool _initialized;
    /// <summary>
    /// Per-map cache directory, set by Initialize and nulled by ClearCache; SaveDirty writes
    /// nothing while it is null.
    /// </summary>
    private static string _cacheDir;

    /// <summary>The plug-in's cache folder, which holds each map's directory.</summary>
    private static string CacheRoot => Path.Combine(Paths.CachePath, "FlightMap");

    /// <summary>
    /// Raised by Clear; shade requests, shade results and background cache loads carrying an older
    /// value are thrown away.
    /// </summary>
    private static int _sceneGeneration;
    private static int _styleGeneration;
    private static bool _styleSet;
    private static MapStyle _lastStyle;
    /// <summary>
    /// Zero for every style but Chart, so a changed contour setting only forces a re-shade in the
    /// Chart style.
    /// </summary>
    private static float _lastInterval;
    /// <summary>
    /// Timers in unscaled seconds; starting at zero, each runs on the first Tick, except the
    /// prefetch scan, which Initialize pushes 20 s later.
    /// </summary>
    private static float _nextTileScan;
    private static float _nextPrefetchScan;
    private static float _nextShadeDispatch;
    private static float _nextSave;
    private static float _nextWorkerLog;
    /// <summary>
    /// Until this is true, Tick returns right after checking for the background cache result.
    /// </summary>
    private static bool _cacheLoaded;
    /// <summary>
    /// Volatile because the thread-pool cache load writes it and the main thread reads it.
    /// </summary>
    private static volatile CacheLoadResult _cacheResult;
    /// <summary>Held by a background cache load from its generation check to its hand-over, and by Clear while it raises the generation.</summary>
    private static readonly object CacheResultLock = new();
    /// <summary>
    /// Two-row buffer shared by every job; it is reallocated only when the heightmap resolution
    /// changes, and each ReadRows call overwrites it.
    /// </summary>
    private static float[,] _rowBuffer;
    /// <summary>
    /// Session-wide flags: the interpolated read is compared once, and once it is marked failed it
    /// stays off.
    /// </summary>
    private static bool _interpolatedChecked;
    private static bool _interpolatedFailed;
    private const string TerrainPrefetchFeature = "reading not-yet-loaded terrain tiles/islands for the map";

    /// <summary>
    /// Exponentially smoothed frame time, starting at 60 frames per second.
    /// </summary>
    private static float _smoothedFrameTime = 1f / 60f;

    /// <summary>
    /// Clamped by Initialize to 8–40 m; it is also part of the cache directory name and of each
    /// cache file header.
    /// </summary>
    public static float MetresPerPixel { get; private set; } = 12f;

    /// <summary>
    /// Above a smoothed 25 ms per frame (below 40 fps), the sampling and upload budgets are halved.
    /// </summary>
    private static double BudgetScale => _smoothedFrameTime > 25f / 1000 ? 0.5 : 1.0;

    /// <summary>A map square is 256 pixels of <see cref="MetresPerPixel"/> metres across.</summary>
    public static float ChunkWorld => N * MetresPerPixel;

    /// <summary>
    /// ChunkMap and ChunkList hold the same chunks; GetChunk and RemoveChunk keep them in step, and
    /// the list gives a plain iteration order.
    /// </summary>
    private static readonly Dictionary<long, MapChunk> ChunkMap = new();
    private static readonly List<MapChunk> ChunkList = new();
    public static IReadOnlyList<MapChunk> Chunks => ChunkList;
    /// <summary>
    /// Set by the first texture upload and reset by Clear.
    /// </summary>
    public static bool HasAny { get; private set; }
    /// <summary>
    /// Tile key to the highest heightmap resolution sampled; prefetch keys ("pf:…") map to 1. It is
    /// saved as tiles.txt.
    /// </summary>
    private static readonly Dictionary<string, int> TileRecords = new();
    /// <summary>
    /// Rectangles parsed from TileRecords keys, rebuilt lazily by IsCovered whenever
    /// _tileRectsDirty is set.
    /// </summary>
    private static readonly List<Rect> TileRects = new();
    private static bool _tileRectsDirty = true;

    /// <summary>
    /// With x east and z north, slopes whose normals lean toward −x and +z (west and north) face
    /// this light most and are shaded brightest.
    /// </summary>
    private static readonly Vector3 Light = new Vector3(-1f, 1.4f, 1f).normalized;
    /// <summary>
    /// Shallow and deep water colours per style, blended by depth; each deep colour with alpha 0 is
    /// also that style's unknown colour.
    /// </summary>
    public static readonly Color ClassicShallow = new(0.4f, 0.62f, 0.8f);
    public static readonly Color ClassicDeep = new(0.18f, 0.33f, 0.55f);
    public static readonly Color NightShallow = new(0.05f, 0.11f, 0.19f);
    public static readonly Color NightDeep = new(0.02f, 0.04f, 0.09f);
    public static readonly Color ChartShallow = new(0.75f, 0.87f, 0.95f);
    public static readonly Color ChartDeep = new(0.63f, 0.79f, 0.91f);

    // ---------- jobs ----------

    private class SampleJob
    {
        /// <summary>
        /// Stamped on chunks this job creates, so FinishJob can remove those that got no land.
        /// </summary>
        public int Id;
        public string Key;
        public TerrainData Data;
        public Terrain Live;
        /// <summary>
        /// World position of the terrain's minimum corner with the floating-origin offset added; y
        /// is the base height that samples are added to.
        /// </summary>
        public Vector3 Corner;
        public Vector3 Size;
        public int Res;
        /// <summary>
        /// True when the tile was recorded before at a lower resolution; its samples then replace
        /// stored ones instead of keeping the higher.
        /// </summary>
        public bool Overwrite;
        /// <summary>
        /// Inclusive grid cells whose centres fall inside the tile; e.g. corner.x 1000, size 2000,
        /// 12 m: Gx0 = ceil(82.83) = 83 (centre 1002 m) and Gx1 = floor(249.5) = 249 (centre 2994
        /// m).
        /// </summary>
        public int Gx0, Gx1, Gz0, Gz1;
        /// <summary>
        /// Rows done so far, counted from Gz0; the job is finished when Row &gt; Gz1 − Gz0.
        /// </summary>
        public int Row;
        /// <summary>
        /// The two heightmap rows around the current map row; RowsBase is the row they start at,
        /// and −1 forces the first read.
        /// </summary>
        public float[,] Rows;
        /// <summary>True when <see cref="Rows"/> holds heights in metres (the interpolated read) rather than normalised heights.</summary>
        public bool RowsMetres;
        public int RowsBase = -1;
        /// <summary>
        /// Encoded height 0.3 m above sea level, computed on the first row read; a sample above it
        /// marks its chunk as having land.
        /// </summary>
        public ushort LandRaw;
        /// <summary>
        /// Every chunk this job wrote to, used by FinishJob and by SaveDirty to hold back saves.
        /// </summary>
        public readonly HashSet<MapChunk> Touched = new();
    }

    /// <summary>A terrain prefab a proximity loader has not loaded yet, read in the background for its heights.</summary>
    private class Prefetch
    {
        /// <summary>
        /// "pf:path@x,z"; it is set to 1 once the prefab has been read, so the same loader position
        /// is not queued again, even after a reload from disk.
        /// </summary>
        public string RecordKey;
        public string Path;
        public Vector3 Position;
        /// <summary>
        /// Set for a single-tiled terrain loader; its root terrain's corner is the loader position
        /// minus half the tile size.
        /// </summary>
        public bool Centered;
        /// <summary>
        /// The async prefab load; TickPrefetch polls it and nulls it when done.
        /// </summary>
        public ResourceRequest Request;
        /// <summary>
        /// The loader's rotation for plain loaders and identity for terrain loaders; used to place
        /// child terrains.
        /// </summary>
        public Quaternion Rotation = Quaternion.identity;
    }

    /// <summary>
    /// Starts at 1 because 0 marks chunks that MergeCache created from disk, which no job may
    /// remove.
    /// </summary>
    private static int _nextJobId = 1;
    private static readonly Queue<SampleJob> Jobs = new();
    /// <summary>
    /// "key@res" for each queued job, so the same tile at the same resolution is not queued twice;
    /// FinishJob removes the entry.
    /// </summary>
    private static readonly HashSet<string> QueuedTiles = new();

    /// <summary>
    /// ScanPrefetch checks Available and uses TryGet; when a field is not available, that kind of
    /// loader is skipped.
    /// </summary>
    private static readonly SafeField<ProximityLoadedTerrain, string[]> PrefabPaths = new("_terrainPrefabPathsLowToHighQuality", TerrainPrefetchFeature);
    private static readonly SafeField<ProximityLoadedTerrain, bool> MultipleTiles = new("_hasMultipleTiledTerrains", TerrainPrefetchFeature);
    /// <summary>The prefab path of a plain proximity loader.</summary>
    private static readonly SafeField<ProximityLoadedObject, string> ObjectPrefabPath = new("_prefabPath", "reading not-yet-loaded islets (plain proximity loaders) for the map");
    private static readonly Queue<Prefetch> PrefetchQueue = new();
    /// <summary>
    /// Instance IDs of loaders already examined; each loader is looked at once until Clear.
    /// </summary>
    private static readonly HashSet<int> PrefetchSeen = new();
    /// <summary>
    /// The one prefab load in flight; TickPrefetch starts at most one at a time.
    /// </summary>
    private static Prefetch _prefetch;

    // ---------- shading handoff ----------

    private struct ShadeRequest
    {
        public MapChunk Chunk;
        public ShadeParams Params;
    }

    /// <summary>
    /// One instance is shared by every request of a dispatch. The Snapshot dictionary is built anew
    /// each time, but its values are the chunks' own arrays rather than copies.
    /// </summary>
    private class ShadeParams
    {
        public MapStyle Style;
        public float Interval, Sea, Mpp;
        public int StyleGeneration, SceneGeneration;
        public Dictionary<long, ushort[]> Snapshot;
        /// <summary>
        /// Colour for samples that hold 0 (never sampled).
        /// </summary>
        public Color32 Unknown;
    }

    /// <summary>
    /// Carries the generations of its request so UploadSome can drop results made stale after
    /// shading.
    /// </summary>
    private struct ShadeResult
    {
        public MapChunk Chunk;
        public int StyleGeneration;
        public int SceneGeneration;
        public Color32[] Pixels;
    }

    /// <summary>
    /// The main thread enqueues requests and takes results; the worker does the reverse.
    /// </summary>
    private static readonly ConcurrentQueue<ShadeRequest> ShadeQueue = new();
    private static readonly ConcurrentQueue<ShadeResult> Results = new();
    /// <summary>
    /// Reused N×N pixel buffers; ReturnPixels keeps at most 16.
    /// </summary>
    private static readonly ConcurrentBag<Color32[]> PixelPool = new();
    /// <summary>
    /// 0 or 1, set by CompareExchange so that at most one WorkerLoop runs.
    /// </summary>
    private static int _workerRunning;
    /// <summary>
    /// Latest error text from the worker or a save; Tick logs it at most once a minute and clears
    /// it.
    /// </summary>
    private static volatile string _workerError;
    /// <summary>
    /// TileRecords changed since the last save, so SaveDirty rewrites tiles.txt.
    /// </summary>
    private static bool _recordsDirty;
    /// <summary>
    /// Raised by ClearCache; a queued save carrying an older epoch writes nothing.
    /// </summary>
    private static int _cacheEpoch;

    /// <summary>
    /// Restarted in Tick after the cache check, so prefetch scans and tile queueing count against
    /// the sampling budget.
    /// </summary>
    private static readonly Stopwatch TickClock = new();
    private static readonly Stopwatch UploadClock = new();

    // ---------- lifecycle ----------

    public static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    /// <summary>The world rectangle covered by the loaded chunks (and the runways), in metres, as Unity (x east, z north).</summary>
    public static bool TryGetBounds(out Vector2 min, out Vector2 max)
    {
        // Starts inverted, so with no chunks and no runways min.x stays above max.x and the method
        // returns false.
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        foreach (var c in ChunkList)
        {
            min = Vector2.Min(min, new Vector2(c.CX * ChunkWorld, c.CZ * ChunkWorld));
            max = Vector2.Max(max, new Vector2((c.CX + 1) * ChunkWorld, (c.CZ + 1) * ChunkWorld));
        }
        foreach (var e in Runways.AllEnds)
        {
            // Each runway end adds a square reaching 3000 m out from its threshold.
            min = Vector2.Min(min, new Vector2(e.Threshold.x - 3000, e.Threshold.z - 3000));
            max = Vector2.Max(max, new Vector2(e.Threshold.x + 3000, e.Threshold.z + 3000));
        }
        return min.x < max.x;
    }

    /// <summary>A terrain height from the loaded map, or false where no terrain has been loaded.</summary>
    public static bool TryHeightAt(float x, float z, out float height)
    {
        height = 0;
        var mpp = MetresPerPixel;
        // FloorToInt sends negative coordinates to the lower cell; e.g. x = −5 at 12 m gives gx =
        // −1, cx = −1, local column 255.
        var gx = Mathf.FloorToInt(x / mpp);
        var gz = Mathf.FloorToInt(z / mpp);
        var cx = FloorDiv(gx, N);
        var cz = FloorDiv(gz, N);
        if (!ChunkMap.TryGetValue(Key(cx, cz), out var chunk)) return false;
        var raw = chunk.Heights[(gz - cz * N) * N + (gx - cx * N)];
        // Raw 0 is the "never sampled" mark, since Encode never returns 0.
        if (raw == 0) return false;
        height = Decode(raw);
        return true;
    }

    public static void Clear()
    {
        // Forced save first, including chunks still being sampled, before their heights are
        // dropped.
        try { SaveDirty(true); } catch (Exception e) { Plugin.Log.LogWarning($"Map cache save failed: {e.Message}"); }
        foreach (var c in ChunkList)
            if (c.Texture != null) Object.Destroy(c.Texture);
        ChunkMap.Clear();
        ChunkList.Clear();
        TileRecords.Clear();
        TileRects.Clear(); _tileRectsDirty = true;
        Jobs.Clear(); QueuedTiles.Clear();
        while (Results.TryDequeue(out var r)) ReturnPixels(r.Pixels);
        while (ShadeQueue.TryDequeue(out _)) { }
        _prefetch = null; PrefetchQueue.Clear(); PrefetchSeen.Clear();
        HasAny = false;
        // The next Tick initialises again and starts a new background cache load.
        _initialized = false;
        _cacheLoaded = false; _cacheResult = null;
        _styleSet = false;
        // Shading requests and finished bakes from before this point carry the old generation and
        // are discarded by the worker and UploadSome. A background cache load hands over its result
        // before this, and is emptied here, or after it, and is dropped.
        lock (CacheResultLock) { Interlocked.Increment(ref _sceneGeneration); _cacheResult = null; }
    }

    /// <summary>Delete everything on disk.</summary>
    public static void ClearCache()
    {
        // Raised before anything else, so saves already queued find a newer epoch and write
        // nothing.
        Interlocked.Increment(ref _cacheEpoch);
        // Before a flight's first map update has set the directory, the plug-in's whole cache
        // folder goes.
        var dir = _cacheDir ?? CacheRoot;
        // Nulled before Clear, so Clear's save returns at once instead of writing into the folder
        // about to be deleted.
        _cacheDir = null;
        Clear();
        try
        {
            // Taken so the delete never interleaves with a background cache load or save.
            lock (CacheIoLock)
                if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true);
            Plugin.Log.LogInfo("Map cache cleared.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not delete the map cache: {e.Message}"); }
    }

    public static void Tick()
    {
        // Nothing happens without a game world.
        if (GameWorld.Instance == null) return;
        if (!_initialized) Initialize();
        if (!_cacheLoaded)
        {
            if (_cacheResult == null) return; // loaded in the background
            // Merged here on the main thread because it changes ChunkMap and TileRecords.
            MergeCache(_cacheResult);
            _cacheResult = null;
            _cacheLoaded = true;
        }

        var clock = TickClock;
        clock.Restart();
        var now = Time.unscaledTime;

        // Moves 10% toward the frame time, capped at 0.2 s; e.g. one 200 ms frame after steady
        // 16.7 ms frames gives 35 ms, which halves the budgets for several frames.
        _smoothedFrameTime = Mathf.Lerp(_smoothedFrameTime, Mathf.Min(Time.unscaledDeltaTime, 0.2f), 0.1f);

        if (now >= _nextTileScan)
        {
            _nextTileScan = now + 2f;
            QueueLoadedTerrains();
        }

        if (now >= _nextPrefetchScan && Plugin.PrefetchIslands.Value)
            _nextPrefetchScan = now + (ScanPrefetch() ? 5f : 20f);
        // Runs even with the option off, so a load already started is still finished.
        TickPrefetch();
        SampleSome(clock);

        // Before dispatch, so a style change's re-shade goes out in the same Tick.
        CheckStyle();
        // Shading is dispatched at most four times a second.
        if (now >= _nextShadeDispatch) { _nextShadeDispatch = now + 0.25f; DispatchShading(now); }
        UploadSome();

        // Regular saves skip chunks still being sampled; Clear forces them.
        if (now >= _nextSave) { _nextSave = now + 10f; SaveDirty(false); }
        if (_workerError != null)
        {
            if (now >= _nextWorkerLog)
            {
                _nextWorkerLog = now + 60f;
                Plugin.Log.LogError($"Map background thread error: {_workerError}");
            }
            _workerError = null;
        }
    }

    private static void Initialize()
    {
        // Set first, so Tick does not run Initialize again while the cache loads.
        _initialized = true;
        _nextPrefetchScan = Time.unscaledTime + 20;
        // Clamped to 8–40 m.
        MetresPerPixel = Mathf.Clamp(Plugin.MapMetresPerPixel.Value, 8f, 40f);

        var map = Game.Instance?.CurrentMap?.MapId ?? "Map";
        // Characters not allowed in file names become underscores.
        foreach (var c in Path.GetInvalidFileNameChars()) map = map.Replace(c, '_');
        // "0.#" gives e.g. "12m" or "12.5m", so each pixel size of a map gets its own directory.
        _cacheDir = Path.Combine(CacheRoot, $"{map}_{MetresPerPixel:0.#}m");

        // Hundreds of saved squares are hundreds of file reads; none of that may cost a frame.
        // The first frames sample readable terrain; the cached squares appear once read.
        var generation = _sceneGeneration;
        // Copied into locals so the pool thread reads none of the statics that Clear or ClearCache
        // change.
        var dir = _cacheDir;
        var mpp = MetresPerPixel;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var result = LoadCacheFiles(dir, mpp);
            lock (CacheResultLock)
                if (generation == _sceneGeneration) _cacheResult = result;
        });
    }

    /// <summary>
    /// Rounds toward negative infinity for positive b: −1 → −1, −256 → −1, −257 → −2, where plain
    /// division would give 0, −1, −1.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;

    private static MapChunk GetChunk(int cx, int cz, bool create, int jobId)
    {
        var key = Key(cx, cz);
        // Returns an existing chunk whatever create is, and null when it is missing and create is
        // false.
        if (ChunkMap.TryGetValue(key, out var c) || !create) return c;
        // CreatedByJob lets FinishJob tell the chunks a job made from those it only wrote to.
        c = new MapChunk { CX = cx, CZ = cz, CreatedByJob = jobId };
        ChunkMap[key] = c;
        ChunkList.Add(c);
        return c;
    }

    private static void RemoveChunk(MapChunk chunk)
    {
        ChunkMap.Remove(Key(chunk.CX, chunk.CZ));
        ChunkList.Remove(chunk);
        if (chunk.Texture != null) Object.Destroy(chunk.Texture);
    }

    /// <summary>
    /// Eighths of a metre above −1000 m, clamped to 1–65535, so 0 stays "unknown"; 0 m → 8000, 12.3
    /// m → 8098 (decodes to 12.25 m); the range is −999.875 to 7191.875 m.
    /// </summary>
    public static ushort Encode(float absoluteHeight) =>
        (ushort)Mathf.Clamp(Mathf.RoundToInt((absoluteHeight + 1000f) * 8f), 1, ushort.MaxValue);

    public static float Decode(ushort raw) => raw / 8f - 1000f;

    /// <summary>
    /// Reads two heightmap rows starting at <paramref name="hz"/>, preferably as Unity's interpolated
    /// heights in metres into a reusable buffer. The first such read is checked against the plain
    /// read; on a difference, or on any failure, the plain read is used for the rest of the session.
    /// </summary>
    private static float[,] ReadRows(SampleJob job, int hz, int res)
    {
        // Reset for each read; the caller scales plain normalised heights by Size.y only when this
        // stays false.
        job.RowsMetres = false;
        if (!_interpolatedFailed)
        {
            try
            {
                if (_rowBuffer == null || _rowBuffer.GetLength(1) != res) _rowBuffer = new float[2, res];
                // The step between heightmap samples in normalised coordinates; the read covers
                // res × 2 samples starting at row hz.
                var r = 1f / (res - 1);
                job.Data.GetInterpolatedHeights(_rowBuffer, 0, 0, 0f, hz * r, res, 2, r, r);
                if (!_interpolatedChecked)
                {
                    var raw = job.Data.GetHeights(0, hz, res, 2);
                    float diff = 0;
                    // Compares both rows at about 64 points each (every res/64 samples), the plain
                    // normalised value being scaled to metres.
                    for (var i = 0; i < 2; i++)
                        for (var p = 0; p < res; p += Mathf.Max(1, res / 64))
                            diff = Mathf.Max(diff, Mathf.Abs(_rowBuffer[i, p] - raw[i, p] * job.Size.y));
                    _interpolatedChecked = true;
                    // More than 5 cm apart turns the interpolated read off for the session, and
                    // this read returns the plain rows.
                    if (diff > 0.05f)
                    {
                        _interpolatedFailed = true;
                        Plugin.Log.LogWarning($"Map: interpolated terrain heights differ from the heights by {diff:F2} m; reading the heights as before.");
                        job.Rows = raw;
                        return raw;
                    }
                }
                job.RowsMetres = true;
                // The shared buffer, valid only until the next ReadRows.
                return _rowBuffer;
            }
            catch (Exception e)
            {
                _interpolatedFailed = true;
                Plugin.Log.LogWarning($"Map: reading terrain heights into a buffer failed ({e.Message}); reading them as before.");
            }
        }
        // Plain heights are normalised 0–1 and laid out [row, column].
        return job.Data.GetHeights(0, hz, res, 2);
    }

    /// <summary>
    /// Rounded corner x, z and width only, so tiles at the same place and width share a record
    /// whatever their resolution.
    /// </summary>
    private static string TileKey(Vector3 corner, Vector3 size) =>
        $"{Mathf.RoundToInt(corner.x)},{Mathf.RoundToInt(corner.z)},{Mathf.RoundToInt(size.x)}";

    private static void QueueLoadedTerrains()
    {
        // The floating-origin offset is added so positions stay in one fixed world frame across
        // origin shifts.
        var origin = GameWorld.Instance.FloatingOriginOffset;
        foreach (var t in Terrains.All())
            QueueTile(t.terrainData, t.transform.position + origin, t);
    }

    private static void QueueTile(TerrainData data, Vector3 corner, Terrain live)
    {
        var size = data.size;
        var res = data.heightmapResolution;
        // Tiles with no area or fewer than two heightmap samples a side cannot be interpolated.
        if (size.x < 1 || size.z < 1 || res < 2) return;
        var key = TileKey(corner, size);
        var recorded = TileRecords.TryGetValue(key, out var prev);
        // A tile already recorded at a lower resolution is sampled again, and its new samples
        // replace the earlier ones.
        if (recorded && prev >= res || QueuedTiles.Contains($"{key}@{res}")) return;
        // Marked before enqueueing, so the same tile at the same resolution found again in the
        // next scan is skipped.
        QueuedTiles.Add($"{key}@{res}");
        var mpp = MetresPerPixel;
        Jobs.Enqueue(new SampleJob
        {
            Id = _nextJobId++,
            Key = key,
            Data = data,
            Live = live,
            Corner = corner,
            Size = size,
            Res = res,
            Overwrite = recorded,
            Gx0 = Mathf.CeilToInt(corner.x / mpp - 0.5f),
            Gx1 = Mathf.FloorToInt((corner.x + size.x) / mpp - 0.5f),
            Gz0 = Mathf.CeilToInt(corner.z / mpp - 0.5f),
            Gz1 = Mathf.FloorToInt((corner.z + size.z) / mpp - 0.5f),
        });
        // Live is null only for tiles queued from a prefetched prefab.
        Plugin.Verbose($"Map: queued terrain '{data.name}' ({res}² heights, {size.x / 1000:F1} km) at {corner.x:F0},{corner.z:F0}" + (live == null ? " (prefetched)" : ""));
    }

    private static void SampleSome(Stopwatch clock)
    {
        var sea = Geo.SeaLevel;
        var budget = SampleBudgetMs * BudgetScale;
        // Works on the head job only until it is done or the budget runs out, so jobs finish in
        // queue order.
        while (Jobs.Count > 0 && clock.Elapsed.TotalMilliseconds < budget)
        {
            var job = Jobs.Peek();
            // A TerrainData destroyed since queueing compares equal to null under Unity's object
            // rules; the job ends without a record.
            if (job.Data == null) { FinishJob(job, false, sea); continue; }
            try
            {
                // At most 64 rows per pass; the budget is checked after each row, so one row can
                // run past it.
                for (var rows = 0; rows < 64 && job.Row <= job.Gz1 - job.Gz0; rows++)
                {
                    SampleRow(job, job.Gz0 + job.Row);
                    job.Row++;
                    if (clock.Elapsed.TotalMilliseconds >= budget) break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Map: sampling terrain '{job.Key}' failed: {e.Message}");
                // A failed job ends unrecorded, so a later scan can queue the tile again; its
                // chunks are still marked dirty.
                FinishJob(job, false, sea);
                continue;
            }
            if (job.Row > job.Gz1 - job.Gz0) FinishJob(job, true, sea);
        }
    }

    private static void SampleRow(SampleJob job, int gz)
    {
        var mpp = MetresPerPixel;
        var res = job.Res;
        // Row position of the sample centre in heightmap samples; e.g. gz 83, 12 m, corner.z 1000,
        // size 2000, res 513: (1002 − 1000) / 2000 × 512 = 0.512, so j0 = 0 and dv = 0.512.
        var v = Mathf.Clamp(((gz + 0.5f) * mpp - job.Corner.z) / job.Size.z * (res - 1), 0, res - 1);
        // Capped at res − 2 so j0 + 1 stays in range; at the far edge j0 = res − 2 and dv = 1.
        var j0 = Mathf.Min((int)v, res - 2);
        var dv = v - j0;
        // Rows are read again only when the base row changes; on coarse heightmaps several map
        // rows share a pair.
        if (job.RowsBase != j0)
        {
            job.Rows = ReadRows(job, j0, res);
            job.RowsBase = j0;
            if (job.LandRaw == 0) job.LandRaw = Encode(Geo.SeaLevel + 0.3f);
        }
        var scale = job.RowsMetres ? 1f : job.Size.y;
        var rows = job.Rows;
        var cz = FloorDiv(gz, N);
        var lz = gz - cz * N;
        // The chunk is looked up once for each run of columns that shares a chunk column.
        MapChunk row = null;
        int rowCx = int.MinValue;
        for (var gx = job.Gx0; gx <= job.Gx1; gx++)
        {
            var u = Mathf.Clamp(((gx + 0.5f) * mpp - job.Corner.x) / job.Size.x * (res - 1), 0, res - 1);
            var i0 = Mathf.Min((int)u, res - 2);
            var du = u - i0;
            var h00 = rows[0, i0];
            var h01 = rows[0, i0 + 1];
            var h10 = rows[1, i0];
            var h11 = rows[1, i0 + 1];
            // Bilinear blend: across columns by du in both rows, then between the rows by dv.
            var h = h00 + (h01 - h00) * du + ((h10 + (h11 - h10) * du) - (h00 + (h01 - h00) * du)) * dv;
            var height = job.Corner.y + h * scale;
            var cx = FloorDiv(gx, N);
            // Added to Touched on first use so FinishJob sees every chunk the job wrote to.
            if (cx != rowCx) { rowCx = cx; row = GetChunk(cx, cz, true, job.Id); job.Touched.Add(row); }
            var idx = lz * N + (gx - cx * N);
            var raw = Encode(height);
            if (raw > job.LandRaw) row.HasLand = true;
            var t = row.Heights[idx];
            // Unknown samples are always filled; otherwise the higher value wins unless the job
            // replaces a lower-resolution tile.
            if (t == 0 || job.Overwrite || raw > t) row.Heights[idx] = raw;
        }
    }

    private static void FinishJob(SampleJob job, bool completed, float sea)
    {
        // Always called on the job at the head of the queue, after Peek.
        Jobs.Dequeue();
        QueuedTiles.Remove($"{job.Key}@{job.Res}");
        foreach (var c in job.Touched)
        {
            // Chunks that this job created and that got no land sample, such as open sea, are
            // dropped instead of shaded and saved.
            if (c.CreatedByJob == job.Id && !c.HasLand)
            {
                RemoveChunk(c);
                continue;
            }
            c.ShadeDirty = c.DiskDirty = true;
        }
        // References dropped so a finished job does not keep the terrain data or rows alive.
        job.Data = null;
        job.Live = null;
        job.Rows = null;
        if (completed)
        {
            // Keeps the higher of the new and recorded resolutions.
            SetRecord(job.Key, Math.Max(job.Res, TileRecords.TryGetValue(job.Key, out var prev) ? prev : 0));
            Plugin.Verbose($"Map: sampled terrain {job.Key} at {job.Res}² ({job.Touched.Count} chunks).");
        }
    }

    // ---------- tiles prefetched from loader prefabs ----------

    /// <summary>Queues the terrain prefabs of proximity loaders not seen before; true while prefetching is under way.</summary>
    private static bool ScanPrefetch()
    {
        if (_prefetch != null || PrefetchQueue.Count > 0) return true; // keep polling until they finish
        // Terrain loaders need both fields; plain loaders need only the prefab path field.
        var terrainFields = PrefabPaths.Available && MultipleTiles.Available;
        var objectFields = ObjectPrefabPath.Available;
        if (!terrainFields && !objectFields) return false;
        var origin = GameWorld.Instance.FloatingOriginOffset;
        // Only active loaders are found.
        foreach (var loader in Object.FindObjectsByType<ProximityLoadedObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // HashSet.Add returns false for a loader already seen, so each is examined once.
            if (loader == null || !PrefetchSeen.Add(loader.GetInstanceID())) continue;
            try
            {
                string path;
                var centered = false;
                if (loader is ProximityLoadedTerrain terrain)
                {
                    if (!terrainFields || !PrefabPaths.TryGet(terrain, out var candidates) || !MultipleTiles.TryGet(terrain, out var multi)) continue;
                    // The first non-empty entry of the path list.
                    path = candidates?.FirstOrDefault(p => !string.IsNullOrEmpty(p));
                    // A single-tiled terrain's prefab is centred on the loader.
                    centered = !multi;
                }
                else
                {
                    if (!objectFields || !ObjectPrefabPath.TryGet(loader, out path)) continue;
                    // Plain loaders count only when their path contains "Terrain" or "Breadcrumb",
                    // ignoring case.
                    if (path == null || (path.IndexOf("Terrain", StringComparison.OrdinalIgnoreCase) < 0 && path.IndexOf("Breadcrumb", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                }
                if (string.IsNullOrEmpty(path)) continue;
                var position = loader.transform.position + origin;
                var record = $"pf:{path}@{Mathf.RoundToInt(position.x)},{Mathf.RoundToInt(position.z)}";
                if (TileRecords.ContainsKey(record) || PrefetchQueue.Any(p => p.RecordKey == record)) continue;
                // Recorded with 1 so the loader is not checked again; only the loader's own
                // position is tested against the rectangles.
                if (IsCovered(position)) { SetRecord(record, 1); continue; } // a loaded tile already holds this square
                PrefetchQueue.Enqueue(new Prefetch
                {
                    RecordKey = record,
                    Path = path,
                    Position = position,
                    Centered = centered,
                    Rotation = loader is ProximityLoadedTerrain ? Quaternion.identity : loader.transform.rotation,
                });
            }
            catch (Exception e)
            {
                Plugin.Verbose($"Map: skipping terrain loader '{loader.name}': {e.Message}");
            }
        }
        if (PrefetchQueue.Count > 0)
        {
            Plugin.Log.LogInfo($"Map: reading {PrefetchQueue.Count} not-yet-loaded terrains in the background.");
            return true;
        }
        return false;
    }

    /// <summary>True where a recorded or queued tile's rectangle holds the point.</summary>
    private static bool IsCovered(Vector3 position)
    {
        // Rebuilt only after SetRecord or MergeCache mark the records changed.
        if (_tileRectsDirty)
        {
            _tileRectsDirty = false;
            TileRects.Clear();
            foreach (var key in TileRecords.Keys)
                if (TryParseTileKey(key, out var r)) TileRects.Add(r);
        }
        foreach (var r in TileRects) if (r.Contains(new Vector2(position.x, position.z))) return true;
        // Tiles still waiting in the job queue count as covered too.
        foreach (var j in Jobs) if (new Rect(j.Corner.x, j.Corner.z, j.Size.x, j.Size.z).Contains(new Vector2(position.x, position.z))) return true;
        return false;
    }

    /// <summary>A terrain's rectangle from its record key (corner x,z and side in metres); prefetch keys have none.</summary>
    private static bool TryParseTileKey(string key, out Rect rect)
    {
        rect = default;
        if (key.StartsWith("pf:")) return false;
        var parts = key.Split(',');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var z) || !int.TryParse(parts[2], out var s)) return false;
        // The key holds only the width, so the rectangle is taken as square.
        rect = new Rect(x, z, s, s);
        return true;
    }

    private static void TickPrefetch()
    {
        if (_prefetch == null)
        {
            // Waits while more than four sampling jobs are queued, so prefetched tiles do not pile
            // up behind them.
            if (PrefetchQueue.Count == 0 || Jobs.Count > 4) return;
            _prefetch = PrefetchQueue.Dequeue();
            // Started here and polled on later ticks through isDone.
            _prefetch.Request = Resources.LoadAsync<GameObject>(_prefetch.Path);
            return;
        }
        if (_prefetch.Request == null || !_prefetch.Request.isDone) return;
        var p = _prefetch;
        _prefetch = null;
        // Recorded before the prefab is read, so a prefab that fails to read is not queued again.
        SetRecord(p.RecordKey, 1);
        try
        {
            var root = p.Request.asset as GameObject;
            if (root == null)
            {
                Plugin.Verbose($"Map: no prefab at '{p.Path}'.");
                return;
            }
            foreach (var terrain in root.GetComponentsInChildren<Terrain>(true))
            {
                var data = terrain.terrainData;
                if (data == null) continue;
                var size = data.size;
                Vector3 corner;
                // Only the prefab's root terrain is centred on the loader; child terrains use
                // their offsets.
                if (p.Centered && terrain.transform == root.transform)
                    corner = p.Position - new Vector3(size.x / 2, 0, size.z / 2);
                else
                {
                    // relative to the prefab root, rotated like the real loader clone will be
                    var rel = Quaternion.Inverse(root.transform.rotation) * (terrain.transform.position - root.transform.position);
                    // The child's offset from the root, with the root's rotation taken out, is
                    // turned by the loader's rotation.
                    corner = p.Position + p.Rotation * rel;
                }
                // Queued like a loaded tile but with no live terrain.
                QueueTile(data, corner, null);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Map: reading terrain '{p.Path}' failed: {e.Message}");
        }
        finally
        {
            // Cleared so the finished request is not held.
            p.Request = null;
        }
    }

    // ---------- styling ----------

    private static float ContourInterval => Mathf.Max(10f, Plugin.ContourInterval?.Value ?? 100f);

    /// <summary>On a change of style or contour interval, every chunk is shaded again.</summary>
    private static void CheckStyle()
    {
        var style = Palette.CurrentStyle;
        // Rounded to whole metres, and zero outside the Chart style.
        var interval = style == MapStyle.Chart ? Mathf.Round(ContourInterval) : 0f;
        if (_styleSet && style == _lastStyle && interval == _lastInterval) return;
        _styleSet = true;
        _lastStyle = style;
        _lastInterval = interval;
        // The generation is raised so requests and results of the old style are dropped.
        Interlocked.Increment(ref _styleGeneration);
        foreach (var c in ChunkList)
        {
            c.ShadeDirty = true;
            // Zero so the one-second hold set by DispatchShading does not delay the re-shade.
            c.NextShadeTime = 0;
        }
    }

    private static void DispatchShading(float now)
    {
        // Created only when a chunk is due, so quiet ticks allocate nothing.
        List<MapChunk> dirty = null;
        foreach (var c in ChunkList)
            if (c.ShadeDirty && now >= c.NextShadeTime) (dirty ??= new List<MapChunk>()).Add(c);
        if (dirty == null) return;

        // A snapshot of the height arrays: the shading works across chunk borders.
        var snapshot = new Dictionary<long, ushort[]>(ChunkMap.Count);
        // Neighbour chunks are included because slopes, coasts and contours read across chunk
        // borders.
        foreach (var kv in ChunkMap) snapshot[kv.Key] = kv.Value.Heights;
        var p = new ShadeParams
        {
            Style = Palette.CurrentStyle,
            Interval = ContourInterval,
            Sea = Geo.SeaLevel,
            Mpp = MetresPerPixel,
            StyleGeneration = _styleGeneration,
            SceneGeneration = _sceneGeneration,
            Snapshot = snapshot,
            Unknown = UnknownColor(Palette.CurrentStyle),
        };
        // Squares nearest the focus are queued, and so shaded, first.
        var focus = Plugin.FocusPosition;
        // Squared distance from each chunk centre to the focus in x and z.
        dirty.Sort((a, b) => DistanceTo(a, focus).CompareTo(DistanceTo(b, focus)));
        foreach (var c in dirty)
        {
            c.ShadeDirty = false;
            // A chunk is dispatched at most once a second; one made dirty again sooner waits its
            // turn.
            c.NextShadeTime = now + 1f;
            ShadeQueue.Enqueue(new ShadeRequest { Chunk = c, Params = p });
        }
        // Starts a worker only if none is running; a running one picks up the new requests.
        if (Interlocked.CompareExchange(ref _workerRunning, 1, 0) == 0)
            ThreadPool.QueueUserWorkItem(_ => WorkerLoop());
    }

    private static float DistanceTo(MapChunk c, Vector3 p)
    {
        var w = ChunkWorld;
        // Squared distance is enough for ordering.
        return new Vector2((c.CX + 0.5f) * w - p.x, (c.CZ + 0.5f) * w - p.z).sqrMagnitude;
    }

    private static void WorkerLoop()
    {
        try
        {
            while (ShadeQueue.TryDequeue(out var req))
            {
                var p = req.Params;
                // Requests from before a Clear or a style change are skipped without shading.
                if (p.SceneGeneration != _sceneGeneration || p.StyleGeneration != _styleGeneration) continue;
                var pixels = RentPixels();
                ShadeChunk(req.Chunk, p, pixels);
                Results.Enqueue(new ShadeResult { Chunk = req.Chunk, StyleGeneration = p.StyleGeneration, SceneGeneration = p.SceneGeneration, Pixels = pixels });
            }
        }
        catch (Exception e) { _workerError = e.ToString(); }
        finally
        {
            // The flag is cleared and the queue checked again, so a request queued just after the
            // last TryDequeue still gets a worker.
            Interlocked.Exchange(ref _workerRunning, 0);
            if (!ShadeQueue.IsEmpty && Interlocked.CompareExchange(ref _workerRunning, 1, 0) == 0)
                ThreadPool.QueueUserWorkItem(_ => WorkerLoop());
        }
    }

    private static Color32[] RentPixels() =>
        PixelPool.TryTake(out var a) ? a : new Color32[N * N];

    private static void ReturnPixels(Color32[] pixels)
    {
        // Extra buffers beyond 16 are left to the garbage collector.
        if (pixels != null && PixelPool.Count < 16) PixelPool.Add(pixels);
    }

    /// <summary>Uploads finished bakes; a newer bake may already be queued behind each one.</summary>
    private static void UploadSome()
    {
        var clock = UploadClock;
        clock.Restart();
        var uploads = 0;
        var budget = UploadBudgetMs * BudgetScale;
        // At least one texture is uploaded per call even past the budget; skipped stale results do
        // not count as uploads.
        while (uploads == 0 || clock.Elapsed.TotalMilliseconds < budget)
        {
            if (!Results.TryDequeue(out var r)) break;
            try
            {
                var c = r.Chunk;
                // Dropped when the generation changed or the chunk was removed or replaced since
                // dispatch.
                if (r.SceneGeneration != _sceneGeneration || r.StyleGeneration != _styleGeneration
                    || !ChunkMap.TryGetValue(Key(c.CX, c.CZ), out var live) || live != c) continue;
                if (c.Texture == null)
                {
                    // Created on the first upload, with mipmaps, and clamped so edges do not wrap.
                    c.Texture = new Texture2D(N, N, TextureFormat.RGBA32, true)
                    {
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        name = $"FlightMap_{c.CX}_{c.CZ}",
                    };
                }
                c.Texture.SetPixels32(r.Pixels);
                // Apply(true) also rebuilds the mipmaps from the new pixels.
                c.Texture.Apply(true);
                HasAny = true;
                uploads++;
            }
            finally { ReturnPixels(r.Pixels); }
        }
    }

    /// <summary>Shades one square from its own heights and its neighbours'; unknown samples get the transparent unknown colour.</summary>
    private static void ShadeChunk(MapChunk chunk, ShadeParams p, Color32[] px)
    {
        var h = chunk.Heights;
        // Grid origin of the chunk, so neighbour lookups work in world grid cells.
        var ox = chunk.CX * N;
        var oz = chunk.CZ * N;
        for (var z = 0; z < N; z++)
        {
            for (var x = 0; x < N; x++)
            {
                var raw = h[z * N + x];
                if (raw == 0) { px[z * N + x] = p.Unknown; continue; }
                // From here on heights are relative to sea level.
                var height = Decode(raw) - p.Sea;
                Color c;
                switch (p.Style)
                {
                    case MapStyle.Night: c = ShadeNight(p, ox + x, oz + z, height); break;
                    case MapStyle.Chart: c = ShadeChart(p, ox + x, oz + z, height); break;
                    default: c = ShadeClassic(p, ox + x, oz + z, height); break;
                }
                px[z * N + x] = c;
            }
        }
    }

    private static float H(ShadeParams p, int gx, int gz, float fallback)
    {
        var cx = FloorDiv(gx, N);
        var cz = FloorDiv(gz, N);
        // The fallback covers both missing chunks and unknown samples.
        if (!p.Snapshot.TryGetValue(Key(cx, cz), out var heights)) return fallback;
        var raw = heights[(gz - cz * N) * N + (gx - cx * N)];
        return raw == 0 ? fallback : Decode(raw) - p.Sea;
    }

    private static float Hillshade(ShadeParams p, int gx, int gz, float h)
    {
        // Central differences over two cells; an unknown neighbour takes the centre height, so the
        // slope toward it reads as flat.
        var dx = (H(p, gx + 1, gz, h) - H(p, gx - 1, gz, h)) / (2 * p.Mpp);
        var dz = (H(p, gx, gz + 1, h) - H(p, gx, gz - 1, h)) / (2 * p.Mpp);
        // (−dx, 1, −dz) is the upward normal of the height surface; Clamp01 sends faces turned
        // away from the light to 0.
        return Mathf.Clamp01(Vector3.Dot(new Vector3(-dx, 1f, -dz).normalized, Light));
    }

    private static bool TouchesLand(ShadeParams p, int gx, int gz)
    {
        const float shore = 0.3f;
        // A missing neighbour counts as height 0 and so as water; the 0.3 m shore level matches
        // the water test of the shaders.
        return H(p, gx + 1, gz, 0) > shore || H(p, gx - 1, gz, 0) > shore
            || H(p, gx, gz + 1, 0) > shore || H(p, gx, gz - 1, 0) > shore;
    }

    /// <summary>
    /// Brightness factor per channel, clamped, with alpha forced to 1.
    /// </summary>
    private static Color Scale(Color c, float k) =>
        new(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), 1f);

    private static Color32 UnknownColor(MapStyle style)
    {
        // The style's deep-water colour with alpha 0, so unknown samples are transparent while
        // bilinear filtering at their edge blends toward water.
        var c = (Color32)(style == MapStyle.Chart ? ChartDeep : style == MapStyle.Night ? NightDeep : ClassicDeep);
        c.a = 0;
        return c;
    }

    private static Color ShadeClassic(ShadeParams p, int gx, int gz, float height)
    {
        // 0.3 m above sea level and below is water; the colour runs from shallow at 0 m to deep at
        // 40 m or more, so −20 m is halfway.
        if (height <= 0.3f)
            return Color.Lerp(ClassicShallow, ClassicDeep, Mathf.Clamp01(-height / 40f));
        // Hillshade 0–1 maps to brightness 0.5–1.2.
        return Scale(LandColor(height), Mathf.Lerp(0.5f, 1.2f, Hillshade(p, gx, gz, height)));
    }

    private static Color ShadeNight(ShadeParams p, int gx, int gz, float height)
    {
        if (height <= 0.3f)
            return TouchesLand(p, gx, gz)
                ? new Color(0.16f, 0.32f, 0.42f)
                : Color.Lerp(NightShallow, NightDeep, Mathf.Clamp01(-height / 40f));
        // Land tint runs from sea level to 1500 m, and stays at its top colour above that.
        var land = Color.Lerp(new Color(0.11f, 0.15f, 0.12f), new Color(0.24f, 0.24f, 0.27f), Mathf.Clamp01(height / 1500f));
        return Scale(land, Mathf.Lerp(0.45f, 1.5f, Hillshade(p, gx, gz, height)));
    }

    /// <summary>Navigation chart: pale land, flat hypsometric tints, brown contours, pale blue water.</summary>
    private static Color ShadeChart(ShadeParams p, int gx, int gz, float height)
    {
        if (height <= 0.3f)
        {
            // Water next to land is drawn as a darker blue coastline.
            if (TouchesLand(p, gx, gz)) return new Color(0.25f, 0.45f, 0.72f);
            return Color.Lerp(ChartShallow, ChartDeep, Mathf.Clamp01(-height / 60f));
        }

        var tint = ChartTint(height);
        // A narrow brightness range (0.84–1.06) keeps the flat tints readable.
        var land = Scale(tint, Mathf.Lerp(0.84f, 1.06f, Hillshade(p, gx, gz, height)));

        // Contours only between land squares; at the island's edge a contour line and the coast
        // would overlap.
        var interval = p.Interval;
        // Only the +x and +z neighbours are tested, so each contour crossing is inked once, on the
        // lower-coordinate side.
        var rx = H(p, gx + 1, gz, height);
        var zd = H(p, gx, gz + 1, height);
        if (rx > 0.3f && zd > 0.3f)
        {
            // Contour band indices; a line is drawn where the band changes toward either
            // neighbour.
            var ci = Mathf.FloorToInt(height / interval);
            var cr = Mathf.FloorToInt(rx / interval);
            var cz = Mathf.FloorToInt(zd / interval);
            if (ci != cr || ci != cz)
            {
                // The higher band index picks the heavier line; e.g. 495 m next to 505 m at 100 m
                // intervals gives bands 4 and 5, and 5 % 5 == 0 gives the 0.75 ink.
                var every5 = Mathf.Max(ci, Mathf.Max(cr, cz)) % 5 == 0;
                var ink = new Color(0.55f, 0.38f, 0.22f);
                land = Color.Lerp(land, ink, every5 ? 0.75f : 0.4f);
            }
        }
        return land;
    }

    /// <summary>Flat per-band tint for the chart style.</summary>
    private static Color ChartTint(float height)
    {
        // Flat tint bands by height above sea level, with no blending between bands.
        if (height < 150) return new Color(0.78f, 0.87f, 0.70f);
        if (height < 300) return new Color(0.85f, 0.89f, 0.71f);
        if (height < 600) return new Color(0.92f, 0.91f, 0.74f);
        if (height < 900) return new Color(0.93f, 0.86f, 0.69f);
        if (height < 1200) return new Color(0.91f, 0.80f, 0.62f);
        if (height < 1800) return new Color(0.86f, 0.74f, 0.57f);
        return new Color(0.80f, 0.69f, 0.55f);
    }

    private static Color LandColor(float height)
    {
        // A sand colour below 4 m, then blends across the bands up to white at 1800 m and above.
        if (height < 4) return new Color(0.80f, 0.76f, 0.58f);
        if (height < 150) return Color.Lerp(new Color(0.42f, 0.60f, 0.32f), new Color(0.50f, 0.62f, 0.34f), height / 150f);
        if (height < 600) return Color.Lerp(new Color(0.50f, 0.62f, 0.34f), new Color(0.66f, 0.60f, 0.42f), (height - 150f) / 450f);
        if (height < 1200) return Color.Lerp(new Color(0.66f, 0.60f, 0.42f), new Color(0.58f, 0.54f, 0.50f), (height - 600f) / 600f);
        return Color.Lerp(new Color(0.58f, 0.54f, 0.50f), new Color(0.95f, 0.95f, 0.97f), Mathf.Clamp01((height - 1200f) / 600f));
    }

    private static void SetRecord(string key, int value)
    {
        // Marks both the save and the rectangle list as needing an update.
        TileRecords[key] = value;
        _recordsDirty = true;
        _tileRectsDirty = true;
    }

    // ---------- cache files ----------

    private static readonly object CacheIoLock = new();

    /// <summary>
    /// Filled on the pool thread and handed to the main thread for MergeCache.
    /// </summary>
    private class CacheLoadResult
    {
        /// <summary>
        /// One entry for each valid chunk file read.
        /// </summary>
        public readonly List<(int cx, int cz, ushort[] heights)> Chunks = new();
        public readonly Dictionary<string, int> Records = new();
        /// <summary>
        /// Set when reading the directory failed as a whole; MergeCache logs it.
        /// </summary>
        public string Error;
    }

    /// <summary>All disk reads of a scene's cache, run on a background thread under <see cref="CacheIoLock"/>.</summary>
    private static CacheLoadResult LoadCacheFiles(string dir, float mpp)
    {
        // An empty result is also what a missing directory gives, and it still lets Tick continue.
        var r = new CacheLoadResult();
        lock (CacheIoLock)
        {
            try
            {
                if (!Directory.Exists(dir)) return r;

                // Each line is key, tab, level; it is split at the last tab, and lines without a
                // number are skipped.
                var index = Path.Combine(dir, "tiles.txt");
                if (File.Exists(index))
                    foreach (var line in File.ReadAllLines(index))
                    {
                        var tab = line.LastIndexOf('\t');
                        if (tab > 0 && int.TryParse(line.Substring(tab + 1), out var level))
                            r.Records[line.Substring(0, tab)] = level;
                    }

                foreach (var file in Directory.GetFiles(dir, "*.bin"))
                {
                    try
                    {
                        using var br = new BinaryReader(File.OpenRead(file));
                        // Files with another header, chunk size or pixel size (within 0.01 m) are
                        // skipped.
                        if (br.ReadInt32() != FileMagic || br.ReadInt32() != N
                            || Math.Abs(br.ReadSingle() - mpp) > 0.01f) continue;
                        var cx = br.ReadInt32();
                        var cz = br.ReadInt32();
                        var heights = new ushort[N * N];
                        // Heights are copied as raw memory, the same way SaveDirty writes them.
                        var bytes = br.ReadBytes(N * N * 2);
                        // A truncated file is skipped.
                        if (bytes.Length != N * N * 2) continue;
                        Buffer.BlockCopy(bytes, 0, heights, 0, bytes.Length);
                        r.Chunks.Add((cx, cz, heights));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e) { r.Error = e.Message; }
        }
        return r;
    }

    /// <summary>Adds what <see cref="LoadCacheFiles"/> found to the live state (main thread only): unknown heights take the saved ones, and each saved chunk is shaded again.</summary>
    private static void MergeCache(CacheLoadResult cache)
    {
        if (cache.Error != null) Plugin.Log.LogWarning($"Map cache could not be read: {cache.Error}");
        foreach (var kv in cache.Records)
            TileRecords[kv.Key] = Math.Max(kv.Value, TileRecords.TryGetValue(kv.Key, out var have) ? have : 0);
        _tileRectsDirty = true;
        foreach (var (cx, cz, heights) in cache.Chunks)
        {
            // Job id 0 never matches a job, so FinishJob never removes a chunk loaded from disk.
            var c = GetChunk(cx, cz, true, 0);
            // Only samples still unknown (height zero) take the saved heights.
            for (var i = 0; i < heights.Length; i++) if (c.Heights[i] == 0) c.Heights[i] = heights[i];
            // Marked for shading but not for saving, since its heights came from disk.
            c.ShadeDirty = true;
        }
        if (cache.Chunks.Count > 0)
            Plugin.Log.LogInfo($"Map: loaded {cache.Chunks.Count} saved map squares from {_cacheDir}.");
    }

    private static void SaveDirty(bool force)
    {
        // Nothing is saved before Initialize, after ClearCache, or with the save option off.
        if (_cacheDir is null || !Plugin.SaveMapCache.Value) return;
        var toSave = new List<(int, int, ushort[])>();
        foreach (var c in ChunkList)
        {
            if (!c.DiskDirty) continue;
            // Still being sampled: saved once its jobs are done.
            if (!force && Jobs.Any(j => j.Touched.Contains(c))) continue;
            c.DiskDirty = false;
            // A copy, so the pool thread writes a fixed snapshot while sampling goes on.
            toSave.Add((c.CX, c.CZ, (ushort[])c.Heights.Clone()));
        }

        List<string> records = null;
        if (_recordsDirty)
        {
            _recordsDirty = false;
            // Records are snapshotted as lines here for the same reason.
            records = TileRecords.Select(p => $"{p.Key}\t{p.Value}").ToList();
        }
        if (toSave.Count == 0 && records is null) return;

        // The directory, pixel size and cache epoch are captured here; a save queued before the
        // cache was cleared is dropped.
        var dir = _cacheDir;
        var mpp = MetresPerPixel;
        var epoch = _cacheEpoch;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (CacheIoLock)
            {
                try
                {
                    // A ClearCache since this save was queued makes it write nothing.
                    if (epoch != Volatile.Read(ref _cacheEpoch)) return;
                    Directory.CreateDirectory(dir);
                    // One byte buffer is reused for every chunk of this save.
                    var buffer = new byte[N * N * 2];
                    foreach (var (cx, cz, heights) in toSave)
                    {
                        var file = Path.Combine(dir, $"{cx}_{cz}.bin");
                        // Written under a .tmp name first, so a half-written file never carries
                        // the .bin name that LoadCacheFiles reads.
                        var tmp = file + ".tmp";
                        using (var bw = new BinaryWriter(File.Create(tmp)))
                        {
                            bw.Write(FileMagic);
                            bw.Write(N);
                            bw.Write(mpp);
                            bw.Write(cx);
                            bw.Write(cz);
                            Buffer.BlockCopy(heights, 0, buffer, 0, buffer.Length);
                            bw.Write(buffer);
                        }
                        // The old file is deleted because File.Move does not replace an existing
                        // file.
                        if (File.Exists(file)) File.Delete(file);
                        File.Move(tmp, file);
                    }
                    if (records != null)
                    {
                        var file = Path.Combine(dir, "tiles.txt");
                        File.WriteAllLines(file + ".tmp", records);
                        if (File.Exists(file)) File.Delete(file);
                        File.Move(file + ".tmp", file);
                    }
                }
                catch (Exception e) { _workerError = "saving the map cache: " + e.Message; }
            }
        });
    }
}
