using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Gravy.Shared
{
    internal static class Terrains
    {
        /// <summary>
        /// The terrains loaded now, less destroyed ones and ones without terrain data.
        /// </summary>
        public static List<Terrain> All() =>
            Terrain.activeTerrains.Where(t => t != null && t.terrainData != null).ToList();
    }
}
