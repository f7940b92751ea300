/*
 * Shows a title-screen popup with an -OPTIONS- heading above four buttons: keyboard mapping,
 * controller mapping, apply and back. The two mapping buttons open a KeyboardMappingPopupMenu as
 * this popup's own nested popup, and they differ only in the back texture and the final flag.
 * Apply saves the config file and then closes the same way back does. Both go through
 * BackBehavior, which asks the owning TitleMenu to close its popup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    class OptionsPopupMenu : PopupSubMenu
    {
        private Menu.BitmapTextLabel textTitle;
        private Menu.BitmapChoiceButton displayMode;
        private Menu.BitmapChoiceButton windowSize;
        private Menu.BitmapButton keyboardMappingButton;
        private Menu.BitmapButton controllerMappingButton;
        private Menu.BitmapButton applyButton;
        private Menu.BitmapButton backButton;
        private TitleMenu parentMenu;

        public OptionsPopupMenu(TitleMenu parent, Point position, Texture2D backTexture) : base(parent, position, backTexture)
        {
            isActive = true;
            parentMenu = parent;
            
            position = this.position;

            // The heading sits at startOffset minus spacing2 minus spacing; at the title menu's
            // position (81, 48), startOffset is (147, 93), so the heading lands at (202, 68), 55
            // to the right of and 25 above the first button.
            textTitle = new Menu.BitmapTextLabel("-OPTIONS-", startOffset - spacing2 - spacing, Color.DeepSkyBlue, 1f, 0f, null, 8, 8);
            textTitle.Activate();

            keyboardMappingButton = new Menu.BitmapButton("KEYBOARD MAPPING", startOffset, (mb) =>
            {
                KeyboardMappingStart(mb);
            }, null);
            // Each step moves 15 pixels down, and the doubled step leaves a blank row, so for that
            // position the buttons sit at y 93, 108, 138 and 153.
            startOffset += spacing;
            controllerMappingButton = new Menu.BitmapButton("CONTROLLER MAPPING", startOffset, (mb) =>
            {
                ControllerMappingStart(mb);
            }, null);
            startOffset += spacing;
            startOffset += spacing;

            applyButton = new Menu.BitmapButton("APPLY", startOffset, (mb) =>
            {
                ApplyChanges(mb);
            }, null);
            startOffset += spacing;

            backButton = new Menu.BitmapButton("BACK", startOffset, (mb) =>
            {
                GoBack(mb);
            }, null);

            

            labels.Add(textTitle);
            buttons.Add(keyboardMappingButton);
            buttons.Add(controllerMappingButton);
            buttons.Add(applyButton);
            buttons.Add(backButton);
        }

        public void KeyboardMappingStart(Menu.TextMenuButton mb)
        {
            // The mapping popup gets a fixed position higher on screen than this popup and a
            // taller back texture; this call passes false where ControllerMappingStart passes
            // true.
            activePopupSubMenu = new KeyboardMappingPopupMenu(this, new Point(81, 10), DalnoToMinigame._game.textures["popup_back_taller"], false);
        }
        public void ControllerMappingStart(Menu.TextMenuButton mb)
        {
            activePopupSubMenu = new KeyboardMappingPopupMenu(this, new Point(81, 10), DalnoToMinigame._game.textures["popup_back_gamepad"], true);
        }
        public void ApplyChanges(Menu.TextMenuButton mb)
        {
            // Saves first, then closes the popup the same way BACK does.
            ConfigManager.SaveConfigFile();
            BackBehavior(DalnoToMinigame._game.omniInput);
        }
        public void GoBack(Menu.TextMenuButton mb)
        {
            BackBehavior(DalnoToMinigame._game.omniInput);
        }



        /// <summary>
        /// The input is not used; closing is left to the parent TitleMenu, which clears its popup
        /// and sets short input-ignore timers.
        /// </summary>
        public override void BackBehavior(Input input)
        {

            parentMenu.ClosePopup();
        }
    }
}
