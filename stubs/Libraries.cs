/*
 * Stand-ins for the engine packages and the voice chat that the game is built with: UI images
 * (UnityEngine.UI), text fields (TMPro), networked behaviours (Unity.Netcode) and the voice chat
 * (Dissonance), whose microphone the host drives by setting the local player's voice state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
    }

    public class TMP_InputField : Behaviour
    {
        public string text = "";
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public sealed class NetworkObject : MonoBehaviour
    {
    }
}

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted;
        public string LocalPlayerName;
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();

        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }

    /// <summary>Whether a player is speaking, and how loudly, as the host sets it.</summary>
    public class VoicePlayerState
    {
        public string Name;
        public bool IsSpeaking;
        public float Amplitude;
    }
}
