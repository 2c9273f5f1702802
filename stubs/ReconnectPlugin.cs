/*
 * Stand-in for the MidMatchReconnect plug-in, which brings a player who reconnects back into the
 * round. Only what the plug-in looks for: the plug-in under its GUID, and in the same assembly the
 * flag it raises while it restores the player, which the host sets.
 */
using BepInEx;

namespace MidMatchReconnect
{
    [BepInPlugin("MidMatchReconnect", "MidMatchReconnect", "1.0.0")]
    public class MidMatchReconnectPlugin : BaseUnityPlugin
    {
    }
}

namespace MidMatchReconnect.State
{
    public static class ReconnectState
    {
        public static bool IsRestoringMidRound;
    }
}
