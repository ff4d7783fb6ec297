// Stand-in for the Brown Pearl easter-egg mod: a plug-in that binds the settings the map reads (the ship's patrol area, and whether it is on).
using BepInEx;

namespace BrownPearlMod
{
    [BepInPlugin("jalteria.sp2.brownpearl", "Brown Pearl", "1.0.0")]
    public class BrownPearlPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Brown Pearl", "Enabled", true, "Whether the Brown Pearl sails.");
            Config.Bind("Brown Pearl", "CenterX", 0f, "World x of the patrol area's centre.");
            Config.Bind("Brown Pearl", "CenterZ", 0f, "World z of the patrol area's centre.");
            Config.Bind("Brown Pearl", "PatrolRadius", 3000f, "Radius of the patrol area in metres.");
        }
    }
}
