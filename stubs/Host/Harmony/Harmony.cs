// Stands in for the loader's own Harmony build, which has Harmony.CreateAndPatchAll(Assembly, string); Lib.Harmony
// lacks that overload. Declared in the global namespace, so the plug-in's unqualified `Harmony` finds it before the
// HarmonyLib one its `using HarmonyLib;` imports; it hands on to Lib.Harmony's PatchAll.
using System.Reflection;

public class Harmony(string id) : HarmonyLib.Harmony(id)
{
    /// <summary>Patches every Harmony-annotated class in <paramref name="assembly"/> under <paramref name="harmonyInstanceId"/>.</summary>
    public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
    {
        var harmony = new Harmony(harmonyInstanceId);
        harmony.PatchAll(assembly);
        return harmony;
    }
}
