/*
 * Drives the minigame's menus through the host stub, either by tapping keys or by calling menu
 * methods directly, then reads private fields with Host.Field to check where cursors, choices and
 * bindings ended up. Character select is reached from the title's versus start or from a debug
 * event command. The stage select, grid and label tests build widgets on their own after opening
 * the title so textures are loaded. The mapping test changes the gamepad through host commands and
 * always turns the pad off again.
 */
using System.Collections;
using System.Collections.Generic;
using HostStub;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using StardewValley;
using Xunit;

namespace CFighters.Tests
{
    /// <summary>Menus, their grids, labels and effects, and the mapping popups' config.</summary>
    public class MenuInputTests
    {
        /// <summary>
        /// It waits until the menu's ignoreInputTimer has run out, then 10 more frames, so the
        /// first tap a test sends is not dropped.
        /// </summary>
        private static CharacterSelectMenu OpenCharacterSelect()
        {
            StartTests.OpenTitle();
            Program.Step(30);
            ((TitleMenu)Host.CurrentMenu).VersusModeStart("Infinite", 5, 5, 100);
            Host.StepUntil(() => Host.CurrentMenu is CharacterSelectMenu m && m.ignoreInputTimer <= 0);
            Program.Step(10);
            return (CharacterSelectMenu)Host.CurrentMenu;
        }

        [Fact]
        public void BackFreesThePlateAPlayerClaimedAndThenLeavesCharacterSelect()
        {
            CharacterSelectMenu menu = OpenCharacterSelect();
            Host.Tap(Keys.Space);
            Host.Tap(Keys.Space);
            // After two Space taps plate 0 must hold beebz. The first X then sets its player type
            // back to None, and a second X, with no plate claimed, returns to the title.
            Assert.Equal("beebz", menu.characterPlates[0].GetName());

            Host.Tap(Keys.X);
            Assert.Equal(CharacterSelectMenu.PlayerType.None, menu.characterPlates[0].GetPlayerType());
            Host.Tap(Keys.X);
            Host.StepUntil(() => Host.CurrentMenu is TitleMenu);
        }

        [Fact]
        public void EventScriptPicksItsFighterOnAnotherRowOfTheGrid()
        {
            Host.Run("cfightersdebug duel dalno");
            // The wait is for the minigame to finish init and for some input to focus the
            // character grid before the grid is rearranged.
            Host.StepUntil(() => Host.Minigame?.hasInit == true && Host.CurrentMenu is CharacterSelectMenu m && m.characterChoice.IsFocusedByAnyone());
            CharacterSelectMenu menu = (CharacterSelectMenu)Host.CurrentMenu;
            // A fuller roster puts the scripted fighter on the second row.
            Menu.BitmapGridChoice grid = menu.characterChoice;
            Menu.BitmapGridItem dalno = grid.GetChoices()[0][1];
            // The dalno cell is copied to (1, 1), and its old cell (0, 1) gets an item with only
            // the back texture.
            grid.SetChoice(1, 1, dalno);
            grid.SetChoice(0, 1, new Menu.BitmapGridItem(dalno.backTexture));

            Host.Tap(Keys.Space);
            // Plate 1 is the one the event's fighter fills, and it must become ready holding
            // dalno.
            Host.StepUntil(() => menu.characterPlates[1].IsReady());
            Assert.Equal("dalno", menu.characterPlates[1].GetName());
        }

        [Fact]
        public void StageSelectTakesTwelveMapsAndMapsWithoutThumbnailsOrWithAnotherPreviewSize()
        {
            StartTests.OpenTitle();
            CunnyFightingGame game = Host.Minigame;
            // Ten aliases of meadow's map data give the grid enough maps to reach cell [3][2],
            // which must be one of them.
            for (int i = 0; i < 10; i++)
                game._maps["extra" + i] = game._maps["meadow"];

            Menu.BitmapGridChoice grid = Host.Field<Menu.BitmapGridChoice>(new LevelSelectMenu(), "stageChoice");
            Menu.BitmapGridItem last = grid.GetChoices()[3][2];
            Assert.StartsWith("extra", last.name);
            // An alias has no thumbnail of its own, so its cell shows the shared temporary
            // thumbnail.
            Assert.Same(game.textures["stage_menu_temp_thumbnail"], last.contentTexture);

            Texture2D preview = new Texture2D(Game1.graphics.GraphicsDevice, 4, 4);
            game.textures["extra0.preview"] = preview;
            // A 4x4 preview stored under "extra0.preview" must be returned as it is, whatever its
            // size.
            Assert.Same(preview, LevelSelectMenu.GetPreviewTextureForLevel("extra0"));
        }

