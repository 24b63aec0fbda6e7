// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// audio sources, the listener and the audio settings. No sound is output: each start and stop
// prints a line, and the sample data of the playing clips is what the analysis calls measure.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private float m_Volume = 1f;
        // The playing position is m_Offset seconds at Time.time m_StartTime (Instantiate does not
        // copy it).
        [NonSerialized]
        private bool m_Playing;
        [NonSerialized]
        private float m_Offset;
        [NonSerialized]
        private float m_StartTime;

        public AudioClip clip { get; set; }

        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }

        public bool isPlaying
        {
            get
            {
                CheckEnd();
                return m_Playing;
            }
        }

        // Seconds into the clip.
        public float time
        {
            get
            {
                CheckEnd();
                float t = m_Offset + (m_Playing ? Time.time - m_StartTime : 0f);
                return loop && clip && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                m_Offset = Mathf.Max(0f, value);
                m_StartTime = Time.time;
            }
        }

        public int timeSamples => clip ? (int)(time * clip.frequency) : 0;

        // From the start, or from where `time` was set while stopped.
        public void Play()
        {
            if (!m_Live)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (!clip)
            {
                return;
            }
            m_Offset = m_Playing ? 0f : m_Offset;
            m_Playing = true;
            m_StartTime = Time.time;
            EngineLoop.Print("audio: play " + clip.name + " volume " + m_Volume.ToString("F2", CultureInfo.InvariantCulture));
        }

        public void Stop()
        {
            if (m_Playing)
            {
                m_Playing = false;
                EngineLoop.Print("audio: stop " + (clip ? clip.name : ""));
            }
            m_Offset = 0f;
        }

        // The clip's samples of one channel up to the playing position, before volume.
        public void GetOutputData(float[] samples, int channel)
        {
            bool known = isPlaying && clip && clip.data != null;
            int end = timeSamples;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = known ? Sample(end - samples.Length + i, Mathf.Clamp(channel, 0, clip.channels - 1)) : 0f;
            }
        }

        // A frame of the clip mixed down to one channel, before volume; 0 outside the clip.
        internal float MonoSample(int frame)
        {
            float sum = 0f;
            for (int c = 0; c < clip.channels; c++)
            {
                sum += Sample(frame, c);
            }
            return sum / clip.channels;
        }

        internal bool Audible => isPlaying && clip && clip.data != null && m_Volume > 0f;

        private float Sample(int frame, int channel)
        {
            int frames = clip.samples;
            frame = loop && frames > 0 ? ((frame % frames) + frames) % frames : frame;
            return frame >= 0 && frame < frames ? clip.data[frame * clip.channels + channel] : 0f;
        }

        // A clip of known length stops at its end unless it loops.
        internal void CheckEnd()
        {
            if (m_Playing && !loop && clip && clip.length > 0f && m_Offset + (Time.time - m_StartTime) >= clip.length)
            {
                Stop();
            }
        }

        internal override void OnEngineDisable() => Stop();
        internal string Describe() => "playing " + (clip ? clip.name : "") + " volume " + m_Volume.ToString("F2", CultureInfo.InvariantCulture);
    }

    public sealed class AudioListener : Behaviour
    {
        private const int OutputRate = 48000;
        public static float volume { get; set; } = 1f;

        // Magnitudes of a DFT of the mix of the playing sources (samples * source volume *
        // listener volume), over the last 2 * spectrum.Length output samples.
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            int n = samples.Length;
            int size = 2 * n;
            var re = new double[size];
            var im = new double[size];
            foreach (AudioSource source in EngineLoop.Behaviours().OfType<AudioSource>().Where(s => s.Audible))
            {
                double now = source.time;
                for (int i = 0; i < size; i++)
                {
                    int frame = (int)Math.Floor((now - (double)(size - i) / OutputRate) * source.clip.frequency);
                    re[i] += source.MonoSample(frame) * source.volume * volume;
                }
            }
            Fft(re, im);
            for (int k = 0; k < n; k++)
            {
                samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / n);
            }
        }

        // In-place radix-2 FFT; the length is a power of two.
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                for (int i = 0; i < n; i += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * wr - im[b] * wi;
                        double xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr;
                        im[b] = im[a] - xi;
                        re[a] += xr;
                        im[a] += xi;
                    }
                }
            }
        }
    }

    public static class AudioSettings
    {
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;

        // What the (absent) output device offers.
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
    }

    // Holds its properties (the engine's defaults); nothing is filtered.
    public sealed class AudioReverbFilter : Behaviour
    {
        public float dryLevel { get; set; }
        public float room { get; set; } = -1000f;
        public float roomHF { get; set; } = -100f;
        public float roomLF { get; set; }
        public float decayTime { get; set; } = 1.49f;
        public float decayHFRatio { get; set; } = 0.83f;
        public float reflectionsLevel { get; set; } = -2602f;
        public float reflectionsDelay { get; set; } = 0.007f;
        public float reverbLevel { get; set; } = 200f;
        public float reverbDelay { get; set; } = 0.011f;
        public float hfReference { get; set; } = 5000f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }
}
