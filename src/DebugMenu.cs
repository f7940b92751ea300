/*
 * Builds a debug setup screen out of choice buttons and starts a match from the chosen values. The
 * constructor fills each button with choices and links the player 2 to 4 character buttons to the
 * player count through MakeDependentOn. It likewise links the stock, stamina and time limit
 * buttons to the chosen style, then adds the buttons to the inherited list. Pressing Play runs
 * StartGame, which reads every button back, builds the character list and passes everything to
 * StartLevel, while Character Test switches to another menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaRel
{
    class DebugMenu : Menu
    {
        /// <summary>
        /// StartGame reads back every one of these fields, so renaming or removing one means
        /// changing that method too.
        /// </summary>
        TextChoiceButton characterCount;
        TextChoiceButton characterSelect;
        TextChoiceButton CPUcharacterSelect1;
        TextChoiceButton CPUcharacterSelect2;
        TextChoiceButton CPUcharacterSelect3;
        TextChoiceButton levelSelect;
        TextChoiceButton cpuOnly;
        TextChoiceButton gameMode;
        TextChoiceButton coopMode;
        TextChoiceButton stockCount;
        TextChoiceButton timeLimit;
        TextChoiceButton staminaAmount;

        public DebugMenu() : base(null)
        {
            // Stops any sounds and the current track before the menu's buttons are created.
            Audio.StopAllSounds();
            Audio.StopTrack();
            characterCount = new TextChoiceButton("Players", Point.Zero);
            characterCount.AddChoiceRange(1, 100);

            characterSelect = new TextChoiceButton("P1 Character", Point.Zero);
            characterSelect.AddChoices(CunnyFightingGame._game.playerCharacters.ToArray());

            CPUcharacterSelect1 = new TextChoiceButton("P2 Character", Point.Zero);
            CPUcharacterSelect1.AddChoices(CunnyFightingGame._game.playerCharacters.ToArray());
            // The lower value rises with the slot, 2 here and 3 and 4 for the next two, and each
            // uses 100 as the upper value, the same as the top of the player count range.
            CPUcharacterSelect1.MakeDependentOn(characterCount, 2, 100);

            CPUcharacterSelect2 = new TextChoiceButton("P3 Character", Point.Zero);
            CPUcharacterSelect2.AddChoices(CunnyFightingGame._game.playerCharacters.ToArray());
            CPUcharacterSelect2.MakeDependentOn(characterCount, 3, 100);

            CPUcharacterSelect3 = new TextChoiceButton("P4 Character", Point.Zero);
            CPUcharacterSelect3.AddChoices(CunnyFightingGame._game.playerCharacters.ToArray());
            CPUcharacterSelect3.MakeDependentOn(characterCount, 4, 100);

            levelSelect = new TextChoiceButton("Level Select", Point.Zero);
            levelSelect.AddChoices(CunnyFightingGame._game.GetMaps());

            // Each callback receives the pressed button as mb, but StartGame and
            // StartCharacterTest do not use it.
            TextMenuButton playDebug = new TextMenuButton("Play", Point.Zero, delegate (TextMenuButton mb)
            {
                StartGame(mb);
            });

            TextMenuButton characterTest = new TextMenuButton("Character Test", Point.Zero, delegate (TextMenuButton mb)
            {
                StartCharacterTest(mb);
            });

            gameMode = new TextChoiceButton("Style", Point.Zero);
            gameMode.AddChoices(new string[]
            {
                "Infinite",
                "Time",
                "Stock",
                "Stamina"
            });

            coopMode = new TextChoiceButton("Coop", Point.Zero);
            coopMode.AddChoices(new string[]
            {
                "No",
                "Yes",
            });

            stockCount = new TextChoiceButton("Stock Count", Point.Zero);
            stockCount.AddChoiceRange(1, 99);
            // The stock count is linked only to the Stock style, and its default of 5 is set once
            // its choices exist.
            stockCount.MakeDependentOn(gameMode, new string[] { "Stock" });
            stockCount.SetChoice("5");

            staminaAmount = new TextChoiceButton("Stamina", Point.Zero);
            staminaAmount.AddChoices(new string[]
            {
                "10",
                "30",
                "50",
                "80",
                "100",
                "150",
                "200",
                "250",
                "300",
                "500",
                "750",
                "999",
            });
            staminaAmount.MakeDependentOn(gameMode, new string[] { "Stamina" });
            staminaAmount.SetChoice("3");

            timeLimit = new TextChoiceButton("Time Limit (Minutes)", Point.Zero);
            timeLimit.AddChoiceRange(1, 99);
            // The time limit is linked to every style except Infinite.
            timeLimit.MakeDependentOn(gameMode, new string[] { "Time", "Stamina", "Stock" });
            timeLimit.SetChoice("3");

            cpuOnly = new TextChoiceButton("CPU Only", Point.Zero);
            cpuOnly.AddChoices(new string[]
            {
                "No",
                "Yes",
            });

            // The buttons go into the inherited list in the order of these Add calls.
            buttons.Add(levelSelect);
            buttons.Add(characterCount);
            buttons.Add(characterSelect);
            buttons.Add(CPUcharacterSelect1);
            buttons.Add(CPUcharacterSelect2);
            buttons.Add(CPUcharacterSelect3);
            buttons.Add(cpuOnly);
            buttons.Add(gameMode);
            buttons.Add(stockCount);
            buttons.Add(staminaAmount);
            buttons.Add(timeLimit);
            buttons.Add(playDebug);
            buttons.Add(characterTest);
        }

        public override void Draw(SpriteBatch b)
        {
            // Drawing is handed entirely to the base class's debug style.
            DrawDebugStyle(b);
        }

        public void StartCharacterTest(TextMenuButton mb)
        {
            // Passes a new character test menu and true to GoToMenu.
            CunnyFightingGame._game.GoToMenu(new CharacterTest(), true);
        }

        public void StartGame(TextMenuButton mb)
        {
            // The player count must parse as an integer, or no level starts and only a warning is
            // logged.
            if (characterCount.TryGetSelectedValue(out int val))
            {
                DalnoToMinigame.monitor.Log($"Staring game with player count of {val}.", StardewModdingAPI.LogLevel.Debug);
                List<string> actualPlayers = new List<string>();
                // Holds the four character choices in reverse slot order. Only player counts above
                // four use it.
                string[] selectedPlayers = new string[] { CPUcharacterSelect3.GetSelectedValue(), CPUcharacterSelect2.GetSelectedValue(), CPUcharacterSelect1.GetSelectedValue(), characterSelect.GetSelectedValue() };
                // Slots 0 to 3 take the four character buttons in label order, lowercased. Later
                // slots cycle through selectedPlayers by i % 4, so with six players slot 4 gets
                // the P4 choice (index 0) and slot 5 gets the P3 choice (index 1).
                for (int i = 0; i < val; i++)
                {
                    if (i == 0)
                        actualPlayers.Add(characterSelect.GetSelectedValue().ToLower());
                    else if (i == 1)
                        actualPlayers.Add(CPUcharacterSelect1.GetSelectedValue().ToLower());
                    else if (i == 2)
                        actualPlayers.Add(CPUcharacterSelect2.GetSelectedValue().ToLower());
                    else if (i == 3)
                        actualPlayers.Add(CPUcharacterSelect3.GetSelectedValue().ToLower());
                    else
                        actualPlayers.Add(selectedPlayers[i % 4]);
                }
                // cpu and coop become true only when their buttons read exactly "Yes".
                bool cpu = false;
                if (cpuOnly.GetSelectedValue() == "Yes")
                {
                    cpu = true;
                }
                bool coop = false;
                if (coopMode.GetSelectedValue() == "Yes")
                    coop = true;
                // The stock, time and stamina values are all parsed with int.Parse and passed
                // whatever style is chosen. Each button's current value must therefore be numeric
                // text, or int.Parse throws a FormatException before StartLevel runs.
                CunnyFightingGame._game.StartLevel(levelSelect.GetSelectedValue(), cpu, gameMode.GetSelectedValue(), coop, int.Parse(stockCount.GetSelectedValue()), int.Parse(timeLimit.GetSelectedValue()), int.Parse(staminaAmount.GetSelectedValue()), actualPlayers.ToArray(), null);
            }
            else
            {
                DalnoToMinigame.monitor.Log("Failed to load level.", StardewModdingAPI.LogLevel.Warn);
            }
        }
    }
}
