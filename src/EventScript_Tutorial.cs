/*
 * Implements the game's custom event script interface with empty bodies: the constructor ignores
 * its arguments, and both draw methods draw nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using StardewValley;
using StardewValley.Extensions;
using StardewValley.Monsters;
using StardewValley.Locations;
using StardewValley.Delegates;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using StardewValley.Buildings;
using StardewValley.BellsAndWhistles;
using StardewValley.Network;
using StardewModdingAPI;
using StardewValley.Menus;
using xTile.Layers;
using StardewValley.Quests;
using Microsoft.Xna.Framework.Audio;
using StardewValley.Tools;

namespace ObsaRel
{
    class EventScript_Tutorial : StardewValley.ICustomEventScript
    {
        public EventScript_Tutorial(Vector2 onScreenCenterPosition, StardewValley.Event e)
        {

        }
        public void draw(SpriteBatch b)
        {

        }

        public void drawAboveAlwaysFront(SpriteBatch b)
        {

        }

        /// <summary>
        /// Returns false on every call and changes no state.
        /// </summary>
        public bool update(GameTime time, StardewValley.Event e)
        {
            return false;
        }

    }
}
