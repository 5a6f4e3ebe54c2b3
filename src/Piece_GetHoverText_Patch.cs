using HarmonyLib;

namespace SpawnWard;

// Replaces the piece's hover text with the ward's own hover text
[HarmonyPatch(typeof(Piece), nameof(Piece.GetHoverText))]
internal static class Piece_GetHoverText_Patch
{
    /// <summary>
    /// Runs after the game's own GetHoverText, so the default text is built first and then
    /// overwritten.
    /// </summary>
    private static void Postfix(Piece __instance, ref string __result)
    {
        var behavior = __instance.GetComponent<SpawnWardBehavior>();
        // Pieces without the ward component keep the game's normal hover text.
        if (behavior != null)
            __result = behavior.GetHoverText();
    }
}
