// Stand-in for Dissonance, the game's voice chat: a friend's incoming voice and its volume.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Volume { get; set; } = 1f;
    }
}

namespace Dissonance.Audio.Playback
{
    public class VoicePlayback : MonoBehaviour { }

    public class SamplePlaybackComponent : MonoBehaviour
    {
        /// Whose volume applies to this voice.
        public VoicePlayerState PlayerState;
        /// The loudest sample the local player has heard from this voice.
        public float heard;
        private readonly Queue<float> incoming = new Queue<float>();

        /// The friend's voice as it arrives, mono at AudioSettings.outputSampleRate.
        public void Push(float[] samples)
        {
            lock (incoming) foreach (float s in samples) incoming.Enqueue(s);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAudioFilterRead(float[] data, int channels)
        {
            float volume = PlayerState?.Volume ?? 1f;
            lock (incoming)
                for (int i = 0; i + channels <= data.Length; i += channels)
                {
                    float s = incoming.Count > 0 ? incoming.Dequeue() * volume : 0f;
                    for (int c = 0; c < channels; c++) data[i + c] = s;
                }
        }
    }
}
