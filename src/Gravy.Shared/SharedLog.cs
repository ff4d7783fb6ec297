using BepInEx.Logging;

namespace Gravy.Shared
{
    /// <summary>
    /// The log the shared helpers write to. Each plug-in sets it in Awake.
    /// </summary>
    internal static class SharedLog
    {
        public static ManualLogSource Source;
    }
}
