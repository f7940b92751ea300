/*
 * Changes one of the mod's asset files on disk for the length of a single test, then starts a
 * match to check how stages are built from the changed map, tileset or metadata. It also covers an
 * NPC's knockout particle and the event command that starts a match. WithChangedAsset always
 * writes the original text back, even when the body throws. The event test adds and then removes
 * its own script in the current location's event data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HostStub;
using Microsoft.Xna.Framework;
using ObsaRel;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace CFighters.Tests
{
    /// <summary>Stages built from their map data, their NPCs, and the event's match call.</summary>
    public class StageTests
    {
        /// <summary>Runs the body with a file of the mod's data changed as given, then puts it back.</summary>
        private static void WithChangedAsset(string path, Func<string, string> change, Action body)
        {
            // The assets are the copies under the test output directory, not the source tree.
            string file = Path.Combine(AppContext.BaseDirectory, "assets", path);
            string original = File.ReadAllText(file);
            File.WriteAllText(file, change(original));
            try { body(); }
            finally { File.WriteAllText(file, original); }
        }

        [Fact]
        public void PlayersBeyondTheSpawnPointsKeepTheirFighters()
        {
            // A map with three spawn points: the fourth player shares the first point.
            WithChangedAsset(Path.Combine("maps", "meadow", "meadow.tmx"),
                tmx => Regex.Replace(tmx, "\\s*<object id=\"4\" name=\"SpawnPoint\".*?</object>", "", RegexOptions.Singleline),
                () =>
                {
                    string[] fighters = { "beebz", "dalno", "cherry", "dalno" };
                    Level level = MatchTests.StartDebugMatch("meadow", "Infinite", fighters);
                    // All four players must keep their fighters in order, even though only three
                    // spawn points remain.
                    Assert.Equal(fighters, level.GetAllPlayers().Select(p => p.charactername));
                });
        }

        [Fact]
        public void StageWithNoMusicTrackListedStartsWithoutMusic()
        {
            WithChangedAsset(Path.Combine("maps", "meadow", "metadata.json"),
                json => Regex.Replace(json, "\"MusicTrack\": \"[^\"]*\"", "\"MusicTrack\": \",\""),
                () => Assert.Null(MatchTests.StartDebugMatch("meadow", "Infinite", "beebz", "dalno").levelMusic));
        }

        [Fact]
        public void TileWithPropertiesButNoAnimationIsDrawn()
        {
            // Tiled writes a <tile> node for a tile given properties; meadow's layers use tile 0.
            WithChangedAsset(Path.Combine("maps", "meadow", "meadow.tsx"),
                tsx => tsx.Replace("</tileset>", " <tile id=\"0\">\n  <properties>\n   <property name=\"kind\" value=\"grass\"/>\n  </properties>\n </tile>\n</tileset>"),
                () =>
                {
                    MatchTests.StartDebugMatch("meadow", "Infinite", "beebz", "dalno");
                    Assert.NotNull(Host.Minigame);
                });
        }

        [Fact]
        public void KnockedOutNpcOwnsItsOnStartParticle()
        {
            Level level = MatchTests.StartMatchWithEverySpawner();
            ObsaRel.NPC wasp = level._entities.OfType<ObsaRel.NPC>().First();
            // The wasp's _OutOfHealth state starts with SpawnParticle(HitBig).
            Host.StepUntil(() => wasp.ApplyAttack(100, Vector2.Zero, level.GetAllPlayers()[0]));
            Host.StepUntil(() => level._entities.OfType<Particle>().Any(p => p.name == "HitBig"));
            // The particle's private parent field must be the wasp, not the player who attacked
            // it.
            Assert.Same(wasp, Host.Field<Entity>(level._entities.OfType<Particle>().Last(p => p.name == "HitBig"), "parent"));
        }

        [Fact]
        public void MatchCallWithABadTimeOrStockIsLoggedAndSkipped()
        {
            Host.Run("");
            const string id = "badnumbers";
            // The script's commands are split by '/'. The two match calls carry unreadable -time
            // and -stock values before a speak and an end.
            Game1.currentLocation.eventData[id] = "StartCFighters duel -time soon beebz/StartCFighters duel -stock many beebz/speak Dalno \"Both match calls were skipped.\"/end";
            try
            {
                Host.Run("event " + id);
                Host.StepUntil(() => Game1.activeClickableMenu is DialogueBox, 60);
                Assert.Null(Game1.currentMinigame);
                // Command index 2 is the speak, which shows both match calls were passed over
                // without a minigame starting.
                Assert.Equal(2, Game1.currentLocation.currentEvent.currentCommand);
                // This closes the dialogue box before the event data is removed.
                Game1.pressActionButton(default, default, default);
            }
            finally { Game1.currentLocation.eventData.Remove(id); }
        }
    }
}
