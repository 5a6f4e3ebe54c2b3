using HarmonyLib;
using UnityEngine;

namespace SpawnWard
{
    /// <summary>Эмиттер тумана не работает в радиусе оберега (с запасом).</summary>
    [HarmonyPatch(typeof(MistEmitter), "Update")]
    internal static class MistEmitter_Update_Patch
    {
        private static bool Prefix(MistEmitter __instance)
        {
            // Returning false skips the original Update for this frame, so an emitter stops only
            // while a ward covers it.
            return !SpawnWardBehavior.SuppressEmitter(__instance.transform.position);
        }
    }

    /// <summary>Серая дымка внутри радиуса не держится: ограничиваем плотность тумана, пока игрок внутри.
    /// Пепельные земли не трогаем.</summary>
    [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
    internal static class EnvMan_UpdateEnvironment_Patch
    {
        private static void Postfix()
        {
            if (!SpawnWardPlugin.ClearFogInside.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Vector3 pos = p.transform.position;
            // Ashlands is skipped before the ward search runs.
            if (Heightmap.FindBiome(pos) == Heightmap.Biome.AshLands) return;
            if (!SpawnWardBehavior.IsPlayerInsideAny(pos)) return;
            // Min с малым пределом: плотность только ограничиваем сверху, не обнуляем
            RenderSettings.fogDensity = Mathf.Min(RenderSettings.fogDensity, 0.003f);
        }
    }
}
