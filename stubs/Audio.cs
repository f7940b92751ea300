// Stand-in for the host game's sound (not the real host): cues over MonoGame's SoundEffect, and
// the Ogg Vorbis loading the host's build of MonoGame adds to SoundEffect.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using NVorbis;

namespace Microsoft.Xna.Framework.Audio
{
    public static class SoundEffectOggExtensions
    {
        extension(SoundEffect)
        {
            /// <summary>Decodes the stream: Ogg Vorbis when ogg is true, else a WAV file.</summary>
            public static SoundEffect FromStream(Stream stream, bool ogg)
            {
                if (!ogg)
                    return SoundEffect.FromStream(stream);
                using VorbisReader reader = new VorbisReader(stream, false);
                if (reader.Channels != 1 && reader.Channels != 2)
                    throw new NotSupportedException($"{reader.Channels} channels: only mono and stereo are supported.");
                using MemoryStream pcm = new MemoryStream();
                using BinaryWriter writer = new BinaryWriter(pcm);
                float[] buffer = new float[4096 * reader.Channels];
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                        writer.Write((short)(Math.Clamp(buffer[i], -1f, 1f) * short.MaxValue));
                }
                writer.Flush();
                return new SoundEffect(pcm.ToArray(), reader.SampleRate, (AudioChannels)reader.Channels);
            }
        }
    }
}

namespace StardewValley
{
    public interface ICue
    {
        string Name { get; }
        float Volume { get; set; }
        float Pitch { get; set; }
        bool IsPlaying { get; }
        bool IsStopping { get; }
        bool IsStopped { get; }
        void Stop(AudioStopOptions options);
        void Pause();
        void Resume();
    }

    public class CueDefinition
    {
        /// <summary>
        /// Only ReplaceOldest exists in this stub; the game's enum also has FailToPlay, which
        /// refuses a new instance once the limit is reached.
        /// </summary>
        public enum LimitBehavior { ReplaceOldest }

        public string name;
        public int instanceLimit = 1;
        public LimitBehavior limitBehavior = LimitBehavior.ReplaceOldest;
        internal SoundEffect sound;
        internal int category;
        internal bool loop;
        internal readonly List<Cue> instances = new();

        public void SetSound(SoundEffect sound, int category, bool loop)
        {
            this.sound = sound;
            this.category = category;
            this.loop = loop;
        }

        /// <summary>Starts a new instance; past instanceLimit the oldest one is stopped.</summary>
        internal Cue Play()
        {
            instances.RemoveAll(c => c.IsStopped);
            while (instances.Count > 0 && instances.Count >= Math.Max(instanceLimit, 1))
            {
                instances[0].Stop(AudioStopOptions.Immediate);
                instances.RemoveAt(0);
            }
            SoundEffectInstance instance = sound.CreateInstance();
            instance.IsLooped = loop;
            instance.Play();
            Cue cue = new Cue(name, instance);
            instances.Add(cue);
            return cue;
        }
    }

    /// <summary>A playing sound; a cue without an instance (a missing name) is silent and stopped.</summary>
    internal class Cue(string name, SoundEffectInstance instance) : ICue
    {
        public string Name => name;
        public bool IsPlaying => instance?.State == SoundState.Playing;
        public bool IsStopping => false;
        public bool IsStopped => instance == null || instance.State == SoundState.Stopped;

        public float Volume
        {
            get => instance?.Volume ?? 0f;
            set { if (instance != null) instance.Volume = Math.Clamp(value, 0f, 1f); }
        }

        public float Pitch
        {
            get => instance?.Pitch ?? 0f;
            set { if (instance != null) instance.Pitch = Math.Clamp(value, -1f, 1f); }
        }

        /// <summary>
        /// The options argument is ignored here, so every stop is immediate and no cue plays an
        /// authored release.
        /// </summary>
        public void Stop(AudioStopOptions options) => instance?.Stop();
        public void Pause() => instance?.Pause();
        public void Resume() => instance?.Resume();
    }

    /// <summary>The type of Game1.soundBank: cue definitions by name.</summary>
    public class CueBank
    {
        private readonly Dictionary<string, CueDefinition> cues = new();

        public void AddCue(CueDefinition definition) => cues[definition.name] = definition;

        public bool Exists(string name) => name != null && cues.ContainsKey(name);

        /// <summary>For tests: whether an instance of the cue is playing.</summary>
        public bool IsPlaying(string name) => Exists(name) && cues[name].instances.Exists(c => c.IsPlaying);

        internal ICue Play(string name)
        {
            if (Exists(name))
                return cues[name].Play();
            Console.WriteLine($"[host] Missing sound cue '{name}'.");
            return new Cue(name, null);
        }
    }

    /// <summary>The type of Game1.audioEngine: the sound categories.</summary>
    public class AudioCategories
    {
        private static readonly string[] names = { "Default", "Music", "Sound" };

        public int GetCategoryIndex(string name) => Array.IndexOf(names, name);
    }
}
