/*
 * Blanks the terminal text before parsing once Illiterate is fully active, so the command typed
 * never reaches the parser.
 */
using HarmonyLib;

namespace HandicappedCompany.Patches;

/// <summary>
/// Illiterate: clears the terminal input before it is parsed.
/// </summary>
[HarmonyPatch(typeof(Terminal))]
internal static class TerminalPatch
{
    [HarmonyPatch("ParsePlayerSentence")]
    [HarmonyPrefix]
    private static void ParsePlayerSentencePrefix(Terminal __instance)
    {
        var state = HandicapState.Instance;
        if (state.IsActive(HandicapType.Illiterate) && state.IlliterateActive)
        {
            __instance.screenText.text = "";
        }
    }
}
