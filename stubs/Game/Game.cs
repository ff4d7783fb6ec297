// Stand-in for the game's core (Assets.Scripts): Game, GameWorld and Utility's terrain height, over state the host sets.
using UnityEngine;

namespace Assets.Scripts
{
    public class Game
    {
        public static Game Instance { get; set; }

        public GameMap CurrentMap { get; set; }
        public GameUserInterface UserInterface { get; set; }
        public ResourceLoader ResourceLoader { get; set; }
    }

    public class GameMap
    {
        public string MapId { get; set; }
    }

    public class GameUserInterface
    {
        /// <summary>False while the player types in a text field (the chat).</summary>
        public bool AllowKeyboardInputs { get; set; } = true;
    }

    /// <summary>The game's resource loader; the plug-in only checks that it exists.</summary>
    public class ResourceLoader
    {
    }

    public class GameWorld
    {
        public static GameWorld Instance { get; set; }

        /// <summary>Absolute world position of the floating-origin frame's origin.</summary>
        public Vector3 FloatingOriginOffset { get; set; }
        /// <summary>The ocean plane's height in the floating-origin frame.</summary>
        public float SeaLevel { get; set; }
    }

    public static class Utility
    {
        /// <summary>Height of a frame-space point above the ground of the active terrain under it; null off every terrain.</summary>
        public static float? GetHeightAboveTerrain(Vector3 position)
        {
            var sample = new float[1, 1];
            foreach (var terrain in Terrain.activeTerrains)
            {
                var data = terrain == null ? null : terrain.terrainData;
                if (data == null) continue;
                var corner = terrain.transform.position;
                float nx = (position.x - corner.x) / data.size.x, nz = (position.z - corner.z) / data.size.z;
                if (nx < 0f || nx > 1f || nz < 0f || nz > 1f) continue;
                data.GetInterpolatedHeights(sample, 0, 0, nx, nz, 1, 1, 0f, 0f);
                return position.y - (corner.y + sample[0, 0]);
            }
            return null;
        }
    }
}
