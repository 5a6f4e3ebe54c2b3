/*
 * Retries building the ward piece after ZNetScene and after ObjectDB wake. It also rejects any
 * spawn point the game already accepted when an active ward's radius covers that point
 * horizontally.
 */
using HarmonyLib;
using UnityEngine;

namespace SpawnWard
{
    /// <summary>Повторная попытка собрать деталь, когда появляются ZNetScene и ObjectDB.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix() { SpawnWardPlugin.Instance?.TryBuildPiece(); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix() { SpawnWardPlugin.Instance?.TryBuildPiece(); }
    }

    /// <summary>Точка спавна внутри радиуса оберега считается негодной.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class SpawnSystem_IsSpawnPointGood_Patch
    {
        private static void Postfix(ref bool __result, ref Vector3 spawnPoint)
        {
            // Only a true result is overturned, so a ward never turns a rejected point into a good
            // one.
            if (__result && SpawnWardBehavior.BlocksPoint(spawnPoint))
                __result = false;
        }
    }
}
