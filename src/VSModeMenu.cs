/*
 * Shows a full-screen versus setup menu: a start button and choice buttons for team mode, game
 * mode, time limit, stock and stamina, placed in a column that steps (5, 40) from (75, 25). The
 * time limit applies to the Time, Stamina and Stock modes, stock only to Stock, and stamina only
 * to Stamina. The stock and stamina buttons share one position. Starting opens character select,
 * with a new copy of this menu to return to.
 */
using Microsoft.Xna.Framework;

namespace ObsaRel
{
    class VSModeMenu : Menu
    {
        private Menu.BitmapButton vsStart;
        private Menu.BitmapChoiceButton mode;
        private Menu.BitmapChoiceButton coop;
        private Menu.BitmapChoiceButton stockCount;
        private Menu.BitmapChoiceButton staminaAmount;
        private Menu.BitmapChoiceButton timeLimit;

        public VSModeMenu() : base(null)
        {
            // The previous menu is a fresh title menu that shows the PRESS ANY BUTTON prompt,
            // since skipTitle is false.
            previousMenu = new TitleMenu(false);
            Point pos = new Point(75, 25);
            Point spc = new Point(5, 40);

            Microsoft.Xna.Framework.Graphics.Texture2D selectableBack = _game.textures["selectable_back"];

            vsStart = new Menu.BitmapButton("VS. Start", pos, (mb) =>
            {
                VSStart(mb);
            }, selectableBack);

            // Button positions run (75, 25), (80, 65), (85, 105), (90, 145) and (95, 185).
            pos += spc;

            coop = new Menu.BitmapChoiceButton("Team Mode", pos, selectableBack, null);
            coop.AddChoices(new string[] { "Off", "On" });

            pos += spc;

            mode = new Menu.BitmapChoiceButton("Mode", pos, selectableBack, null);
            mode.AddChoices(new string[] { "Infinite", "Time", "Stock", "Stamina" });


            pos += spc;
            timeLimit = new Menu.BitmapChoiceButton("Time Limit", pos, selectableBack, null);
            timeLimit.AddChoiceRange(1, 99);
            timeLimit.MakeDependentOn(mode, new string[] { "Time", "Stamina", "Stock" });
            timeLimit.SetChoice("3");

            pos += spc;
            stockCount = new Menu.BitmapChoiceButton("Stock", pos, selectableBack, null);
            stockCount.AddChoiceRange(1, 99);
            stockCount.MakeDependentOn(mode, new string[] { "Stock" });
            stockCount.SetChoice("5");

            // There is no pos step here: stamina sits where stock does, and each depends on a
            // different mode.
            staminaAmount = new Menu.BitmapChoiceButton("Stamina", pos, selectableBack, null);
            staminaAmount.AddChoices(new string[] { "10", "30", "50", "80", "100", "150", "200", "250", "300", "500", "750", "999" });
            staminaAmount.MakeDependentOn(mode, new string[] { "Stamina" });
            staminaAmount.SetChoice("3");

            
            buttons.Add(vsStart);
            buttons.Add(coop);
            buttons.Add(mode);
            buttons.Add(timeLimit);
            buttons.Add(stockCount);
            buttons.Add(staminaAmount);
        }

        public void VSStart(Menu.TextMenuButton mb)
        {
            // The values passed are fixed: Infinite mode, 5, 5, 100 and no team mode; the choices
            // on this menu are not read here.
            CunnyFightingGame._game.GoToMenu(new CharacterSelectMenu(new VSModeMenu(), null
                , "Infinite", 5, 5, 100, false), true);
        }
    }
}
