/*
 * Plays a screen wipe: two slice textures start away from the origin, move to it, wait for a
 * pause, then move back out. Once the inward motion is done and half the pause has passed, it
 * calls EndTransition on the game once. Once every motion has finished, it asks the game to
 * destroy it. The outward motions are queued with transition_time + transition_pause as their
 * first argument, so with the defaults of 0.3 and 0.1 that value is 0.4 and each motion takes
 * another 0.3.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    class Transition : Menu
    {
        private Menu.BitmapLabel transitionLeft;
        private Menu.BitmapLabel transitionRight;

        /// <summary>
        /// Effect ID of the inward motion, checked to find out when the slices have met.
        /// </summary>
        private const string TransitionStartEffectID = "MotionStart";
        public CunnyFightingGame.GameStates nextState;

        public float transitionTime;
        public float transitionPause;
        public float endTransitionDelay;

        public bool transitionStartFinished = false;
        public bool isPlaying = true;

        public Transition(
            CunnyFightingGame.GameStates nextState,
            float transition_time = 0.3f,
            float transition_pause = 0.1f
            ) : base(null)
        {
            background = null;

            Texture2D a = DalnoToMinigame._game.textures["title_slice_left"];
            Texture2D b = DalnoToMinigame._game.textures["title_slice_right"];

            // Each slice starts offset by its own full width and height, the left one up and to
            // the left and the right one down and to the right, so each moves one full size to
            // reach (0, 0).
            Point startA = new Point(a.Width * -1, a.Height * -1);
            Point startB = new Point(b.Width, b.Height);

            transitionLeft = new Menu.BitmapLabel("", startA, a, 1f, false);
            transitionRight = new Menu.BitmapLabel("", startB, b, 1f, false);

            
            transitionLeft.AddMotion(0f, transition_time, new Point(0), null, TransitionStartEffectID);
            transitionRight.AddMotion(0f, transition_time, new Point(0), null, TransitionStartEffectID);

            transitionLeft.AddMotion(transition_time + transition_pause, transition_time, startA, null, "Motion");
            transitionRight.AddMotion(transition_time + transition_pause, transition_time, startB, null, "Motion");

            transitionTime = transition_time;
            transitionPause = transition_pause;
            
            this.nextState = nextState;

            // Half the pause, counted only once the inward motion is done; with the default 0.1 it
            // is 0.05 seconds.
            endTransitionDelay = (transition_pause / 2);

            labels.Add(transitionLeft);
            labels.Add(transitionRight);
        }

        public override void Update(float time)
        {
            // While isPlaying is false nothing advances, which freezes the wipe in place.
            if (!isPlaying) return;
            // Checked before base.Update, so the destroy call happens on the update after the last
            // motion finishes.
            if (AreMenuItemsEffectsDone())
            {
                CunnyFightingGame._game.DestroyTransition();
                return;
            }

            base.Update(time);

            // transitionStartFinished makes EndTransition fire only once, even though the start
            // effect stays done for the rest of the wipe.
            if (!transitionStartFinished &&
                transitionLeft.IsEffectDone(TransitionStartEffectID) &&
                transitionLeft.IsEffectDone(TransitionStartEffectID))
            {
                endTransitionDelay -= time;
                if(endTransitionDelay <= 0)
                {
                    transitionStartFinished = true;

                    CunnyFightingGame._game.EndTransition(this);
                }
            }
        }

        public override void Draw(SpriteBatch b)
        {
            DrawBitmapStyle(b);
        }
    }
}
