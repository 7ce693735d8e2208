using HarmonyLib;

namespace PlayerRadio
{
    /// <summary>Marks "[Radio]" onto a player's name while their radio is playing, wherever the game shows that prompt.</summary>
    [HarmonyPatch(typeof(CharacterInteractible), "GetName")]
    internal static class Patch_CharacterInteractibleName
    {
        /// <summary>
        /// Appends to whatever name the game produced; any exception is swallowed so the prompt
        /// still shows.
        /// </summary>
        private static void Postfix(CharacterInteractible __instance, ref string __result)
        {
            try
            {
                // Checked on every call, so toggling the setting takes effect without a restart.
                if (!Plugin.MarkRadioCarrierName.Value) return;
                var session = RadioSession.Instance;
                if (session != null && session.IsRadioCharacter(__instance.character)) __result += " [Radio]";
            }
            catch { }
        }
    }
}
