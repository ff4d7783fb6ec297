// Stand-in for the Cthulhu easter-egg mod: a plug-in that binds the settings the map reads (where Cthulhu is, and whether it is on).
using BepInEx;

namespace CthulhuMod
{
    [BepInPlugin("jalteria.sp2.cthulhu", "Cthulhu", "1.0.0")]
    public class CthulhuPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Cthulhu", "Enabled", true, "Whether Cthulhu is in the world.");
            Config.Bind("Cthulhu", "CenterX", 0f, "World x of Cthulhu.");
            Config.Bind("Cthulhu", "CenterZ", 0f, "World z of Cthulhu.");
        }
    }
}
