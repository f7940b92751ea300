/*
 * Tests AnimatedSprite and AnimationController on their own, plus the debug box drawing inside a
 * running match. The controllers are built from (name, row, frame times) tuples or from the string
 * dictionaries that getAnimationState parses. Each test opens the debug menu first so the minigame
 * and its textures exist. Frame times are seconds, except that a trailing "f" marks a count of
 * sixtieths, as the locale test pins down. The parsing tests switch to a comma-decimal culture and
 * restore the old one afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using HostStub;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObsaRel;
using StardewValley;
using Xunit;

namespace CFighters.Tests
{
    public class SpriteTests
    {
        /// <summary>
        /// The first tuple's animation becomes the current one, so at least one tuple must be
        /// given.
        /// </summary>
        private static AnimationController Controller(params (string name, int row, float[] times)[] animations)
        {
            AnimationController controller = new AnimationController();
            foreach (var a in animations)
                controller.AddAnimation(a.name, a.row, a.times);
            controller.SetAnimation(animations[0].name);
            return controller;
        }

        [Fact]
        public void DebugBoxesReuseOneTextureFrameAfterFrame()
        {
            Level level = MatchTests.StartMatchWithEverySpawner();
            // Debug must be on for the hit and hurt boxes to be drawn at all, and a projectile
            // must be on screen for its boxes to appear.
            Assert.True(Host.Minigame.debug);
            Assert.Contains(level._entities, e => e is Projectile);
            IList resources = Host.Field<IList>(Game1.graphics.GraphicsDevice, "_resources");
            int before = resources.Count;
            Program.Step(30);
            int after = resources.Count;
            // Thirty frames of box drawing must leave the device's resource count no higher than
            // before.
            Assert.True(after <= before, $"{after - before} graphics resources made in 30 frames");
        }

        [Fact]
        public void SpriteWithOneFixedBoxMirrorsItOnlyWhenFacingLeft()
        {
            StartTests.OpenDebugMenu();
            Rectangle box = new Rectangle(10, 20, 30, 40);
            AnimatedSprite right = new AnimatedSprite(Vector2.Zero, Vector2.Zero, new Vector2(80, 80), null, box, box, Controller(("Idle", 0, new[] { 1f })), true);
            AnimatedSprite left = new AnimatedSprite(Vector2.Zero, Vector2.Zero, new Vector2(80, 80), null, box, box, Controller(("Idle", 0, new[] { 1f })), false);
            Assert.Equal(box, right.getHitbox());
            Assert.Equal(box, right.getHurtbox());
            // The last argument sets the facing. Facing left mirrors the box across the 80-wide
            // frame: x = 80 - 10 - 30 = 40, giving (40, 20, 30, 40).
            Assert.Equal(new Rectangle(40, 20, 30, 40), left.getHitbox());
            Assert.Equal(new Rectangle(40, 20, 30, 40), left.getHurtbox());
        }

        [Fact]
        public void BoxesAreReadForEveryFrameOfTheRowsInUse()
        {
            StartTests.OpenDebugMenu();
            // Two frames of 4x4 cells in two rows; only row 1 has an animation.
            Texture2D sheet = new Texture2D(Game1.graphics.GraphicsDevice, 8, 8);
            sheet.SetData(Enumerable.Repeat(Color.White, 64).ToArray());
            AnimatedSprite sprite = new AnimatedSprite() { resolution = new Vector2(4, 4), animation = Controller(("Walk", 1, new[] { 0.1f, 0.1f })) };
            // An 8x8 sheet cut into 4x4 cells has two rows of two frames, and boxes are indexed
            // [row, frame]. Row 1's two Walk frames get the full white cell, while unused row 0
            // stays empty.
            Rectangle[,] boxes = sprite.GetRectangleArrayFromSpriteSheet(sheet);
            Assert.Equal(new Rectangle(0, 0, 4, 4), boxes[1, 0]);
            Assert.Equal(new Rectangle(0, 0, 4, 4), boxes[1, 1]);
            Assert.True(boxes[0, 0].IsEmpty);
        }

        [Fact]
        public void ReloadWithAnUnknownNameKeepsTheTexture()
        {
            StartTests.OpenDebugMenu();
            CunnyFightingGame game = Host.Minigame;
            Texture2D texture = game.textures["beebz"];
            AnimatedSprite sprite = new AnimatedSprite(Vector2.Zero, Vector2.Zero, new Vector2(80, 80), texture, Rectangle.Empty, Rectangle.Empty);
            // An unknown name returns false and must leave the sprite's current texture in place.
            Assert.False(sprite.ReloadTextureResources("nosuchfighter"));
            Assert.Same(texture, sprite.texture);
        }

        [Fact]
        public void SecondaryAnimationTimesItsOwnFrame()
        {
            StartTests.OpenDebugMenu();
            AnimationController controller = Controller(("Run", 0, new[] { 0.1f, 0.1f, 0.1f, 0.1f }), ("Flash", 1, new[] { 0.5f }));
            controller.SetAnimation("Run", startFrame: 3);
            controller.SetSecondaryAnimation("Flash");
            // The primary animation sits on a 0.1 s frame, so 0.5 shows the secondary animation
            // times its own single frame.
            Assert.Equal(0.5f, controller.secondaryFrameTimeLeft);
        }

        [Fact]
        public void AnimationLoopingOnZeroLengthFramesDoesNotFreezeTheUpdate()
        {
            StartTests.OpenDebugMenu();
            AnimationController controller = new AnimationController();
            // "6f,0f" is 6/60 = 0.1 s and then a zero-length frame that loopstart 1 repeats. An
            // update of 0.2 s must return within 5 s and stop on frame 1.
            controller.AddAnimation("Pose", AnimationController.getAnimationState(new Dictionary<string, string> { { "row", "0" }, { "timings", "6f,0f" }, { "loopstart", "1" } }));
            controller.SetAnimation("Pose");
            Assert.True(Task.Run(() => controller.Update(0.2f)).Wait(5000), "Update did not return");
            Assert.Equal(1, controller.GetCurrentAnimationFrame());
        }

        [Fact]
        public void DecimalTimingsReadTheSameUnderACommaLocale()
        {
            StartTests.OpenDebugMenu();
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, so parsing that followed the current culture
                // would misread "0.5".
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                AnimationController.AnimationState listed = AnimationController.getAnimationState(new Dictionary<string, string> { { "row", "0" }, { "timings", "0.5,1.5f" }, { "sound_delay", "0.25" } });
                // A plain "0.5" is seconds, while "1.5f" is 1.5 sixtieths, or 0.025 s.
                Assert.Equal(new[] { 0.5f, 0.016666668f * 1.5f }, listed.frameTimes);
                Assert.Equal(0.25f, listed.soundDelay);
                AnimationController.AnimationState even = AnimationController.getAnimationState(new Dictionary<string, string> { { "row", "0" }, { "frames", "2" }, { "timeperframe", "0.1" } });
                // With frames 2 and timeperframe 0.1, each of the two frames gets 0.1 s.
                Assert.Equal(new[] { 0.1f, 0.1f }, even.frameTimes);
                AnimationController controller = new AnimationController();
                controller.AddAnimation("Hop", AnimationController.getAnimationState(new Dictionary<string, string> { { "row", "0" }, { "timings", "6f" }, { "impulses", "(0.5,-1.5)" } }));
                controller.SetAnimation("Hop");
                // Inside "(0.5,-1.5)" the comma separates X from Y, and the decimals must still
                // read with a period.
                Assert.Equal(new Vector2(0.5f, -1.5f), controller.GetImpulse());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
