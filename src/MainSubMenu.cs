/*
 * Builds a sub-menu of three text buttons owned by a title menu, each forwarding its press to the
 * matching method on that parent, with back sending the parent to its title screen.
 */
namespace ObsaRel {
    internal class MainSubMenu : SubMenu {

        BitmapButton openPlayerModeButton;
        BitmapButton versusModeButton;
        BitmapButton optionsButton;
        BitmapButton dataButton;

        TitleMenu parentMenu;

        public MainSubMenu(TitleMenu parent) : base(parent) {

            // The sub-menu is marked active from construction.
            isActive = true;
            parentMenu = parent;

            // The buttons stack straight down 16 units apart: (212, 148), (212, 164), (212, 180).
            // They are given no texture.
            var pos = new Microsoft.Xna.Framework.Point(212, 148);
            var separation = new Microsoft.Xna.Framework.Point(0, 16);

            versusModeButton = new BitmapButton("VS. MODE", pos, (TextMenuButton mb) => {
                parentMenu.VersusMode(mb);
            }, null);

            pos += separation;

            optionsButton = new BitmapButton("OPTIONS", pos, (TextMenuButton mb) => {
                parentMenu.Options(mb);
            }, null);

            pos += separation;

            // The button labeled QUIT is held in dataButton and calls the parent's Quit.
            dataButton = new BitmapButton("QUIT", pos, (TextMenuButton mb) => {
                parentMenu.Quit(mb);
            }, null);

            buttons.Add(versusModeButton);
            buttons.Add(optionsButton);
            buttons.Add(dataButton);
        }

        public override void BackBehavior(Input input) {
            parentMenu.GoBackToTitleScreen();
        }
    }
}
