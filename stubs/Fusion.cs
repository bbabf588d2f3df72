/*
 * Stand-in for the parts of Fusion, the game's multiplayer mod, that the mod uses: the nickname
 * setting, the local player's metadata, and the local microphone's voice receiver. There is no
 * server here: the host stand-in makes the local player join or leave, and hands the receiver one
 * frame of microphone samples at a time.
 */
using System.Runtime.CompilerServices;
using LabFusion.Network;
using LabFusion.SDK.Metadata;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace LabFusion.Preferences.Client
{
    public static class ClientSettings
    {
        public static FusionPreference<string> Nickname { get; } = new FusionPreference<string>("Player");
    }

    public sealed class FusionPreference<T>
    {
        private T value;

        internal FusionPreference(T value) => this.value = value;

        /// <summary>
        /// Raised with the new value whenever Value changes.
        /// </summary>
        public event Action<T> OnValueChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }
}

namespace LabFusion.SDK.Metadata
{
    /// <summary>
    /// Key and value pairs that every player in the server sees for one player.
    /// </summary>
    public sealed class NetworkMetadata
    {
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>();

        public string GetMetadata(string key) => metadata.TryGetValue(key, out var value) ? value : null;

        public bool TrySetMetadata(string key, string value)
        {
            metadata[key] = value;
            return true;
        }
    }
}

namespace LabFusion.Network
{
    public sealed class PlayerMetadata
    {
        public NetworkMetadata Metadata { get; } = new NetworkMetadata();
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        public PlayerMetadata Metadata { get; } = new PlayerMetadata();
    }

    public static class PlayerIDManager
    {
        /// <summary>
        /// The local player; null until it joins a server.
        /// </summary>
        public static PlayerID LocalID { get; set; }
    }
}

namespace LabFusion.Voice
{
    public static class VoiceInfo
    {
        public static VoiceManager VoiceManager { get; } = new VoiceManager();
    }

    public sealed class VoiceManager
    {
        private readonly UnityVoiceReceiver receiver = new UnityVoiceReceiver();

        public UnityVoiceReceiver GetReceiver() => receiver;
    }
}

namespace LabFusion.Voice.Unity
{
    /// <summary>
    /// The local microphone. Each frame the host hands it that frame's samples, which pass through
    /// SendToSources, and their RMS becomes the voice amplitude.
    /// </summary>
    public sealed class UnityVoiceReceiver
    {
        private const float ActivityThreshold = 0.01f;

        private readonly AudioClip _voiceClip = new AudioClip(48000);
        private float amplitude;

        public float GetVoiceAmplitude() => amplitude;

        public bool HasVoiceActivity() => amplitude > ActivityThreshold;

        /// <summary>
        /// Takes one frame of samples; none leaves the amplitude at 0.
        /// </summary>
        public void ReceiveFrame(float[] samples)
        {
            var sum = 0.0;
            foreach (var sample in samples)
                sum += sample * sample;
            if (samples.Length > 0)
                SendToSources(samples, samples.Length);
            amplitude = samples.Length > 0 ? (float)Math.Sqrt(sum / samples.Length) : 0f;
        }

        /// <summary>
        /// Where the game plays the samples back; kept out of line so that it can be patched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendToSources(float[] buffer, int sampleCount)
        {
        }
    }
}
