using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace ObsaRel
{
    /// <summary>
    /// Animation Controller class that manages an animation consisting of indices, timings, optional motion, and optional impulses.
    /// </summary>
    internal class AnimationController
    {
        /// <summary>
        /// Per-animation data read by the controller; frameTimes, motionOffsets and impulses are
        /// indexed by the same frame number, so all three must hold one entry per frame.
        /// </summary>
        public struct AnimationState
        {
            /// <summary>
            /// The animation's spritesheet index.
            /// <para></para>
            /// Example: see <see cref="AnimationController.GetCurrentAnimationIndex()"/>
            /// </summary>
            public int animationIndex;

            /// <summary>
            /// The time the frame will spend in "frameTimestamp" (in seconds/float).
            /// </summary>
            public List<float> frameTimes;
            /// <summary>
            /// The frame the sequence restarts on when looping (this resets according to <see cref="loops"/>).
            /// </summary>
            public int loopStart;
            /// <summary>
            /// The offsets the animation will make with regards to its original position; used to make fire/melee attacks not be stationary 
            /// and allow them to work with weird sprite spacing issues.
            /// </summary>
            public List<Point> motionOffsets;
            /// <summary>
            /// How many times to play the animation (after loopStart). +1 is the default (if you specify 0).
            /// <para></para>
            /// NOTE: If you've reached the max repetition count for an animation and there isn't a high-count animation, 
            /// then it'll just stop playing entirely when it hits the end of the animation.
            /// </summary>
            public int loops;
            /// <summary>
            /// Velocity enacted on a frame's initialization (can be "_Table" to use the animation controller's impulse table).
            /// </summary>
            public List<string> impulses;
            /// <summary>
            /// Name of the animation used while on air. Only use this for animations that ignore the main character's air volley animations.
            /// </summary>
            public string midairOverride;
            /// <summary>
            /// The internal name of the sound cue played when this animation starts.<br></br>
            /// Example: for "jump_throw" --> "jump" (based on the standardized animation naming convention rules).
            /// </summary>
            public string soundName;
            /// <summary>
            /// Duration (seconds) after this animation starts that the sound cue is played.<br></br>
            /// <b>Default: 0</b> (immediately)
            /// </summary>
            public float soundDelay;

            /// <summary>
            /// Used to initialize an animation state (stores instructions for each frame in an animation, as well as animation behavior).
            /// </summary>
            /// <param name="animationIndex">The animation's spritesheet index.<br></br><br></br>
            /// Example: see <see cref="GetCurrentAnimationIndex()"/></param>
            /// <param name="frameTimes">The time the frame will spend in "frameTimestamp" (in seconds/float).</param>
            /// <param name="motionOffsets">The offsets the animation will make with regards to its original position; used to make fire/melee attacks not be stationary 
            /// and allow them to work with weird sprite spacing issues.</param>
            /// <param name="loopStart">The frame the sequence restarts on when looping.</param>
            /// <param name="loops">How many times to play the animation (after loopStart). Ignore if infinite looping. Min: 0 (just loopStart), Max: as many as you want, play for the next x number of loops.<br></br>
            /// <b>Default: 0</b> (infinite looping - use this for idle animations)
            /// <br></br><br></br>
            /// <i>NOTE: If you've reached the max repetition count for an animation and there isn't a high-count animation, 
            /// then it'll just stop playing entirely when it hits the end of the animation.</i></param>
            /// <param name="impulses">Velocity enacted on a frame's initialization (can be "_Table" to use the animation controller's impulse table).
            /// <br></br><br></br>
            /// <b>Default:</b> A null list.</param>
            /// <param name="midairOverride">Name of the animation used while on air. Only use this for animations that ignore the main character's air volley animations.
            /// <br></br><br></br>
            /// <b>Default:</b> Don't have characters be in the air while using this animation.
            /// </param>
            /// <param name="soundName">The sound cue the animation controller with play when this animation starts.
            /// Example: for "jump_throw" --> "jump" (based on the standardized animation naming convention rules).
            /// <br></br><br></br>
            /// <b>Default:</b> Don't play any sound.
            /// </param>
            /// <param name="soundDelay">Duration (seconds) after this animation starts that the sound cue is played.
            /// <br></br><br></br>
            /// <b>Default:</b> play the sound cue immediately.
            /// </param>
            public AnimationState(int animationIndex, List<float> frameTimes, List<Point> motionOffsets, int loopStart = 0, int loops = 0, List<string> impulses = null, string midairOverride = null, string soundName = "", float soundDelay = 0f)
            {
                this.animationIndex = animationIndex;
                this.frameTimes = frameTimes;
                this.loopStart = loopStart;
                this.motionOffsets = motionOffsets;
                this.loops = loops;
                this.impulses = impulses;
                this.midairOverride = midairOverride;

                // Without impulses, one "(0,0)" per frame is filled in so impulse lookups by frame
                // index never run past the list.
                if (impulses == null)
                {
                    this.impulses = new List<string>();
                    for (int i = 0; i < frameTimes.Count; i++)
                    {
                        this.impulses.Add("(0,0)");
                    }
                }

                this.soundDelay = soundDelay;
                this.soundName = soundName;
            }

            /// <summary>
            /// Used to return the time to spend in the animation sequence (also allocates enough seconds for every frame to be played).
            /// <para></para>
            /// In other words: get the time to spend for every frame in the animation (everything here counts).
            /// </summary>
            /// <returns></returns>
            public float GetAllFramesTimes()
            {
                // Sums the stored seconds per frame, e.g. three frames of 0.1 give 0.3.
                float sum = 0f;
                foreach (float frameTime in frameTimes)
                {
                    sum += frameTime;
                }
                return sum;
            }

            /// <summary>
            /// Get the number of frames in an animation.
            /// </summary>
            /// <returns></returns>
            public int GetTotalNumberOfFrames()
            {
                return frameTimes.Count;
            }
        }


        /// <summary>
        /// Dictionary mapping the animation's name (key) to its frame instructions and looping instructions.
        /// <para></para>
        /// Since players and monsters have the same animation formatting (at least for Cosmic Teamwork), we'll use this for monsters too!
        /// </summary>
        public Dictionary<string, AnimationState> animations;

        /// <summary>
        /// Current animation name (uses the keys in <see cref="animations"/>).
        /// </summary>
        public string current = "";
        /// <summary>
        /// Current overlay animation (can write a method to say stuff like "SetSecondaryAnimation" that plays as an overlay to the current animation).
        /// </summary>
        public string secondary = "";

        /// <summary>
        /// Current frame of the animation being shown.
        /// </summary>
        public int frame = 0;
        /// <summary>
        /// The amount of time left in the current frame of the animation (uses game fps).
        /// </summary>
        public float currentFrameTimeLeft = 0;
        /// <summary>
        /// Whether or not the sound cue has played this animation.
        /// </summary>
        public bool playedSoundThisAnimation = false;

        /// <summary>
        /// Sounds queued by our controlled character this frame (flushed on NetworkTick).
        /// </summary>
        public Queue<string> soundQueue = new Queue<string>();

        /// <summary>
        /// Speed the animation is played at (uses settings.json stuff).
        /// </summary>
        public float speed = 1f;
        /// <summary>
        /// Whether the animation is looping; to stop looping non-idle animations (like attacks), run <see cref="SetAnimation(string, bool, int, float, bool)"/>.
        /// </summary>
        public bool looping = true;
        /// <summary>
        /// Whether the animation is playing; most likely won't really have a use case for this but I'll include it anyway.
        /// </summary>
        public bool playing = false;

        /// <summary>
        /// How much the sprite has changed due to animation motion.
        /// </summary>
        public Vector2 animMotion = Vector2.Zero;
        /// <summary>
        /// The current impulse presented by the animation (call GetImpulse() when needed - this will clear the value!)
        /// </summary>
        public Vector2 animImpulse = Vector2.Zero;

        /// <summary>
        /// Used to keep track of which impulses are mapped to which key, used in animationsStates as an impulse of "_Table" transforms to using this list.
        /// </summary>
        public Dictionary<string, Vector2> impulseTable = new Dictionary<string, Vector2>();

        /// <summary>
        /// Secondary (overlay) frame of the animation being shown.
        /// </summary>
        public int secondaryFrame = 0;
        /// <summary>
        /// The amount of time left in the current secondary (overlay) frame of the animation (uses game fps).
        /// </summary>
        public float secondaryFrameTimeLeft = 0;
        /// <summary>
        /// Speed the secondary (overlay) animation is played at (uses settings.json stuff).
        /// </summary>
        public float secondarySpeed = 1f;

        /// <summary>
        /// Time the current animation has played.
        /// </summary>
        private float timePlayed = 0;

        /// <summary>
        /// Default initializer - you can add animations after the fact using <see cref="AddAnimation(string, int, List{Point}, float[])"/> and which animation is used using <see cref="SetAnimation(string, bool, int, float, bool)"/>.
        /// </summary>
        public AnimationController()
        {
            animations = new Dictionary<string, AnimationState>();
        }

        /// <summary>
        /// Less lines of code initializer! Everything basically prepared for you!
        /// </summary>
        /// <param name="init"><see cref="animations"/> dictionary mapping stuff</param>
        /// <param name="impulseTable">Impulse table with impulse mappings ( e.g. "_Table" )</param>
        public AnimationController(Dictionary<string, AnimationState> init, Dictionary<string, Vector2> impulseTable = null)
        {
            animations = init;
            if (impulseTable != null) // Just in case the person doesn't do impulses
            {
                this.impulseTable = impulseTable;
            }

            // Take whatever you've got for animations and set the current animation + frame to the first thing
            SetAnimation(animations.First().Key);
        }

        /// <summary>
        /// Main initializer, aside from the new animations dictionary with <see cref="AnimationState"/>s, an impulse table and <see cref="SetAnimation(string, bool, int, float, bool)"/> are setup for you.
        /// </summary>
        /// <param name="init">New animations dictionary.</param>
        /// <param name="startAnimation">Animation to start with.</param>
        /// <param name="startPlaying">Start the animation immediately true/false; can pause/resume using <see cref="PauseAnimation"/>/<see cref="ResumeAnimation"/>.</param>
        /// <param name="loop">Whether or not to loop the current animation indefinitely.</param>
        /// <param name="startFrame">Starting frame of the animation being played; useful if the game state really demands a restart of the animation (e.g. attack > attack > attack)
        /// <b>Default:</b> 0.</param>
        /// <param name="newSpeed">New speed value: can make the animation play faster than the game frames <b>Default:</b> 1f.</param>
        /// <param name="impulseTable">New key/value table for impulse mapping - e.g. "_Table" can be used in <see cref="AnimationState"/> impulse lists.</param>
        public AnimationController(Dictionary<string, AnimationState> init, string startAnimation, bool startPlaying = true, bool loop = true, int startFrame = 0, float newSpeed = 1f, Dictionary<string, Vector2> impulseTable = null)
        {
            animations = init;
            if (impulseTable != null) // Just in case the person doesn't do impulses
            {
                this.impulseTable = impulseTable;
            }
            SetAnimation(startAnimation, startPlaying, startFrame, newSpeed, loop);
        }

        /// <summary>
        /// Large text files don't like it when the devs enter numbers manually, follow the formatting of the character settings file
        /// as fallback (e.g. "100f" is 100 frames in terms of time, while "0.1666666" is just this value).<br></br><br></br><br></br>
        /// Format: numberf or numberexact
        /// </summary>
        /// <param name="timing_s_value">String keyed by the timing (e.g. "SUPERMEGAMINIRANDOMPROPERTIES_FRAMETIME" = "100f"), which is accompanied by the given definition (e.g. "50f")</param>
        public static float GetTimingValueFromConstantValue(string timing_s_value)
        {
            // A value ending in "f" counts 60 fps frames: "6f" gives 0.016666668 * 6, about 0.1
            // seconds; any other value is taken as seconds.
            float parsedValue = 0f;
            if (timing_s_value.EndsWith("f"))
            {
                // Every "f" is stripped before parsing, not only the trailing one.
                if (!float.TryParse(timing_s_value.Replace("f", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float frameCount)) throw new Exception($"Error in {nameof(GetTimingValueFromConstantValue)}: 'timings' entry {timing_s_value} is not valid.");
                // Zero is accepted here; only negative values are rejected.
                if (frameCount < 0) throw new Exception($"Error in {nameof(GetTimingValueFromConstantValue)}: 'timings' entry {timing_s_value} is < 0.");

                // fancy notation is "number of frames" (in terms of 60fps, ~16.666666ms)
                parsedValue = 0.016666668f * frameCount;
            }
            else
            {
                if (!float.TryParse(timing_s_value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue)) throw new Exception($"Error in {nameof(GetTimingValueFromConstantValue)}: 'timings' entry {timing_s_value} is not valid.");
                if (parsedValue < 0) throw new Exception($"Error in {nameof(GetTimingValueFromConstantValue)}: 'timings' entry {timing_s_value} is < 0.");
            }

            return parsedValue;
        }

        /// <summary>
        /// Builds an animation state from a dictionary of animation data.
        /// </summary>
        /// <param name="animData">Animation state dictionary of new frame timings/motion</param>
        /// <param name="constants">Named constants that timings can refer to with a leading '_'.</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static AnimationState getAnimationState(Dictionary<string, string> animData, Dictionary<string, string> constants = null, string name = "")
        {
            // Setting up variables (a lot of code, I guess)
            int startIndex = -1;
            // startFrame is parsed and validated but not passed to the returned state.
            int startFrame = 0;
            string midairOverride = null;
            List<float> frameTimes = new List<float>();
            List<Point> motionOffsets = new List<Point>();
            List<string> impulses = new List<string>();
            int loops = 0;
            int loopStart = 0;
            string soundName = "";
            float soundDelay = 0f;

            // Set the animation index if it exists (0 is the earliest possible index and a reasonable minimum)
            if (!(animData.ContainsKey("row") && int.TryParse(animData["row"], out startIndex)) || startIndex < 0) throw new Exception($"Error in {nameof(getAnimationState)}: 'row' key missing or invalid.");

            // Set the frame timings from a non-constant list
            if (animData.ContainsKey("timings"))
            {
                // "timings" takes priority over "frames"/"timeperframe"; each entry is either a
                // value or "_name" looked up in constants without its underscore.
                string[] timingStrings = animData["timings"].Split(',');

                if (timingStrings.Length == 0) throw new Exception($"Error in {nameof(getAnimationState)}: 'timeperframe' value {animData["timings"]} is empty.");
                foreach (string timing_s in timingStrings)
                {
                    string timing_s_value = timing_s.Trim();

                    // The out argument overwrites timing_s_value with the constant's text, which
                    // is then parsed as a value; an unknown or missing constant throws.
                    if (timing_s_value.StartsWith('_') && (constants == null || !constants.TryGetValue(timing_s_value.Remove(0, 1), out timing_s_value))) throw new Exception($"Error in {nameof(getAnimationState)}: constant {timing_s} does not exist.");
                    
                    frameTimes.Add(GetTimingValueFromConstantValue(timing_s_value));
                }
            }
            // Set the frame timings from a standardized list
            else if (animData.ContainsKey("frames") && animData.ContainsKey("timeperframe"))
            {
                // A frames count of 0 passes here and is rejected by the final check below.
                if (!int.TryParse(animData["frames"], out int numFrames) || numFrames < 0) throw new Exception($"Error in {nameof(getAnimationState)}: 'frames' value {animData["frames"]} is not valid.");

                float timeAllocated;
                if (animData["timeperframe"].EndsWith("f"))
                {
                    if (!int.TryParse(animData["timeperframe"].Replace("f", ""), out int intOut)) throw new Exception($"Error in {nameof(getAnimationState)}: 'timeperframe' value {animData["timeperframe"]} is not valid.");
                    // Unlike the timings list, a per-frame "0f" is rejected here: each frame must
                    // last at least one 60 fps frame.
                    if (!(intOut > 0)) throw new Exception($"Error in {nameof(getAnimationState)}: 'timeperframe' value {animData["timeperframe"]} is < 1.");

                    // fancy notation is "number of frames" (in terms of 60fps, ~16.666666ms)
                    timeAllocated = 0.016666668f * intOut;
                }
                else
                {
                    if (!float.TryParse(animData["timeperframe"], NumberStyles.Float, CultureInfo.InvariantCulture, out timeAllocated) || timeAllocated <= 0f) throw new Exception($"Error in {nameof(getAnimationState)}: 'timeperframe' value {animData["timeperframe"]} is not valid.");
                }

                for (int i = 0; i < numFrames; i++)
                {
                    frameTimes.Add(timeAllocated);
                }
            }
            // Fallback: a single long frame
            else
            {
                // With no timing data at all, the animation is a single frame of 99 seconds.
                frameTimes.Add(99f);
            }


            // Take a note of impulses to add to the veloc variable in this class
            if (animData.ContainsKey("impulses"))
            {
                // Impulse entries must match the frame count one to one; "_name" entries are
                // resolved later against the controller's impulse table.
                impulses = DalnoToMinigame.SplitPointsAndConstants(animData["impulses"]);
                if (!(impulses.Count == frameTimes.Count)) throw new Exception($"Error in {nameof(getAnimationState)}: 'impulses' count should be {frameTimes.Count}.");

                foreach (string impulse in impulses)
                {
                    // Non-constant entries are parsed only so a malformed vector fails at load
                    // time; the parsed value is discarded.
                    if (impulse.StartsWith("_")) continue;
                    DalnoToMinigame.StringToVector2(impulse);
                }
            }
            else
            {
                for (int i = 0; i < frameTimes.Count; i++)
                {
                    impulses.Add("(0,0)");
                }
            }

            // Take a note of motion offsets to add to the veloc variable in this class
            if (animData.ContainsKey("motion"))
            {
                string motion = animData["motion"].Trim();
                // Motion is a flat comma list read as x,y pairs, so "(1,0),(2,0)" yields 4 parts
                // for 2 frames; the length must be exactly twice the frame count.
                string[] points = motion.Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (!(points.Length == frameTimes.Count * 2)) throw new Exception($"Error in {nameof(getAnimationState)}: 'motion' value {animData["motion"]} should be {frameTimes.Count} entries long.");

                string valueX = "";
                string valueY = "";
                for (int i = 0; i < points.Length; i++)
                {
                    string currentPoint = points[i].Trim().Trim(new char[] { '(', ')' }); // Preparing the string that's too big to fit into vList
                    // Odd positions close a pair: the stored X and this Y form one point.
                    if (i % 2 == 1) // Y is second so the answer is ready!
                    {
                        valueY = currentPoint;
                        try
                        {
                            int x = int.Parse(valueX);
                            int y = int.Parse(valueY);
                            motionOffsets.Add(new Point(x, y));
                        }
                        catch (FormatException) // For points like this: 1,0
                        {
                            throw new FormatException($"Error in {nameof(getAnimationState)}: 'motion' element {valueX},{valueY} is not valid.");
                        }
                        valueX = valueY = "";
                    }
                    else
                    {
                        valueX = currentPoint;
                    }
                }

                // Guards the pair count again after parsing.
                if (!(motionOffsets.Count == frameTimes.Count)) throw new Exception($"Error in {nameof(getAnimationState)}: 'motion' count should be {frameTimes.Count}.");
            }
            else
            {
                for (int i = 0; i < frameTimes.Count; i++)
                {
                    motionOffsets.Add(new Point(0, 0));
                }
            }

            // Other variables (hit water, number of repetitions etc.)
            if (animData.ContainsKey("loops") && !int.TryParse(animData["loops"], out loops)) throw new Exception($"Error in {nameof(getAnimationState)}: 'loops' amount {loops} is not valid."); // Loops past loopStart default to 0 (goes to the frame marked as 'loopStart' and stops)
            // A given loopstart must be at least 1; when absent it stays 0, looping from the first
            // frame.
            if (animData.ContainsKey("loopstart") && (!int.TryParse(animData["loopstart"], out loopStart) || loopStart < 1)) throw new Exception($"Error in {nameof(getAnimationState)}: 'loopstart' amount {loopStart} is not valid.");
            if (animData.ContainsKey("startframe") && (!int.TryParse(animData["startframe"], out startFrame) || startFrame < 0)) throw new Exception($"Error in {nameof(getAnimationState)}: 'startframe' amount {startFrame} is not valid.");
            if (animData.ContainsKey("midair_override")) midairOverride = animData["midair_override"].Trim();

            // Sound and its offset
            if (animData.ContainsKey("sound")) soundName = animData["sound"].Trim();
            else
            {
                // Without an explicit sound, names decide a default: exactly "jump", or containing
                // "skid" or "roll", case-insensitive.
                if (name.ToLower() == "jump") soundName = "default_jump";
                else if (name.ToLower().Contains("skid")) soundName = "skid";
                else if (name.ToLower().Contains("roll")) soundName = "roll";
            }
            if (animData.ContainsKey("sound_delay") && !float.TryParse(animData["sound_delay"].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out soundDelay)) throw new Exception($"Error in {nameof(getAnimationState)}: 'sound_delay' amount {animData["sound_delay"]} is not valid.");

            // Final checks
            if (frameTimes.Count < 1) throw new Exception($"Error in {nameof(getAnimationState)}: Not enough frames.");

            return new AnimationState(startIndex, frameTimes, motionOffsets, loopStart, loops, impulses, midairOverride, soundName, soundDelay);
        }

        /// <summary>
        /// For our standard character animations, they come in 80px x 100px sizes and we call these sprites AnimationSprites. 
        /// These wrap around in a standardized sprite sheet.
        /// </summary>
        /// <param name="index">This value determines the X/Y coordinates of an image inside a spritesheet by taking the index of an animation sprite and 
        /// assuming that they're standardized.</param>
        /// <param name="timesPerFrames">Get the (equal) time to be distributed among frames.</param>
        public void AddAnimation(string name, int index, List<Point> motionOffsets, params float[] timesPerFrames)
        {
            // Adding under an existing name replaces that animation.
            if (animations.ContainsKey(name)) animations.Remove(name);
            animations.Add(name, new AnimationState(index, timesPerFrames.ToList(), motionOffsets));
        }

        /// <summary>
        /// For our standard character animations, they come in 80px x 100px sizes and we call these sprites AnimationSprites. 
        /// These wrap around in a standardized sprite sheet.
        /// </summary>
        /// <param name="animationState">Animation state the script will control.</param>
        public void AddAnimation(string name, AnimationState animationState)
        {
            if (animations.ContainsKey(name)) animations.Remove(name);
            animations.Add(name, animationState);
        }

        /// <summary>
        /// For our standard character animations, they come in 80px x 100px sizes and we call these sprites AnimationSprites. 
        /// These wrap around in a standardized sprite sheet.
        /// </summary>
        /// <param name="index">This value determines the X/Y coordinates of an image inside a spritesheet by taking the index of an animation sprite and 
        /// assuming that they're standardized.</param>
        /// <param name="timesPerFrames">Specify to loop at a different spot.</param>
        /// <param name="loopstart">The frame the sequence restarts on.</param>
        public void AddAnimation(string name, int index, List<Point> motionOffsets, List<float> timesPerFrames, int loopstart, int loops)
        {
            if (animations.ContainsKey(name)) animations.Remove(name);
            animations.Add(name, new AnimationState(index, timesPerFrames, motionOffsets, loopstart, loops));
        }

        /// <summary>
        /// For quick animation additions.
        /// </summary>
        /// <param name="name">Internal name (used in updating animations to internal names).</param>
        /// <param name="index">Index of the animation sprite (assumes the AnimationSprite is 80*100 pixels).</param>
        /// <param name="timesPerFrames">Timestamps for each frame for the duration of the animation.</param>
        public void AddAnimation(string name, int index, params float[] timesPerFrames)
        {
            if (animations.ContainsKey(name)) animations.Remove(name);

            // Set motion offsets to zero by default if you didn't set it in the constructor.
            List<Point> motionOffsets = new List<Point>(timesPerFrames.Length);
            for (int i = 0; i < timesPerFrames.Length; i++)
            {
                motionOffsets.Add(new Point(0, 0));
            }
            animations.Add(name, new AnimationState(index, timesPerFrames.ToList(), motionOffsets));
        }

        /// <summary>
        /// For (relatively large) sequence starts that are segmented into different sub-animations or for
        /// animations that don't change a lot of data like motion offsets (literally for this reason).
        /// </summary>
        /// <param name="name">Internal name (used in updating animations to internal names).</param>
        /// <param name="index">Index of the animation sprite (assumes the AnimationSprite is 80*100 pixels.</param>
        /// <param name="numberOfFrames">Number of frames the animation lasts for (uses the same timestamp for all frames).</param>
        /// <param name="timePerAllFrames">The number of seconds each frame lasts for.</param>
        public void AddAnimation(string name, int index, int numberOfFrames = 1, float timePerAllFrames = 0.016666668f)
        {
            if (animations.ContainsKey(name)) animations.Remove(name);

            List<Point> motionOffsets = new List<Point>(numberOfFrames);
            for (int i = 0; i < numberOfFrames; i++)
            {
                motionOffsets.Add(new Point(0, 0));
            }

            // Every frame takes up "timePerAllFrames" seconds (frames are timestamps internally btw)
            List<float> timesPerFrame = new List<float>(numberOfFrames);
            for (int i = 0; i < numberOfFrames; i++)
            {
                timesPerFrame.Add(timePerAllFrames);
            }

            // An index of -1 is replaced by the last frame number, e.g. 4 frames give index 3.
            if (index == -1)
            {
                index = timesPerFrame.Count - 1;
            }

            var newAnimation = new AnimationState(index, timesPerFrame, motionOffsets);
            animations.Add(name, newAnimation);
        }

        /// <summary>
        /// Check whether an animation with a given name exists.
        /// </summary>
        /// <param name="key">Name of the animation that you want to check.</param>
        /// <returns>true if the animation exists.</returns>
        public bool Contains(string key)
        {
            return animations.ContainsKey(key);
        }

        /// <summary>
        /// Sets an entire impulse table to be used for specific impulses.
        /// </summary>
        /// <param name="newImpulseTable">Dictionary to use.</param>
        public void SetImpulseTable(Dictionary<string, Vector2> newImpulseTable)
        {
            this.impulseTable = newImpulseTable;
        }

        /// <summary>
        /// Sets the impulse value to use when an impulse value is "_Table" or "_(some valid key)".
        /// </summary>
        /// <param name="value"></param>
        public void SetImpulseValue(string key, Vector2 value)
        {
            impulseTable[key] = value;
        }

        /// <summary>
        /// Set the motion offset of one frame of an animation.
        /// </summary>
        /// <param name="name">Animation name.</param>
        /// <param name="frame">Frame whose motion offset is set.</param>
        /// <param name="x">New X offset.</param>
        /// <param name="y">New Y offset.</param>
        public void SetAnimationMotionOffset(string name, int frame, int x, int y)
        {
            // Out-of-range or unknown input only logs a warning; negative frames are not checked
            // here.
            if (animations.ContainsKey(name) && frame < animations[name].motionOffsets.Count)
            {
                animations[name].motionOffsets[frame] = new Point(x, y);
            }
            else
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(SetAnimationMotionOffset)}: Animation '{name}' or frame '{frame}' does not exist.", LogLevel.Warn);
            }
        }

        public void SetAnimationMotionOffset(string name, params Point[] motionOffsets)
        {
            // Offsets are applied from frame 0 in order; extra points beyond the frame count just
            // log warnings.
            int motionFrame = 0;
            foreach (Point motionOffset in motionOffsets)
            {
                SetAnimationMotionOffset(name, motionFrame, motionOffset.X, motionOffset.Y);
                motionFrame++;
            }
        }

        /// <summary>
        /// Base updating method, also updates the animation's motion as it applies frames too.
        /// </summary>
        /// <param name="delta_time"></param>
        public void Update(float delta_time)
        {
            // With no animations nothing advances, and current may not name a valid key.
            if (animations.Count == 0) return;

            if (!playing) return;
            timePlayed += delta_time;

            float progressRatio; // ratio of delta_time/animations[current].frameTimes[frame]
            // A zero-length frame gives no motion rather than dividing by zero.
            if (animations[current].frameTimes[frame] <= 0) // avoid division by 0
            {
                progressRatio = 0f;
            }
            else if (delta_time > currentFrameTimeLeft)
            {
                // When this tick overruns the frame, only the remaining part of the frame counts
                // toward its motion.
                progressRatio = currentFrameTimeLeft / animations[current].frameTimes[frame];

            }
            else
                progressRatio = delta_time / animations[current].frameTimes[frame]; // negative/positive changes animation motion offset progress, 
                                                                                    // but only in terms of how much of the animation is left to play

            if (progressRatio > 1) progressRatio = 1; // Don't trip out if the number's too big (max is 1 - at the end of the animation duration)

            // Time is subtracted before the loop below, so a negative remainder carries into the
            // following frames.
            currentFrameTimeLeft -= delta_time;

            // Add animation offsets (motion for melee attacks and fire attacks - don't use this for pivots, it just sets the current motion and they're zeroed each frame)
            animMotion = new Vector2(animations[current].motionOffsets[frame].X * progressRatio, animations[current].motionOffsets[frame].Y * progressRatio);

            // A non-looping animation stops once the last frame's time runs out; it then stays on
            // that frame.
            if (!looping && currentFrameTimeLeft < 0 && frame >= animations[current].frameTimes.Count - 1)
            {
                playing = false;
            }
            else
            {
                // The sound is queued once per animation, after timePlayed reaches soundDelay; it
                // is only queued, not played here.
                if (!playedSoundThisAnimation && animations[current].soundName != "" && timePlayed >= animations[current].soundDelay)
                {
                    playedSoundThisAnimation = true;
                    soundQueue.Enqueue(animations[current].soundName);
                }

                // Several frames can be skipped in one tick if delta_time exceeds their lengths;
                // each skipped frame adds motion and impulse.
                while (currentFrameTimeLeft < 0)
                {
                    frame++;

                    // Handle looping by offsetting the frame back to the frame that the animation loops to
                    if (frame >= animations[current].frameTimes.Count)
                    {
                        // Past the end, playback goes back to loopStart; the loops count is not
                        // consulted. Frames from loopStart that take no time could never use up
                        // the remainder, so it is dropped.
                        frame = animations[current].loopStart;
                        if (animations[current].frameTimes.Skip(frame).Sum() <= 0) currentFrameTimeLeft = 0;
                    }

                    progressRatio =
                           // sometimes the game can purposefully overtrigger stages, so don't divide by negatives.
                           (animations[current].frameTimes[frame] <= 0 ? 0 // or zero
                           : (Math.Abs(currentFrameTimeLeft) / animations[current].frameTimes[frame]));

                    if (progressRatio > 1) progressRatio = 1; // Don't trip out if the number's too big (max is 1 - at the end of the animation duration)
                    animMotion += new Vector2(animations[current].motionOffsets[frame].X * progressRatio, animations[current].motionOffsets[frame].Y * progressRatio);

                    // Adding the new frame's length to the negative remainder keeps leftover time,
                    // e.g. -0.02 + 0.1 leaves 0.08.
                    currentFrameTimeLeft += animations[current].frameTimes[frame];

                    // Impulses accumulate until GetImpulse reads and clears them.
                    animImpulse += GetCurrentImpulse();
                }
            }
        }

        /// <summary>
        /// A "_" entry is looked up in impulseTable with its underscore kept; a missing key or
        /// unparsable vector logs and yields zero.
        /// </summary>
        private Vector2 GetCurrentImpulse()
        {
            string impulseValue = animations[current].impulses[frame];
            Vector2 translatedImpulse = Vector2.Zero;

            if (impulseValue.StartsWith("_"))
            {
                if (!impulseTable.TryGetValue(impulseValue, out translatedImpulse))
                {
                    DalnoToMinigame.monitor.Log($"Error in {nameof(GetCurrentImpulse)}: Animation '{current}', frame '{frame}': " +
                        $"'{impulseValue}' was not found in the impulse table.", LogLevel.Warn);
                    return Vector2.Zero;
                }
            }
            else
            {
                try
                {
                    translatedImpulse = DalnoToMinigame.StringToVector2(impulseValue);
                }
                catch (ArgumentException)
                {
                    DalnoToMinigame.monitor.Log($"Error in {nameof(GetCurrentImpulse)}: Animation '{current}', frame '{frame}': " +
                        $"'{impulseValue}' is not a valid Vector2 string.", LogLevel.Warn);
                    return Vector2.Zero;
                }
            }

            return translatedImpulse;
        }

        /// <summary>
        /// Returns the name of the current animation.
        /// <para></para>
        /// E.g. Normal, Critical, Fainted or Jump...
        /// </summary>
        /// <returns></returns>
        public string GetCurrentAnimationName()
        {
            return current;
        }

        public Vector2 GetAnimMotion()
        {
            return animMotion;
        }

        public Vector2 GetImpulse()
        {
            Vector2 impulse = animImpulse;
            // Reading clears the accumulated impulse so each one applies once.
            animImpulse = Vector2.Zero; // impulse should only occur once
            return impulse;
        }
        /// <summary>
        /// Returns the index of the animation sprite that the current animation is using.
        /// </summary>
        /// <returns></returns>
        public int GetCurrentAnimationIndex()
        {
            // Guards against lookups while no animations exist; the same pattern follows below.
            if (animations.Count == 0) return 0;
            return animations[current].animationIndex;
        }

        /// <summary>
        /// Get the total time of all frames in the current animation.
        /// </summary>
        /// <returns></returns>
        public float GetCurrentAnimationAllFramesTime()
        {
            if (animations.Count == 0) return 0f;
            return animations[current].GetAllFramesTimes();
        }

        /// <summary>
        /// Get the current frame of the animation this is playing.
        /// </summary>
        /// <returns></returns>
        public int GetCurrentAnimationFrame()
        {
            if (animations.Count == 0) return 0;
            return frame;
        }

        /// <summary>
        /// Get the current animation's number of frames.
        /// </summary>
        /// <returns></returns>
        public int GetCurrentAnimationTotalFrames()
        {
            if (animations.Count == 0) return 0;
            return animations[current].GetTotalNumberOfFrames();
        }

        /// <summary>
        /// True when an animation on this spritesheet index has more frames than the given frame
        /// number.
        /// </summary>
        public bool UsesFrame(int index, int frame)
        {
            foreach (KeyValuePair<string, AnimationState> keyValPair in animations)
            {
                if (keyValPair.Value.animationIndex == index)
                {
                    if (frame < keyValPair.Value.frameTimes.Count) return true;
                }
            }
            return false;
        }

        public bool UsesIndex(int index)
        {
            foreach (KeyValuePair<string, AnimationState> keyValPair in animations)
            {
                if(keyValPair.Value.animationIndex == index)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called whenever an animation (e.g. idle or jump) is switched.
        /// <para></para>
        /// This method resets the current frame timing and FUNCTIONALLY changes the animation.<br></br>
        /// This sets the current animation name and begins playing it, as well as further resets.
        /// </summary>
        /// <param name="animation"></param>
        public void SetAnimation(string animation, bool startPlaying = true, int startFrame = 0, float newSpeed = 1f, bool loop = true)
        {

            current = animation;
            frame = startFrame;
            looping = loop;
            speed = newSpeed;

            // Throws if the name is unknown or startFrame is out of range for that animation.
            currentFrameTimeLeft = animations[current].frameTimes[frame];

            playing = startPlaying;

            // The starting frame's impulse replaces any pending impulse instead of adding to it.
            animImpulse = GetCurrentImpulse();
            // Resetting these lets the new animation queue its own sound after its delay.
            timePlayed = 0f;
            playedSoundThisAnimation = false;
        }

        public void SetSecondaryAnimation(string animation, bool startPlaying = true, int startFrame = 0, float newSpeed = 1f)
        {

            secondary = animation;
            secondaryFrame = startFrame;
            secondarySpeed = newSpeed;

            secondaryFrameTimeLeft = animations[secondary].frameTimes[secondaryFrame];
        }

        /// <summary>
        /// Without resetting playback progress on an animation, this halts its playback at its current frame.
        /// </summary>
        public void PauseAnimation()
        {
            playing = false;
        }

        /// <summary>
        /// Continues animation playback <i>without</i> resetting progress.
        /// </summary>
        public void ResumeAnimation()
        {
            playing = true;
        }
    }
}
