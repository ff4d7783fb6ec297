// Stand-in for the game's proximity loaders (Assets.Scripts.Flight.Proximity), with the private prefab fields the map reads by reflection.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity
{
    /// <summary>Loads its prefab when the player comes near.</summary>
    public class ProximityLoadedObject : MonoBehaviour
    {
        private string _prefabPath;

        /// <summary>For the host: the Resources path of the prefab.</summary>
        public void Setup(string prefabPath) => _prefabPath = prefabPath;
    }

    /// <summary>Loads a terrain prefab, at the best quality that fits, when the player comes near.</summary>
    public class ProximityLoadedTerrain : ProximityLoadedObject
    {
        private string[] _terrainPrefabPathsLowToHighQuality;
        private bool _hasMultipleTiledTerrains;

        /// <summary>For the host: the prefab paths and whether the prefab holds several tiles (else one centred on the loader).</summary>
        public void Setup(string[] terrainPrefabPathsLowToHighQuality, bool hasMultipleTiledTerrains)
        {
            _terrainPrefabPathsLowToHighQuality = terrainPrefabPathsLowToHighQuality;
            _hasMultipleTiledTerrains = hasMultipleTiledTerrains;
        }
    }
}
