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
        internal static TitleMenu OpenTitle()
        {
            Host.Run("cfighters");
            Host.StepUntil(() => Host.Minigame != null && Host.Field<Menu>(Host.Minigame, "currentMenu") is TitleMenu);
            return Host.Field<TitleMenu>(Host.Minigame, "currentMenu");
        }

        [Fact]
        public void CfightersShowsTheTitleMenuAndAKeyStartsItsMusic()
        {
            OpenTitle();
            Program.Step(30);
            Program.SetKeys(Keys.Space);
            Program.Step(2);
            Program.SetKeys();
            Program.Step(2);
            Assert.True(Game1.soundBank.IsPlaying("cfighting_title_menu"));
        }

        [Fact]
        public void CfightersdebugShowsTheDebugMenu()
        {
            Host.Run("cfightersdebug");
            Host.StepUntil(() => Host.Minigame != null && Host.Field<Menu>(Host.Minigame, "currentMenu") is DebugMenu);
        }

        [Fact]
        public void KeyBindPopupBindsAHeldMenuBackKeyInsteadOfClosing()
        {
            TitleMenu title = OpenTitle();
            title.Options(null);
            OptionsPopupMenu options = Host.Field<OptionsPopupMenu>(title, "activePopupSubMenu");
            options.KeyboardMappingStart(null);
            KeyboardMappingPopupMenu mapping = Host.Field<KeyboardMappingPopupMenu>(options, "activePopupSubMenu");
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
            TitleMenu title = OpenTitle();
            title.Options(null);
            OptionsPopupMenu options = Host.Field<OptionsPopupMenu>(title, "activePopupSubMenu");
            options.ControllerMappingStart(null);
            KeyboardMappingPopupMenu mapping = Host.Field<KeyboardMappingPopupMenu>(options, "activePopupSubMenu");
            Assert.IsType<QuickPopupMessage>(Host.Field<PopupSubMenu>(mapping, "activePopupSubMenu"));
        }
    }
}
