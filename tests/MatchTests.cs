using System.Linq;
using System.Reflection;
using HostStub;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using Xunit;

namespace CFighters.Tests
{
    public class MatchTests
    {
        /// <summary>Opens the debug menu and starts a match through its Play button.</summary>
        internal static Level StartDebugMatch(string map, params string[] fighters)
        {
            Host.Run("cfightersdebug");
            Host.StepUntil(() => Host.Minigame != null && Host.Field<Menu>(Host.Minigame, "currentMenu") is DebugMenu);
            DebugMenu menu = Host.Field<DebugMenu>(Host.Minigame, "currentMenu");
            Host.Field<Menu.TextChoiceButton>(menu, "levelSelect").SetChoice(map);
            Host.Field<Menu.TextChoiceButton>(menu, "characterCount").SetChoice(fighters.Length.ToString());
            string[] pickers = { "characterSelect", "CPUcharacterSelect1", "CPUcharacterSelect2", "CPUcharacterSelect3" };
            for (int i = 0; i < fighters.Length; i++)
                Host.Field<Menu.TextChoiceButton>(menu, pickers[i]).SetChoice(fighters[i]);
            menu.StartGame(null);
            Host.StepUntil(() => Level._level != null && Level._level.GetAllPlayers().Length == fighters.Length);
            return Level._level;
        }

        [Fact]
        public void DebugPlayStartsAMatchWhereTheFirstPlayerRunsOnKeys()
        {
            Level level = StartDebugMatch("meadow", "beebz", "dalno");
            Player p1 = level.GetAllPlayers()[0];
            Program.Step(300);
            float x = p1.position.X;
            Program.SetKeys(Keys.Right);
            Program.Step(30);
            Program.SetKeys();
            Assert.True(p1.position.X > x + 20, $"P1 stayed at {p1.position.X} (was {x})");
        }
    }
}
