using UnityEngine;

namespace FlightMap
{
    // One tile of rasterized terrain heights, its texture and write-back flags.
    internal class MapChunk
    {
        public int CX, CZ;
        /// <summary>
        /// Every tile allocates N * N heights, whether or not it has land.
        /// </summary>
        public ushort[] Heights = new ushort[MapImage.N * MapImage.N];
        public Texture2D Texture;
        public bool ShadeDirty;
        public bool DiskDirty;
        public float NextShadeTime;
        public int CreatedByJob;
        public bool HasLand;
    }
}
