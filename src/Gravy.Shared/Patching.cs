using System;
using HarmonyLib;

namespace Gravy.Shared
{
    internal static class Patching
    {
        /// <summary>
        /// Applies the Harmony patches of one class. A failure is logged as a warning with its
        /// consequence, and loading goes on.
        /// </summary>
        public static void PatchClass(Harmony harmony, Type patchClass, string consequence)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch (Exception ex)
            {
                SharedLog.Source.LogWarning($"Patching {patchClass.Name} failed, so {consequence}: {ex}");
            }
        }
    }
}
