// Each start of the game is a new process in the game; the host starts again in one process (tests),
// so the state the packages keep across starts is cleared: the messenger's recipients and the
// JSON subtype library's caches of each type's subtypes (which hold the last start's part types);
// and Harmony finds a patch's method in this start's copy of the part, not an earlier start's.
using System.Collections;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;
using HarmonyLib;
using JsonSubTypes;

namespace Host
{
    internal static class NewProcess
    {
        public static void Reset()
        {
            Messenger.Reset();
            foreach (var field in typeof(JsonSubtypes).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (field.GetValue(null) is IDictionary cache)
                {
                    cache.Clear();
                }
            }
        }

        private static ModLoadContext? _parts;

        /// <summary>Harmony keeps a patch as its method's module id and token and looks the module up among all
        /// loaded assemblies, where a part loaded by an earlier start has the same id (and would not be unpatched).</summary>
        public static void FindPatchesIn(ModLoadContext parts)
        {
            _parts = parts;
            new Harmony("host").Patch(AccessTools.PropertyGetter(typeof(Patch), nameof(Patch.PatchMethod)),
                prefix: new HarmonyMethod(typeof(NewProcess), nameof(PatchMethod)));
        }

        private static void PatchMethod(ref MethodInfo? ___patchMethod, int ___methodToken, string ___moduleGUID)
        {
            if (___patchMethod == null && _parts?.Assemblies.Select(a => a.ManifestModule).FirstOrDefault(m => m.ModuleVersionId.ToString() == ___moduleGUID) is { } module)
            {
                ___patchMethod = (MethodInfo?)module.ResolveMethod(___methodToken);
            }
        }
    }
}
