/*
 * Lays out a main menu of three textured buttons stacked down the screen, each wired to a handler
 * method of this class, with a title menu set as the screen to return to.
 */
namespace ObsaRel {
    internal class MainMenu : Menu{

        BitmapButton openPlayerModeButton;
        BitmapButton versusModeButton;
        BitmapButton optionsButton;
        BitmapButton dataButton;

        public MainMenu() : base(null){
            // Sets previousMenu to a title menu created with false.
            previousMenu = new TitleMenu(false);

            // The first button sits at (75, 25), and each following one is offset by (5, 40): (80,
            // 65), then (85, 105).
            var v = new Microsoft.Xna.Framework.Point(75, 25);

            var separation = new Microsoft.Xna.Framework.Point(5, 40);

            var buttonTex = DalnoToMinigame._game.textures["selectable_back"];

            // Each lambda forwards the pressed button to the handler of the same name on this
            // menu.
            versusModeButton = new BitmapButton("VS. Mode", v, (TextMenuButton mb) => {
                VersusMode(mb); },
                buttonTex);

            v += separation;

            optionsButton = new BitmapButton("Options", v, (TextMenuButton mb) => {
                Options(mb); },
                buttonTex);

            v += separation;

            dataButton = new BitmapButton("Data", v, (TextMenuButton mb) => {
                Data(mb); },
                buttonTex);

            buttons.Add(versusModeButton);
            buttons.Add(optionsButton);
            buttons.Add(dataButton);
        }

        public void OnePlayerMode(TextMenuButton mb) {
        }

        public void VersusMode(TextMenuButton mb) {
        }

        public void Options(TextMenuButton mb) {
        }

        public void Data(TextMenuButton mb) {
        }
    }
}
