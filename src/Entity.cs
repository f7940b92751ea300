/*
 * Base game object holding a world position, a frame size, visibility, enabled and destroyed
 * flags, queued sound names and active sound cues. Update and Draw act as gates: they call the
 * virtual _Update and _Draw only while the entity is enabled and not destroyed, and Draw also
 * requires it to be visible. Subclasses put their behaviour in those overrides. PlaySound and
 * PlayRandomSound only enqueue names; nothing here plays them.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using StardewValley;

using StardewModdingAPI;


namespace ObsaRel
{
    internal class Entity
    {

        public Vector2 position;
        public Vector2 resolution;

        public bool visible = true;
        public bool enabled = true;
        protected bool _destroyed = false;

        public Queue<string> sounds = new Queue<string>();
        public List<ICue> soundCues = new List<ICue>();

        public List<string> debugInfo = new List<string>();
        public string debugName;

        /// <summary>
        /// Off screen only when the whole frame lies beyond an edge. With screen X 0 and resolution
        /// X 32, a position X of -32 is off screen and -31 is on screen. Positions at the right or
        /// bottom edge count as off screen.
        /// </summary>
        public virtual bool IsOnScreen()
        {
            if (position.X <= DalnoToMinigame._game.GetScreenPosition().X - resolution.X)
            {
                return false;
            }
            else if (position.X >= (DalnoToMinigame._game.GetScreenPosition().X + DalnoToMinigame._game.screenWidth))
            {
                return false;
            }
            if (position.Y <= (DalnoToMinigame._game.GetScreenPosition().Y - resolution.Y))
            {
                return false;
            }
            else if (position.Y >= (DalnoToMinigame._game.GetScreenPosition().Y + DalnoToMinigame._game.screenHeight))
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Clears all three flags, so Update and Draw stop calling the overrides. Sound cues keep
        /// playing until stopped.
        /// </summary>
        public virtual void Destroy()
        {
            visible = false;
            enabled = false;
            _destroyed = true;
        }
        public bool IsEnabled() { return enabled; }
        public bool IsVisible() { return visible; }
        public bool IsDestroyed() { return _destroyed; }
        /// <summary>
        /// Wrapper around _Draw. Runs in class MainGame. Checks if entity is destroyed, disabled, or not visible.
        /// </summary>
        /// <param name="b"></param>
        public virtual void Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null)
        {
            if (!_destroyed && visible && enabled)
            {
                _Draw(b, color: color);
            }
        }
        public virtual void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {

        }

        /// <summary>
        /// Stops each cue immediately, then forgets them all. Pause and Resume keep the list.
        /// </summary>
        public void StopAllSoundCues()
        {
            for(int i = 0; i < soundCues.Count; i++)
            {
                soundCues[i]?.Stop(AudioStopOptions.Immediate);
            }
            soundCues.Clear();
        }
        public void PauseAllSoundCues()
        {
            for (int i = 0; i < soundCues.Count; i++)
            {
                soundCues[i]?.Pause();
            }
        }
        public void ResumeAllSoundCues()
        {
            for (int i = 0; i < soundCues.Count; i++)
            {
                soundCues[i]?.Resume();
            }
        }
        public void Update(float time)
        {
            // Cleared on every call, even while disabled or destroyed.
            debugInfo.Clear();
            if (!_destroyed && enabled)
            {
                _Update(time);
                
            }
        }

        public void PlaySound(string name)
        {
            // Empty names are ignored, so callers can pass an empty string for "no sound".
            if (name == "")
                return;
            sounds.Enqueue(name);
            return;
        }
        public void PlayRandomSound(params string[] names)
        {
            int randomIndex = Helper.random.Next(0, names.Length);
            sounds.Enqueue(names[randomIndex]);
            return;
        }
        protected virtual void _Update(float time) { 

        }
    }
}
