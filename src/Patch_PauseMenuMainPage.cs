using HarmonyLib;

namespace PlayerRadio
{
    /// <summary>The pause menu's main page runs Start when it is first shown: add the RADIO button and page to it.</summary>
    [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
    internal static class Patch_PauseMenuMainPage
    {
        /// <summary>
        /// Runs after the game's own Start has wired its buttons; exceptions are logged so a radio
        /// failure never breaks the pause menu.
        /// </summary>
        private static void Postfix(PauseMenuMainPage __instance)
        {
            try { RadioPauseMenu.Install(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("PauseMenuMainPage.Start postfix: " + e.Message); }
        }
    }
}
