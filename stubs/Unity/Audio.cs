// Stand-in for UnityEngine.AudioClip and AudioSource (Unity engine host): clips hold their samples; a source keeps its settings and a play state that runs on the unscaled clock (pitch-scaled, looping or ending with its clip); nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };

        // Copies as much of the interleaved data as fits after offsetSamples.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        // The unscaled time the current play (re)started at, and the clip time it started from.
        private double startedAt;
        private float startTime;
        // End times of the one-shots still sounding.
        private readonly List<double> oneShots = new List<double>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        private static double Now => Time.unscaledTimeAsDouble;

        // Clip time the current play has reached, unwrapped; nothing advances before a delayed start.
        private float Elapsed => startTime + (float)Math.Max(0d, Now - startedAt) * pitch;

        // A play that has run past the end of a clip that does not loop is over.
        private void Settle()
        {
            if (playing && (!clip || !loop && Elapsed >= clip.length))
            {
                playing = false;
                startTime = 0f;
            }
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                oneShots.RemoveAll(end => end <= Now);
                return playing || oneShots.Count > 0;
            }
        }

        // Set while stopped, it is where the next Play starts.
        public float time
        {
            get
            {
                Settle();
                return !playing ? startTime : loop ? Elapsed % clip.length : Elapsed;
            }
            set
            {
                Settle();
                startTime = value;
                startedAt = Now;
            }
        }

        public int timeSamples
        {
            get => clip ? (int)(time * clip.frequency) : 0;
            set => time = (float)value / clip.frequency;
        }

        public void Play() => PlayDelayed(0f);

        // Playing again restarts the clip from its beginning.
        public void PlayDelayed(float delay)
        {
            Settle();
            if (playing) startTime = 0f;
            playing = true;
            startedAt = Now + delay;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => oneShots.Add(Now + clip.length / Math.Abs(pitch));

        public void Stop()
        {
            playing = false;
            startTime = 0f;
            oneShots.Clear();
        }
    }
}
