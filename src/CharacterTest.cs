/*
 * Debug menu with no previous menu that lists every player character in one text choice button and
 * draws itself in the debug style.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Netcode;
using System.Linq;
using static ObsaRel.Menu;

namespace ObsaRel
{
    internal class CharacterTest : Menu
    {
      
        private TextChoiceButton characterSelect;
        public CharacterTest() : base(null)
        {
            

            this.characterSelect = new TextChoiceButton("Character", Point.Zero);
            // Choices come from the game's playerCharacters list in its order.
            this.characterSelect.AddChoices(CunnyFightingGame._game.playerCharacters.ToArray());
            this.buttons.Add(this.characterSelect);
        }

        public override void Draw(SpriteBatch b)
        {
            this.DrawDebugStyle(b);
        }
    }
}
