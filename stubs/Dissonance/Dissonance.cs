// Stand-in for the Dissonance voice chat (Dissonance, Dissonance.Audio.Capture): the machine's microphone hands every
// subscriber 20 ms of 48 kHz mono floats each frame, a tone while the local player speaks on the radio and silence
// otherwise; a room channel is open and the local broadcast trigger transmits while speaking.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public sealed class DissonanceComms : MonoBehaviour
    {
        private readonly List<IMicrophoneSubscriber> subscribers = [];
        private readonly WaveFormat format = new(48000, 1);
        public bool IsMuted { get; set; }
        public IReadOnlyCollection<string> RoomChannels => Machine.Speaking ? ["Radio"] : [];
        public IReadOnlyCollection<string> PlayerChannels => [];
        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);
        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Remove(listener);

        private void Update()
        {
            // 20 ms at 48 kHz is 960 frames; the tone is 440 Hz at a third of full scale.
            var frame = new float[960];
            if (Machine.Speaking) for (var i = 0; i < frame.Length; i++) frame[i] = 0.33f * MathF.Sin(2 * MathF.PI * 440 * (float)(Machine.Clock + i / 48000.0));
            foreach (var subscriber in subscribers.ToArray()) subscriber.ReceiveMicrophoneData(new ArraySegment<float>(frame), format);
        }
    }

    public sealed class VoiceBroadcastTrigger : MonoBehaviour
    {
        public bool IsMuted { get; set; }
        public bool IsTransmitting => Machine.Speaking;
    }

    public sealed class VoicePlayerState
    {
        public bool IsLocallyMuted { get; set; }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}
