/*
 * Runs the minigame inside a test host and checks four things: the title and debug menus open, a
 * key starts the title music, and the keyboard and controller mapping popups bind held inputs and
 * save them. The helpers start a run and step frames until the wanted menu is current, and
 * OpenMapping builds on OpenTitle. Private menu fields are read by name through Host.Field. The
 * controller test turns a simulated pad on and always turns it off in its finally block, so the
 * pad cannot carry over into other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HostStub;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json.Linq;
using ObsaRel;
using StardewValley;
using Xunit;

namespace CFighters.Tests
{
    public class StartTests
    {
        internal static TitleMenu OpenTitle()
        {
            Host.Run("cfighters");
            // Frames advance until the menu appears, so the cast below is only reached once the
            // current menu really is a TitleMenu.
            Host.StepUntil(() => Host.CurrentMenu is TitleMenu);
            return (TitleMenu)Host.CurrentMenu;
        }

        /// <summary>Starts the minigame at its debug menu.</summary>
        internal static DebugMenu OpenDebugMenu()
        {
            Host.Run("cfightersdebug");
            Host.StepUntil(() => Host.CurrentMenu is DebugMenu);
            return (DebugMenu)Host.CurrentMenu;
        }

        /// <summary>Opens Options on the title menu, then its keyboard or controller mapping popup.</summary>
        internal static KeyboardMappingPopupMenu OpenMapping(bool gamepad)
        {
            TitleMenu title = OpenTitle();
            title.Options(null);
            // Fields are looked up by their string names, so renaming activePopupSubMenu, binds,
            // localBinds or the other named fields breaks these tests.
            OptionsPopupMenu options = Host.Field<OptionsPopupMenu>(title, "activePopupSubMenu");
            if (gamepad)
                options.ControllerMappingStart(null);
            else
                options.KeyboardMappingStart(null);
            return Host.Field<KeyboardMappingPopupMenu>(options, "activePopupSubMenu");
        }

        [Fact]
        public void CfightersShowsTheTitleMenuAndAKeyStartsItsMusic()
        {
            OpenTitle();
            Program.Step(30);
            Host.Tap(Keys.Space);
            Assert.True(Game1.soundBank.IsPlaying("cfighting_title_menu"));
        }

        [Fact]
        public void CfightersdebugShowsTheDebugMenu()
        {
            OpenDebugMenu();
        }

        [Fact]
        public void KeyBindPopupBindsAHeldMenuBackKeyInsteadOfClosing()
        {
            KeyboardMappingPopupMenu mapping = OpenMapping(gamepad: false);
            // Pressing the mapping button for MinigameButtons.A opens a BindPopup that waits for
            // the next input.
            mapping.BindMove(Host.Field<Dictionary<MinigameButtons, Menu.BitmapButton>>(mapping, "binds")[MinigameButtons.A]);
            Assert.IsType<BindPopup>(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));

            Program.Step(2);
            // X is held for 90 frames and then released. The assertions expect it to be bound to A
            // for P1 and the popup to close by itself, rather than the hold closing the popup
            // unbound.
            Program.SetKeys(Keys.X);
            Program.Step(90);
            Program.SetKeys();
            Program.Step(2);

            var binds = Host.Field<Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>>>(mapping, "localBinds");
            Assert.Equal(MinigameButtons.A, binds[PlayerSlot.P1][Keys.X]);
            Assert.Null(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));
        }

        [Fact]
        public void ControllerMappingWithoutGamepadsWarnsUntilClosed()
        {
            KeyboardMappingPopupMenu mapping = OpenMapping(gamepad: true);
            // With no gamepad present, the warning popup is still the active sub-menu after 360
            // frames, and the minigame is still running.
            Program.Step(360);
            Assert.IsType<QuickPopupMessage>(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));
            Assert.NotNull(Host.Minigame);
        }

        [Fact]
        public void ControllerMappingBindsAHeldPadButtonAndAppliesItWithoutTouchingKeys()
        {
            Host.Run("pad y");
            try
            {
                KeyboardMappingPopupMenu mapping = OpenMapping(gamepad: true);
                Program.RunCommand("pad y");
                Program.Step(3);
                // After the pad command and three frames, the label reports device 0. Choosing "0"
                // and calling OnDeviceChange points the mapping at that device.
                Assert.Equal("Current device: 0", Host.Field<Menu.BitmapTextLabel>(mapping, "lastUsedDevice").GetName());
                Menu.BitmapChoiceButton device = Host.Field<Menu.BitmapChoiceButton>(mapping, "deviceChoice");
                device.SetChoice("0");
                mapping.OnDeviceChange(device);

                Menu.BitmapButton attack = Host.Field<Dictionary<MinigameButtons, Menu.BitmapButton>>(mapping, "binds")[MinigameButtons.A];
                mapping.BindMove(attack);
                Program.RunCommand("pad x 2");
                // Frames are stepped until the bind popup closes. The label then lists A,X, so the
                // new pad button is added alongside the existing A.
                Host.StepUntil(() => Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu") == null);
                Assert.Contains("Attack    A,X", attack.GetName());

                // A gamepad RESET for player 2 leaves that player's keys as they were (none).
                Host.Field<Menu.BitmapChoiceButton>(mapping, "playerChoice").SetChoice("2");
                // Each confirmation takes Space (Yes) once the popup listens.
                mapping.ResetBinding(null);
                Program.Step(10);
                Host.Tap(Keys.Space);
                mapping.PromptApplyChanges(null);
                Program.Step(10);
                Host.Tap(Keys.Space);

                // The saved config is read back: pad X maps to A for P1, P1 is on device 0, and P2
                // still has no keys.
                JObject config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "config.json")));
                Assert.Equal((int)MinigameButtons.A, (int)config["GamepadToButtons"]["P1"]["X"]);
                Assert.Equal(0, (int)config["PlayerSlotToDevice"]["P1"]);
                Assert.Empty(config["KeysToButtons"]["P2"]);
            }
            finally
            {
                // Runs even when an assertion fails, turning the simulated pad off and stepping
                // one frame.
                Program.RunCommand("pad off");
                Program.Step();
            }
        }
    }
}
