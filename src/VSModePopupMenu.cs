/*
 * Shows the title menu's versus popup: a heading, a VS. START button, and choice buttons for
 * teams, mode, time limit, stock and stamina. Starting reads each choice, parses the number
 * choices and hands them to TitleMenu.VersusModeStart, with TEAMS set to ON becoming coop. Back
 * asks the title menu to close the popup. The layout uses its own local start point and spacings
 * fixed at (81, 48), while the base keeps the position passed in for drawing the back texture.
 */
using Microsoft.Xna.Framework;

namespace ObsaRel
{
    class VSModePopupMenu : PopupSubMenu
    {
        private Menu.BitmapLabel title;
        private Menu.BitmapTextLabel textTitle;
        private Menu.BitmapButton vsStart;
        private Menu.BitmapChoiceButton coop;
        private Menu.BitmapChoiceButton mode;
        private Menu.BitmapChoiceButton stockCount;
        private Menu.BitmapChoiceButton staminaAmount;
        private Menu.BitmapChoiceButton timeLimit;

        private TitleMenu parentMenu;
        
        public VSModePopupMenu(TitleMenu parent, Point position, Microsoft.Xna.Framework.Graphics.Texture2D backTexture) : base(parent, position, backTexture)
        {
            isActive = true;
            parentMenu = parent;

            // The position parameter is overwritten, and the local startOffset and spacings hide
            // the base fields, so the items are placed the same way whatever position the caller
            // passes.
            position = new Point(81, 48);
            Point startOffset = position;
            startOffset += new Point(66, 45);
            Point lspacing = new Point(0, 15);
            Point lspacing2 = new Point(-55, 10);



            title = new Menu.BitmapLabel("-VS. MODE-", startOffset - lspacing, null, 1f, false);
            textTitle = new Menu.BitmapTextLabel("-VS. MODE-", startOffset - lspacing2 - lspacing, Color.DeepSkyBlue, 1f, 0f, null, 8, 8);
            
            textTitle.Activate();
            
            // Traced from (147, 93): VS. START lands at (147, 108), TEAMS at y 138, MODE at 168,
            // TIME LIMIT at 183, and STOCK and STAMINA both at 198, with a blank row after the
            // start button and another after TEAMS.
            startOffset += lspacing;

            vsStart = new Menu.BitmapButton("VS. START", startOffset, (mb) =>
            {
                VersusModeStart(mb);
            }, null);
            startOffset += lspacing;
            
            startOffset += lspacing;

            coop = new Menu.BitmapChoiceButton("TEAMS", startOffset, null, null);
            coop.AddChoices(new string[] { "OFF", "ON" });
            startOffset += lspacing;
            
            startOffset += lspacing;

            mode = new Menu.BitmapChoiceButton("MODE", startOffset, null, null);
            mode.AddChoices(new string[] { "INFINITE", "TIME", "STOCK", "STAMINA" });

            startOffset += lspacing;
            timeLimit = new Menu.BitmapChoiceButton("TIME LIMIT", startOffset, null, null);
            timeLimit.AddChoiceRange(1, 99);
            timeLimit.MakeDependentOn(mode, new string[] { "TIME", "STAMINA", "STOCK" });
            timeLimit.SetChoice("3");

            startOffset += lspacing;
            stockCount = new Menu.BitmapChoiceButton("STOCK", startOffset, null, null);
            stockCount.AddChoiceRange(1, 99);
            stockCount.MakeDependentOn(mode, new string[] { "STOCK" });
            stockCount.SetChoice("5");

            // Shares the stock row; the two depend on different mode choices.
            staminaAmount = new Menu.BitmapChoiceButton("STAMINA", startOffset, null, null);
            staminaAmount.AddChoices(new string[] { "10", "30", "50", "80", "100", "150", "200", "250", "300", "500", "750", "999" });
            staminaAmount.MakeDependentOn(mode, new string[] { "STAMINA" });
            staminaAmount.SetChoice("150");


            labels.Add(textTitle);
            buttons.Add(vsStart);
            buttons.Add(coop);
            buttons.Add(mode);
            buttons.Add(timeLimit);
            buttons.Add(stockCount);
            buttons.Add(staminaAmount);
        }

        /// <summary>
        /// The argument order is mode, lives, time limit, stamina, coop, with the stock choice
        /// passed as lives; each number list holds only whole-number strings, so with the defaults
        /// set above this passes lives 5, time 3 and stamina 150.
        /// </summary>
        public void VersusModeStart(Menu.TextMenuButton mb)
        {
            parentMenu.VersusModeStart(mode.GetSelectedValue(), int.Parse(stockCount.GetSelectedValue()), int.Parse(timeLimit.GetSelectedValue()), int.Parse(staminaAmount.GetSelectedValue()), coop.GetSelectedValue() == "ON");
        }



        /// <summary>
        /// The input is not used; closing goes through the title menu's ClosePopup.
        /// </summary>
        public override void BackBehavior(Input input)
        {
           
            parentMenu.ClosePopup();
        }
    }
}
