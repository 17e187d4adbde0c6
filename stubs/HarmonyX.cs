// Stand-in for the two HarmonyX-only members the plug-in calls, as C# 14 extension members on
// Lib.Harmony's Harmony class; both hand on to Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony harmony)
        {
            /// <summary>Removes every patch this instance's id owns.</summary>
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);

            /// <summary>Removes every patch owned by <paramref name="harmonyID"/>.</summary>
            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
