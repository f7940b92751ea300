/*
 * Loads .ogg files from the mod's assets/audio/music and assets/audio/sfx folders into the game's
 * sound bank as prefixed cues, then plays and tracks them. AddSFX and AddMusic register a cue and
 * record its length; PlayTrack and LoopTrack keep one current music cue, and PlaySound plays
 * effects and records each cue in activeSounds. All state is static and shared. Update has to be
 * called every tick with elapsed seconds: it restarts the track when it stops or reaches its
 * recorded length, and drops effects that have stopped.
 */
using Microsoft.Xna.Framework.Audio;
using StardewModdingAPI;
using StardewValley;
using System;
using System.Collections.Generic;
using System.IO;

using static ObsaRel.DalnoToMinigame;

namespace ObsaRel
{
    static class Audio
    {
        public static int MAX_SAME_CUE = 5; // Maximum number of sounds with the same name, to avoid spam.
        public static string CUEPREFIX = "cfighting_"; // Prefix for every cue name registered here.

        public static string musicFolder = Path.Combine(DalnoToMinigame._helper.DirectoryPath, "assets", "audio", "music");
        public static string sfxFolder = Path.Combine(DalnoToMinigame._helper.DirectoryPath, "assets", "audio", "sfx");

        public static Dictionary<string, float> trackDurations = new(); // Track durations, used to loop music.
        static ICue currentTrack = null; // Current track that is playing.
        public static string currentTrackName = null; // Name of the current track that is playing.
        static List<ICue> activeSounds = new(); // List of active sounds.
        static float currentTrackPlayTime = 0; // Time the current track has been playing for.

        /// <summary>
        /// Only InitSoundCue reads this, to pick the source folder and the game's audio category
        /// name.
        /// </summary>
        public enum CueCategory
        {
            Sound = 8412,
            Music = 8413,
        }

        public static void AddSFX(string name)
        {
            // Effects allow three overlapping instances of the same cue, with the oldest replaced
            // by default; music keeps the default of one.
            InitSoundCue(name, CueCategory.Sound, false, 3);
        }

        public static void AddMusic(string name, bool loop = false)
        {
            InitSoundCue(name, CueCategory.Music, loop);
        }


        private static void InitSoundCue(string name, CueCategory category, bool loop = false, int instanceLimit = 1, CueDefinition.LimitBehavior limitBehavior = CueDefinition.LimitBehavior.ReplaceOldest, CueDefinition cue = null)
        {
            if (cue == null) cue = new();
            cue.instanceLimit = instanceLimit;
            cue.limitBehavior = limitBehavior;
            cue.name = CUEPREFIX + name;
            string file, categoryName;

            if (category == CueCategory.Music)
            {
                file = musicFolder;
                categoryName = "Music";
            }
            else
            {
                file = sfxFolder;
                categoryName = "Sound";
            }

            // For example, AddSFX("hit") reads sfxFolder/hit.ogg and registers the cue
            // "cfighting_hit".
            file = Path.Combine(file, name + ".ogg");
            try
            {
                // Load as .ogg.
                SoundEffect sound;
                using (FileStream stream = new FileStream(file, FileMode.Open))
                {
                    sound = SoundEffect.FromStream(stream, true);
                }
                float duration = (float)sound.Duration.TotalSeconds;
                // Keyed by the prefixed cue name, so Update can find the length of the current
                // track from currentTrackName.
                trackDurations[cue.name] = duration;
                cue.SetSound(sound, Game1.audioEngine.GetCategoryIndex(categoryName), loop);
                Game1.soundBank.AddCue(cue);
            }
            catch (Exception ex)
            {
                // On any load failure the cue is never added, so later calls to play it fail the
                // Exists check and log an error.
                monitor.Log($"Failed to load sound {file}:\n{ex}", LogLevel.Error);
            }
        }
        public static void LoopTrack(string name)
        {
            // A track named "boss" restarts as "boss_loop_" if that cue exists. Later restarts
            // keep the suffix, so they play "boss_loop_" again. The old cue is not stopped first.
            if (!name.EndsWith("_loop_") && Game1.soundBank.Exists(CUEPREFIX + name + "_loop_")) PlayTrack(name + "_loop_", false);
            else PlayTrack(name, false);
        }
        public static void PlayTrack(string name, bool stopCurrent = true)
        {
            string cueName = CUEPREFIX + name;

            if (stopCurrent) StopTrack();

            if (!Game1.soundBank.Exists(cueName))
            {
                monitor.Log("Failed to play track " + name + ".", LogLevel.Error);
                return;
            }

            // The previous cue reference is overwritten, and the play-time counter restarts for
            // the loop check in Update.
            Game1.playSound(cueName, 0, out currentTrack);
            currentTrackName = name;
            currentTrackPlayTime = 0;
        }

        public static void StopTrack()
        {
            if (currentTrack != null)
            {
                currentTrack.Stop(AudioStopOptions.Immediate);
            }
            // Clearing the name, but not the cue reference, is enough to make PlayingTrack false
            // and stop Update from looping the track.
            currentTrackName = "";
        }

        public static ICue PlaySound(string name, float volume = 1f, bool randomPitch = true)
        {
            string cueName = CUEPREFIX + name;

            if (!Game1.soundBank.Exists(cueName))
            {
                monitor.Log("Failed to play sound " + name + ".", LogLevel.Error);
                return null;
            }

            int playingCount = 0;

            foreach (ICue activeSound in activeSounds)
            {
                if (activeSound != null && activeSound.IsPlaying && activeSound.Name == cueName)
                    playingCount++;
            }

            // The pitch comes from Helper.RandomFloat with bounds -0.1 and 0.1, or is 0 when
            // randomPitch is false.
            float pitch = Helper.RandomFloat(-0.1f, 0.1f);
            if (!randomPitch) pitch = 0;

            Game1.playSound(cueName, 0, out ICue cue);
            cue.Volume = volume;
            cue.Pitch = pitch;
            activeSounds.Add(cue);
            return cue;
        }

        public static void StopAllSounds()
        {
            foreach (ICue sound in activeSounds)
            {
                if (sound != null) sound.Stop(AudioStopOptions.Immediate);
            }
            activeSounds.Clear();
        }

        public static bool PlayingTrack()
        {
            return currentTrack != null && currentTrackName != null && currentTrackName != "";
        }

        public static void Update(float delta)
        {
            currentTrackPlayTime += delta;

            // The track restarts once its cue is stopping or stopped, or once play time is within
            // 0.01 s of its length. With a 90 s track, this happens at 89.99 s of play time.
            if (PlayingTrack() && (currentTrack.IsStopping || currentTrack.IsStopped || (trackDurations.TryGetValue(CUEPREFIX + currentTrackName, out float duration) && currentTrackPlayTime + 0.01f >= duration)))
            {
                LoopTrack(currentTrackName);
            }

            // Stopped cues are gathered first, because removing them from activeSounds inside the
            // foreach would throw.
            List<ICue> stoppedSounds = new List<ICue>();
            foreach (ICue activeSound in activeSounds)
            {
                if (activeSound != null && activeSound.IsStopped)
                {
                    stoppedSounds.Add(activeSound);
                }
            }
            foreach (ICue s in stoppedSounds) activeSounds.Remove(s);
        }

        public static Dictionary<string, string> Sounds = new();
    }
}
