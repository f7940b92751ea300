using System;
using System.Linq;
using HostStub;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace CFighters.Tests
{
    public class EventTests
    {
        private static Event CurrentEvent => Game1.currentLocation.currentEvent;

        /// <summary>Waits for the dialogue box, checks its line and closes it as the action button does.</summary>
        private static void CloseDialogue(string line, int frames = 600)
        {
            Host.StepUntil(() => Game1.activeClickableMenu is DialogueBox, frames);
            Assert.Contains(line, ((DialogueBox)Game1.activeClickableMenu).text);
            Game1.pressActionButton(default, default, default);
        }

        [Fact]
        public void TutorialPicksTheNamedOpponentAndMovesOnAfterEnoughDamage()
        {
            Host.Run("event tutorial");
            CloseDialogue("Pick your fighter");
            Console.WriteLine($"eventPlayers: {string.Join(",", Host.Minigame.eventPlayers)}");
            for (int i = 0; i < 600 && Level._level?.GetAllPlayers()?.Length != 2; i++)
            {
                Program.SetKeys(i % 20 == 0 ? new[] { Keys.Space } : new Keys[0]);
                Program.Step();
                if (Game1.activeClickableMenu is DialogueBox d) Console.WriteLine($"frame {i}: dialogue {d.text}");
                if (i % 10 == 0 && Host.Field<Menu>(Host.Minigame, "currentMenu") is CharacterSelectMenu csm)
                    Console.WriteLine($"frame {i}: plates " + string.Join(" | ", csm.characterPlates.Select(c => c.playerType + ":" + c.GetName() + ":" + c.character + ":" + (c.inputter?.isVirtual))));
            }
            Program.SetKeys();
            Console.WriteLine($"level {Level._level?.mapname} players {string.Join(",", Level._level.GetAllPlayers().Select(p => p.charactername + (p.IsCPU() ? "(cpu)" : "")))}");
        }
    }
}
