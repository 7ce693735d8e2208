using HarmonyLib;
using UnityEngine;

namespace PlayerRadio
{
    /// <summary>Every character runs Awake when it spawns: let the radio session attach a radio for it.</summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Patch_CharacterAwake
    {
        /// <summary>
        /// Runs for every spawned character; exceptions are logged so a radio failure never breaks
        /// the game's own Awake.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try { RadioSession.Instance?.OnCharacterAwake(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Character.Awake postfix: " + e.Message); }
        }
    }

    /// <summary>Kill / zombify: this player's radio stays where they fell.</summary>
    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    internal static class Patch_CharacterDie
    {
        /// <summary>
        /// A prefix, so the radio's position is taken while the character's state is still as it
        /// was before the death runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try { RadioSession.Instance?.OnCharacterDying(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Character.RPCA_Die prefix: " + e.Message); }
        }
    }

    /// <summary>
    /// Zombifying is handled like death: the same call leaves this player's radio where they were.
    /// </summary>
    [HarmonyPatch(typeof(Character), "FinishZombifying")]
    internal static class Patch_CharacterZombify
    {
        private static void Prefix(Character __instance)
        {
            try { RadioSession.Instance?.OnCharacterDying(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Character.FinishZombifying prefix: " + e.Message); }
        }
    }
}
