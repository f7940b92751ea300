using System;
using System.IO;
using System.Linq;
using HostStub;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json.Linq;
using ObsaRel;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace CFighters.Tests
{
    /// <summary>
    /// The mod's event jobs, each started as a user does: with the host console lines
    /// `event &lt;id&gt;` (the sample events of stubs/location.json) and `action &lt;name&gt;`.
    /// </summary>
    public class EventTests
    {
        private static Event CurrentEvent => Game1.currentLocation.currentEvent;
        private static Level CurrentLevel => Host.Field<Level>(Host.Minigame, "currentLevel");

        /// <summary>Waits for the dialogue box, checks its line and closes it as the action button does.</summary>
        private static void CloseDialogue(string line)
        {
            Host.StepUntil(() => Game1.activeClickableMenu is DialogueBox);
            Assert.Contains(line, ((DialogueBox)Game1.activeClickableMenu).text);
            Game1.pressActionButton(default, default, default);
        }

        /// <summary>
        /// On the event's character select, P1 picks the fighter `right` cells from the first once
        /// the grid is open to them; the script then picks the event's players.
        /// </summary>
        private static CharacterSelectMenu PickFighter(int right = 0)
        {
            Host.StepUntil(() => Host.Minigame?.hasInit == true && Host.CurrentMenu is CharacterSelectMenu m && m.characterChoice.IsFocusedByAnyone());
            CharacterSelectMenu menu = (CharacterSelectMenu)Host.CurrentMenu;
            for (int i = 0; i < right; i++)
                Host.Tap(Keys.Right);
            Host.Tap(Keys.Space);
            return menu;
        }

        /// <summary>Waits for the script to fill the plate after P1's; gives the fighter it picked.</summary>
        private static string ScriptedPick(CharacterSelectMenu menu)
        {
            Host.StepUntil(() => menu.characterPlates[1].IsReady());
            return menu.characterPlates[1].GetName();
        }

        /// <summary>On the stage select that follows character select, picks the first stage.</summary>
        private static Level PickStage()
        {
            Host.StepUntil(() => Host.CurrentMenu is LevelSelectMenu m && m.ignoreInputTimer <= 0);
            Host.Tap(Keys.Space);
            Host.StepUntil(() => CurrentLevel != null);
            return CurrentLevel;
        }

        /// <summary>
        /// Knocks the CPU out of the one-stock match and ends it, then presses Start on the results
        /// until the event has been handed on.
        /// </summary>
        private static void WinAndLeaveResults(Level level, Func<bool> handedOn)
        {
            level.GetAllPlayers().Single(p => p.IsCPU()).HitLevelBoundry();
            level.EndLevel();
            Host.StepUntil(() => Host.CurrentMenu is MatchResults);
            for (int i = 0; i < 60 && !handedOn(); i++)
                Host.Tap(Keys.Enter);
        }

        [Fact]
        public void CFightersActionOpensTheMinigame()
        {
            Host.Run("action CFighters");
            Host.StepUntil(() => Host.Minigame?.hasInit == true);
            Assert.IsType<TitleMenu>(Host.CurrentMenu);
        }

        [Fact]
        public void TutorialAgainstTheNamedOpponentMovesOnAfterEnoughDamage()
        {
            Host.Run("event tutorial");
            CloseDialogue("Pick your fighter");
            Assert.Equal("dalno", ScriptedPick(PickFighter()));
            Host.StepUntil(() => CurrentLevel != null);
            Assert.Equal("_hidden_tutorial", CurrentLevel.mapname);
            CloseDialogue("Knock me around");

            Player cpu = CurrentLevel.GetAllPlayers().Single(p => p.IsCPU());
            Player p1 = CurrentLevel.GetAllPlayers().Single(p => !p.IsCPU());
            // P1 walks up to the standing CPU, stops and attacks, until the enough-damage line shows.
            for (int i = 0; i < 100 && !(Game1.activeClickableMenu is DialogueBox); i++)
            {
                Host.StepUntil(() => cpu.GetState() == Player.PlayerStates.Standing);
                Program.SetKeys(cpu.position.X > p1.position.X ? Keys.Right : Keys.Left);
                // Knocked down on the way, P1 gets up with the attack.
                Host.StepUntil(() => Math.Abs(cpu.position.X - p1.position.X) < 40 || p1.GetState() == Player.PlayerStates.Collapsed);
                Host.Tap(Keys.None);
                Host.Tap(Keys.Z);
            }
            Assert.True(cpu.Damage > 50, $"CPU damage {cpu.Damage}");
            CloseDialogue("enough damage");
            Host.StepUntil(() => CurrentEvent.id == "fighting_game_tutorial_end", 120);
            // The named opponent is the CPU, not the fighter the user picked.
            Assert.Equal("dalno", cpu.charactername);
        }

        [Fact]
        public void BeebzMatchHandsTheResultBackToTheEvent()
        {
            Host.Run("event beebzmatch");
            CloseDialogue("Choose who you'll fight");
            Assert.Equal("beebz", ScriptedPick(PickFighter(right: 1)));
            Host.StepUntil(() => CurrentLevel != null);
            Assert.Equal("beebzv01", CurrentLevel.mapname);
            Player cpu = CurrentLevel.GetAllPlayers().Single(p => p.IsCPU());

            WinAndLeaveResults(CurrentLevel, () => CurrentEvent.id != "beebzmatch");
            Assert.Equal("fighting_game_beebzmatch_player_won", CurrentEvent.id);
            Assert.Equal("beebz", cpu.charactername);
        }

        [Fact]
        public void DuelEndInsertsTheWinnerAndTheEventGoesOn()
        {
            Host.Run("event duel");
            PickFighter(right: 1);
            WinAndLeaveResults(PickStage(), () => Game1.currentMinigame == null);
            Assert.Equal("var winner 0", CurrentEvent.eventCommands[1]);
            CloseDialogue("Good match!");
            Assert.Equal(2, CurrentEvent.currentCommand);
            Host.StepUntil(() => CurrentEvent == null, 60);
        }

        [Fact]
        public void DebugDuelResultsQuitTheMinigame()
        {
            Host.Run("cfightersdebug duel -mode Stock -stock 1 beebz");
            PickFighter();
            PickStage().GetAllPlayers().Single(p => p.IsCPU()).HitLevelBoundry();
            MatchTests.LeaveResults();
            Assert.Null(Game1.currentMinigame);
            Assert.Null(CunnyFightingGame._game);
        }

        [Fact]
        public void CoopFillsBothTeamsWithCpus()
        {
            // addRandomEventCharactersForCoop loops forever with fewer than three fighters.
            string content = Path.Combine(AppContext.BaseDirectory, "assets", "content.json");
            Assert.True(JObject.Parse(File.ReadAllText(content))["Characters"].Count() >= 3, "coop needs three fighters");

            Host.Run("event coop");
            PickFighter();
            Player[] cpus = PickStage().GetAllPlayers().Where(p => p.IsCPU()).ToArray();
            Assert.Equal(3, cpus.Length);
            Assert.Equal(3, cpus.Select(p => p.charactername).Distinct().Count());
            Assert.Contains("dalno", cpus.Select(p => p.charactername));
            Assert.Equal(2, CurrentLevel.GetAllPlayers().Count(p => p.characterPlate.teamIndex == 0));
        }

        [Fact]
        public void BadStartCFightersArgumentsAreLoggedAndSkipped()
        {
            Host.Run("event badargs");
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { Program.Step(); }
            finally { Console.SetOut(console); }
            Assert.Contains("StartCFighters: bad args", log.ToString());
            CloseDialogue("That match call was skipped.");
            Assert.Null(Game1.currentMinigame);
            Assert.Equal(1, CurrentEvent.currentCommand);
        }
    }
}
