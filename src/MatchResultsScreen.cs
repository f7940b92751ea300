/*
 * Builds a plain text results menu with one line per player in the order given, showing rank,
 * player number, character, remaining stamina or stock, and KO figures. A single Continue button
 * resets the game, and the menu is drawn with DrawDebugStyle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace ObsaRel
{
    class MatchResultsScreen : Menu
    {
        private TextMenuButton continueButton;

        public MatchResultsScreen(List<Player> participantsSorted, bool noContest, Level.GameModes gameMode) : base(null)
        {
            // A no-contest result adds a header line and drops the rank prefix from every player
            // line.
            if (noContest)
            {
                TextLabel label = new TextLabel("NO CONTEST", new Point(0));
                labels.Add(label);
            }


            // Rank starts at 1 and rises once per player, so the list order is the ranking shown.
            int tempRank = 1;
            foreach (Player p in participantsSorted)
            {
                // Display results
                string t = "";
                
                if (!noContest)
                {
                    t += $"#{tempRank} - ";
                }

                t += $"Player {p.playerNumber} | Name: {p.charactername} ";


                // Modes other than Stamina and Stock show neither figure.
                if (gameMode == Level.GameModes.Stamina)
                {
                    t += $"Stamina Left {p.GetDamage()} | ";
                }
                else if (gameMode == Level.GameModes.Stock)
                {
                    t += $"Stock Left {p.LivesLeft} | ";
                }
                // The line ends like "KOs 3 (+4, -1)": score, then knockouts made, then times
                // knocked out.
                t += $"KOs {p.GetKOScore()} (+{p.GetKnockoutsMade()}, -{p.GetTimesKnockedOut()})";


                tempRank++;
                TextLabel label = new TextLabel(t, new Point(0));
                labels.Add(label);
            }

            continueButton = new TextMenuButton("Continue...", Point.Zero, delegate (TextMenuButton mb) { Continue(mb); });
            buttons.Add(continueButton);
        }

        public void Continue(TextMenuButton mb)
        {
            CunnyFightingGame._game.reset();
        }

        public override void Draw(SpriteBatch b)
        {
            DrawDebugStyle(b);
        }
    }
}