        [Fact]
        public void MenuSwitchedToMultiplayerSelectionMovesOnPlayerOnesKeys()
        {
            DebugMenu menu = StartTests.OpenDebugMenu();
            Program.Step(10);
            menu.SetMultiplayerInputs();
            Host.Tap(Keys.Down);
            // After SetMultiplayerInputs, player one's Down must move inputs[0] to the second
            // button.
            Assert.True(menu.buttons[1].IsSelectedBy(menu.inputs[0]));
        }

        [Fact]
        public void GridWithoutLoopingDropsTheCursorAtItsEdgeAndDrawsCellsWithoutBackTexture()
        {
            StartTests.OpenTitle();
            Menu.BitmapGridChoice grid = new Menu.BitmapGridChoice("Grid", Point.Zero, Host.Minigame.textures["stage_menu_cursor"], Point.Zero);
            // With both loops off, a single row of two cells has no neighbour to the left of or
            // above the focus.
            grid.loop_through_columns = grid.loop_through_rows = false;
            grid.AddRow(2);
            Input input = new Input();
            var cursors = Host.Field<Dictionary<Input, Point>>(grid, "cursors");
            grid.Focus(input);
            grid.CursorLeft(input);
            // Moving off the edge removes the input's cursor entirely, so the dictionary is left
            // empty each time.
            Assert.Empty(cursors);
            grid.Focus(input);
            grid.CursorUp(input);
            Assert.Empty(cursors);

            SpriteBatch b = new SpriteBatch(Game1.graphics.GraphicsDevice);
            b.Begin();
            // The cells were added without a back texture, and drawing them must not throw.
            grid.Draw(b);
            b.End();
        }

        [Fact]
        public void FadeFromTheCurrentOpacityKeepsItUntilItStartsAndLabelTextMakesNoTexturePerDraw()
        {
            StartTests.OpenTitle();
            Menu.BitmapTextLabel label = new Menu.BitmapTextLabel("A B#", Point.Zero, Color.White);
            label.fade = 0.5f;
            label.AddFade(1, 1, 1);
            label.Update(0.5f);
            // Half a second after AddFade the fade has not started, so it keeps the 0.5 it was
            // given.
            Assert.Equal(0.5f, label.fade);
            label.Update(0.6f);
            label.Update(0.5f);
            // After two more updates the test expects 0.75 to three decimals, a value between the
            // starting 0.5 and 1.
            Assert.Equal(0.75f, label.fade, 3);

            // Spaces and glyphs missing from the font draw as one shared blank texture.
            IList resources = Host.Field<IList>(Game1.graphics.GraphicsDevice, "_resources");
            SpriteBatch b = new SpriteBatch(Game1.graphics.GraphicsDevice);
            int before = resources.Count;
            b.Begin();
            label.SetLittleText();
            label.Draw(b);
            label.SetBigText();
            label.Draw(b);
            b.End();
            // Drawing in both text sizes must not raise the number of resources registered on the
            // graphics device.
            Assert.Equal(before, resources.Count);
        }

        [Fact]
        public void GamepadResetThenDiscardedEditsStayOutOfTheConfig()
        {
            Host.Run("pad y");
            try
            {
                KeyboardMappingPopupMenu mapping = StartTests.OpenMapping(gamepad: true);
                // Three frames let the pad command take effect before device "0" is chosen and
                // applied with OnDeviceChange.
                Program.RunCommand("pad y");
                Program.Step(3);
                Menu.BitmapChoiceButton device = Host.Field<Menu.BitmapChoiceButton>(mapping, "deviceChoice");
                device.SetChoice("0");
                mapping.OnDeviceChange(device);

                mapping.ResetBinding(null);
                Program.Step(10);
                // The reset confirms with Space. BindMove on A then waits for the pad's Y press,
                // after which the button's name must list "A,Y".
                Host.Tap(Keys.Space);
                Menu.BitmapButton attack = Host.Field<Dictionary<MinigameButtons, Menu.BitmapButton>>(mapping, "binds")[MinigameButtons.A];
                mapping.BindMove(attack);
                Program.RunCommand("pad y 2");
                Host.StepUntil(() => Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu") == null);
                Assert.Contains("A,Y", attack.GetName());

                // Leave without saving: Yes.
                mapping.GoBack(null);
                Program.Step(10);
                Host.Tap(Keys.Space);
                // Once the reset and the Y binding are discarded, P1's gamepad map must not hold
                // Buttons.Y.
                Assert.False(ConfigManager.Config.GamepadToButtons[PlayerSlot.P1].ContainsKey(Buttons.Y));
            }
            finally
            {
                // The pad is turned off even when an assertion fails, so later tests start without
                // it.
                Program.RunCommand("pad off");
                Program.Step();
            }
        }
    }
}
