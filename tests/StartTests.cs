using System.Collections.Generic;
using HostStub;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using StardewValley;
using Xunit;

namespace CFighters.Tests
{
    public class StartTests
    {
        private static TitleMenu OpenTitle()
        {
            Host.Run("cfighters");
            Host.StepUntil(() => Host.CurrentMenu is TitleMenu);
            return (TitleMenu)Host.CurrentMenu;
        }

        /// <summary>Opens Options on the title menu, then its keyboard or controller mapping popup.</summary>
        private static KeyboardMappingPopupMenu OpenMapping(bool gamepad)
        {
            TitleMenu title = OpenTitle();
            title.Options(null);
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
            Host.Run("cfightersdebug");
            Host.StepUntil(() => Host.CurrentMenu is DebugMenu);
        }

        [Fact]
        public void KeyBindPopupBindsAHeldMenuBackKeyInsteadOfClosing()
        {
            KeyboardMappingPopupMenu mapping = OpenMapping(gamepad: false);
            mapping.BindMove(Host.Field<Dictionary<MinigameButtons, Menu.BitmapButton>>(mapping, "binds")[MinigameButtons.A]);
            Assert.IsType<BindPopup>(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));

            Program.Step(2);
            Program.SetKeys(Keys.X);
            Program.Step(90);
            Program.SetKeys();
            Program.Step(2);

            var binds = Host.Field<Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>>>(mapping, "localBinds");
            Assert.Equal(MinigameButtons.A, binds[PlayerSlot.P1][Keys.X]);
            Assert.Null(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));
        }

        [Fact]
        public void ControllerMappingWithoutGamepadsWarns()
        {
            KeyboardMappingPopupMenu mapping = OpenMapping(gamepad: true);
            Assert.IsType<QuickPopupMessage>(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));
        }
    }
}
