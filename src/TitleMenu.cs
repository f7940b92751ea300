using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    class TitleMenu : Menu
    {
        private Menu.BitmapLabel titleLogo;
        private Menu.BitmapTextLabel labelPressAny;

        private Menu.BitmapLabel titleSliceLeft;
        private Menu.BitmapLabel titleSliceRight;

        private Menu.BitmapTextLabel copyright;

        /// <summary>
        /// The main submenu, set by ClearTitle and cleared by GoBackToTitleScreen; while it is set,
        /// it takes over from the prompt.
        /// </summary>
        private SubMenu activeSubMenu = null;

        /// <summary>
        /// Seconds left in the opening animation; it is positive only after ClearTitle.
        /// </summary>
        private float animating_timer = 0.0f;

        private Point titleLogoPos = new Point(144, 54);

        public bool skipTitle = false;
        /// <summary>
        /// With skipTitle, ClearTitle runs at once, so the prompt is hidden and the main submenu
        /// opens with its animation straight away.
        /// </summary>
        public TitleMenu(bool skipTitle = false) : base(null)
        {
            Audio.StopTrack();
            background = DalnoToMinigame._game.textures["character_menu_bg"];

            titleLogo = new Menu.BitmapLabel("TitleLogo", titleLogoPos, DalnoToMinigame._game.textures["title_logo"], 1f, false);
            
            labelPressAny = new Menu.BitmapTextLabel("PRESS ANY BUTTON", new Point(181, 192), Color.White, 1f, 0f, null, 8, 8);
            labelPressAny.SetBlink(0.5f);

            titleSliceLeft = new Menu.BitmapLabel("TitleSliceLeft", new Point(0), DalnoToMinigame._game.textures["title_slice_left"], 1f, false);
            titleSliceRight = new Menu.BitmapLabel("TitleSliceRight", new Point(0), DalnoToMinigame._game.textures["title_slice_right"], 1f, false);

            copyright = new Menu.BitmapTextLabel("2024 BRATEZA", new Point(184, 245), Color.White, 1f, 0f, null, 8, 8);
            

            labels.Add(titleSliceLeft);
            labels.Add(titleSliceRight);
            labels.Add(titleLogo);
            labels.Add(labelPressAny);
            labels.Add(copyright);

            Audio.StopTrack();

            if (skipTitle)
            {
                ClearTitle();
            }
            this.skipTitle = skipTitle;

            backgroundVelocity = DEFAULT_BG_SCROLL;
        }

        public override void Update(float time)
        {
            // The movement per update is fixed rather than scaled by time, so how far the slices
            // travel in the half second depends on how many updates fall within it.
            animating_timer -= time;
            if (animating_timer > 0)
            {
                int movement = 10;

                titleSliceLeft.position.X -= movement;
                titleSliceRight.position.X += movement;
                titleLogo.position.Y--;
            }
            else
            {
                // After the animation, an open popup takes precedence and keeps the prompt hidden;
                // the submenu is updated only when no popup is open.
                if (activePopupSubMenu != null)
                {
                    labelPressAny.Deactivate(inputs[0]);
                }
                else if (activeSubMenu != null)
                {
                    activeSubMenu.Update(time);
                    labelPressAny.Deactivate(inputs[0]);
                    // Set on every update while the submenu is open, so once the submenu is
                    // cleared the next update shows the prompt again and uses up that update
                    // before any press can start the title.
                    forceIgnoreInput = true;
                }
                else if (forceIgnoreInput)
                {
                    labelPressAny.Activate();
                    forceIgnoreInput = false;
                }
                else
                {
                    // Presses count only once the ignore timer has run out, so the press that
                    // returned to the title does not start it again at once.
                    if (ignoreInputTimer <= 0)
                        if (inputs[0].justPressed.Count > 0) StartBehavior();
                }
            }

            base.Update(time);
        }

        public override void Draw(SpriteBatch b)
        {
            

            // Without a popup, the base menu draws under the submenu; with one, it draws after the
            // submenu, so what it draws lands on top.
            if(activePopupSubMenu == null)
            {
                base.Draw(b);
            }
            if (activeSubMenu != null)
            {
                activeSubMenu.Draw(b);
            }
            if (activePopupSubMenu != null)
            {
                base.Draw(b);
            }

            DalnoToMinigame._game.drawTextColor(b, DalnoToMinigame._game.TextFont, "v 1.0", 420, 250, Color.Gray, true, 8, 8);
        }

        public void GoBackToTitleScreen()
        {
            Audio.StopTrack();
            ignoreInputTimer = 0.1f;
            labelPressAny.Activate();
            activeSubMenu = null;


            titleSliceLeft.position.X = 0;
            titleSliceRight.position.X = 0;
            titleLogo.position = titleLogoPos;

            copyright.Activate();
        }

        /// <summary>
        /// Starts the looping title track only when no track is playing.
        /// </summary>
        public override void StartBehavior()
        {
            if (!Audio.PlayingTrack()) Audio.PlayTrack("title_menu", true);    
            ClearTitle();
        }

        public void ClearTitle()
        {
            copyright.Deactivate(inputs[0]);
            activeSubMenu = new MainSubMenu(this);

            labelPressAny.Deactivate(inputs[0]);
            forceIgnoreInput = true;
            animating_timer = 0.5f;

        }

        public void OnePlayerMode(Menu.TextMenuButton mb)
        {
            activePopupSubMenu = new QuickPopupMessage(this, new Point(81, 48), DalnoToMinigame._game.textures["popup_back_1"], "Not Implemented");
        }

        public void VersusMode(Menu.TextMenuButton mb)
        {
            activePopupSubMenu = new VSModePopupMenu(this, new Point(81, 48), DalnoToMinigame._game.textures["popup_back_1"]);
        }
        
        public void Options(Menu.TextMenuButton mb)
        {
            activePopupSubMenu = new OptionsPopupMenu(this, new Point(81, 48), DalnoToMinigame._game.textures["popup_back_1"]);
        }
        
        public void Data(Menu.TextMenuButton mb)
        {
            activePopupSubMenu = new QuickPopupMessage(this, new Point(81, 48), DalnoToMinigame._game.textures["popup_back_1"], "Not Implemented");
        }

        

        public void Quit(Menu.TextMenuButton mb)
        {
            // The end function receives the popup, and EndQuitPrompt reads which choice was
            // selected.
            activePopupSubMenu = new QuickPopupMessage(this, new Point(81, 48), DalnoToMinigame._game.textures["popup_back_1"],
                "Quit Game?", "-CONFIRMATION-", new List<string> {"No", "Yes"}, (QuickPopupMessage pm) => {EndQuitPrompt(pm); });
        }

        public void EndQuitPrompt(QuickPopupMessage popup)
        {
            // Only Yes quits; No, or any other button name, just closes the popup.
            if (popup.GetSelectedButtonName() == "Yes")
            {
                _game.QuitGame();
            }
            else
            {
                ClosePopup();
            }
        }

        public override void ClosePopup()
        {
            activePopupSubMenu = null;
            // Both this menu and the submenu ignore input for 0.1 seconds, so the press that
            // closed the popup does not also act on the menu beneath it.
            if(activeSubMenu != null) activeSubMenu.ignoreInputTimer = 0.1f;
            ignoreInputTimer = 0.1f;
        }

        

        public void VersusModeStart(string mode, int lives, int timeLimit, int staminaAmount, bool coop = false)
        {
            Audio.PlaySound("menu_go", 0.5f, false);
            // Character select gets a new TitleMenu built with skipTitle, so going back from it
            // lands on the main submenu instead of the prompt; the mode, lives, time limit,
            // stamina and coop values are passed through unchanged.
            CunnyFightingGame._game.GoToMenu(new CharacterSelectMenu(new TitleMenu(true), null, mode, lives, timeLimit, staminaAmount, coop), true);
        }
    }
}
