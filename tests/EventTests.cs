using System.Linq;
using HostStub;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace CFighters.Tests
{
    /// <summary>
    /// Each of the mod's event jobs, started as a user does: the host console lines `event &lt;id&gt;`
    /// (sample events in stubs/location.json) and `action &lt;name&gt;`.
    /// </summary>
    public class EventTests
    {
        private static Event CurrentEvent => Game1.currentLocation.currentEvent;
        private static Menu CurrentMenu => Host.Field<Menu>(Host.Minigame, "currentMenu");
        private static Level CurrentLevel => Host.Field<Level>(Host.Minigame, "currentLevel");

        /// <summary>Holds the key for a few frames, then lets go.</summary>
        private static void Tap(Keys key)
        {
            Program.SetKeys(key);
            Program.Step(3);
            Program.SetKeys();
            Program.Step(3);
        }

        /// <summary>Waits for the dialogue box, checks its line and closes it as the action button does.</summary>
        private static void CloseDialogue(string line)
        {
            Host.StepUntil(() => Game1.activeClickableMenu is DialogueBox);
            Assert.Contains(line, ((DialogueBox)Game1.activeClickableMenu).text);
            Game1.pressActionButton(default, default, default);
        }

        /// <summary>
        /// On the event's character select, picks the fighter `right` cells from the first one once
        /// the grid is open to P1, then lets the script pick the event's players.
        /// </summary>
        private static CharacterSelectMenu PickFighter(int right = 0)
        {
            Host.StepUntil(() => Host.Minigame?.hasInit == true && CurrentMenu is CharacterSelectMenu m && m.characterChoice.IsFocusedByAnyone());
            CharacterSelectMenu menu = (CharacterSelectMenu)CurrentMenu;
            for (int i = 0; i < right; i++)
                Tap(Keys.Right);
            Tap(Keys.Space);
            return menu;
        }

        /// <summary>The fighter names on the plates the script filled (all but P1's).</summary>
        private static string[] ScriptedPicks(CharacterSelectMenu menu) =>
            menu.characterPlates.Skip(1).Where(p => p.HasChosenCharacter()).Select(p => p.GetName()).ToArray();

        /// <summary>Knocks the CPU out of the stock match and ends it, then confirms both results screens.</summary>
        private static void WinAndLeaveResults(Level level)
        {
            level.GetAllPlayers().Single(p => p.IsCPU()).HitLevelBoundry();
            level.EndLevel();
            Host.StepUntil(() => CurrentMenu is MatchResults);
            for (int i = 0; i < 60 && Host.Minigame != null && CurrentMenu is MatchResults; i++)
                Tap(Keys.Enter);
        }

        [Fact]
        public void CFightersActionOpensTheMinigame()
        {
            Host.Run("action CFighters");
            Host.StepUntil(() => Host.Minigame?.hasInit == true);
            Assert.IsType<TitleMenu>(CurrentMenu);
        }

        [Fact]
        public void TutorialPicksTheNamedOpponentAndMovesOnAfterEnoughDamage()
        {
            Host.Run("event tutorial");
            CloseDialogue("Pick your fighter");
            CharacterSelectMenu menu = PickFighter();
            Host.StepUntil(() => CurrentLevel != null);
            Assert.Equal(new[] { "dalno" }, ScriptedPicks(menu));
            Assert.Equal("_hidden_tutorial", CurrentLevel.mapname);
            CloseDialogue("Knock me around");

            Player cpu = CurrentLevel.GetAllPlayers().Single(p => p.IsCPU());
            cpu.Damage = 60;
            CloseDialogue("enough damage");
            Host.StepUntil(() => CurrentEvent?.id == "fighting_game_tutorial_end", 120);
            // FAULT (see report): the named opponent ends up on P1 and the user's pick on the CPU.
            Assert.Equal("dalno", cpu.charactername);
        }

        [Fact]
        public void BeebzMatchHandsTheWinnerBackToTheEvent()
        {
            Host.Run("event beebzmatch");
            CloseDialogue("Choose who you'll fight");
            CharacterSelectMenu menu = PickFighter(right: 1);
            Host.StepUntil(() => CurrentLevel != null);
            Assert.Equal(new[] { "beebz" }, ScriptedPicks(menu));
            Assert.Equal("beebzv01", CurrentLevel.mapname);
            Player cpu = CurrentLevel.GetAllPlayers().Single(p => p.IsCPU());

            WinAndLeaveResults(CurrentLevel);
            Host.StepUntil(() => CurrentEvent?.id == "fighting_game_beebzmatch_player_won", 60);
            // FAULT (see report): the named opponent ends up on P1 and the user's pick on the CPU.
            Assert.Equal("beebz", cpu.charactername);
        }

        [Fact]
        public void DuelEndInsertsTheWinnerAndTheEventGoesOn()
        {
            Host.Run("event duel");
            PickFighter(right: 1);
            Host.StepUntil(() => CurrentMenu is LevelSelectMenu);
            Program.Step(30);
            Tap(Keys.Space);
            Host.StepUntil(() => CurrentLevel != null);

            WinAndLeaveResults(CurrentLevel);
            Host.StepUntil(() => Game1.currentMinigame == null, 60);
            Assert.Equal("var winner 0", CurrentEvent.eventCommands[1]);
            CloseDialogue("Good match!");
            Assert.Equal(2, CurrentEvent.currentCommand);
            Host.StepUntil(() => CurrentEvent == null, 60);
        }

        [Fact]
        public void CoopFillsTheTeamsWithCpus()
        {
            Host.Run("event coop");
            PickFighter();
            Host.StepUntil(() => CurrentMenu is LevelSelectMenu);
            Program.Step(30);
            Tap(Keys.Space);
            Host.StepUntil(() => CurrentLevel != null);
            Player[] fighters = CurrentLevel.GetAllPlayers();
            Assert.Equal(4, fighters.Length);
            Assert.Equal(3, fighters.Count(p => p.IsCPU()));
            Assert.Equal(3, fighters.Where(p => p.IsCPU()).Select(p => p.charactername).Distinct().Count());
            Assert.Contains("dalno", fighters.Where(p => p.IsCPU()).Select(p => p.charactername));
        }

        [Fact]
        public void BadStartCFightersArgumentsAreLoggedAndSkipped()
        {
            Host.Run("event badargs");
            CloseDialogue("That match call was skipped.");
            Assert.Null(Game1.currentMinigame);
            Assert.Equal(1, CurrentEvent.currentCommand);
        }
    }
}
