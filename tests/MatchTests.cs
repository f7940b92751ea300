/*
 * Runs whole matches through the debug menu and the host stub. StartDebugMatch sets the menu's
 * choice buttons by their private field names, presses Play, steps until the level holds every
 * fighter and then waits out the countdown. The tests here, and in the sprite and stage test
 * classes, build on it and on StartMatchWithEverySpawner. Each test then moves keys, positions or
 * counters, advances frames with Program.Step or Host.StepUntil, and asserts on players, entities
 * or the current menu. Level._level is read as the current level, so each new match replaces
 * whatever an earlier one left there.
 */
using System.Linq;
using HostStub;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using Xunit;

namespace CFighters.Tests
{
    public class MatchTests
    {
        /// <summary>Opens the debug menu and starts a match through its Play button.</summary>
        internal static Level StartDebugMatch(string map, string mode, params string[] fighters)
        {
            DebugMenu menu = StartTests.OpenDebugMenu();
            Host.Field<Menu.TextChoiceButton>(menu, "levelSelect").SetChoice(map);
            Host.Field<Menu.TextChoiceButton>(menu, "gameMode").SetChoice(mode);
            Host.Field<Menu.TextChoiceButton>(menu, "stockCount").SetChoice("1");
            Host.Field<Menu.TextChoiceButton>(menu, "characterCount").SetChoice(fighters.Length.ToString());
            // fighters[0] goes to the human picker and the rest to the CPU pickers in order, so a
            // fifth fighter would index past this array.
            string[] pickers = { "characterSelect", "CPUcharacterSelect1", "CPUcharacterSelect2", "CPUcharacterSelect3" };
            for (int i = 0; i < fighters.Length; i++)
                Host.Field<Menu.TextChoiceButton>(menu, pickers[i]).SetChoice(fighters[i]);
            menu.StartGame(null);
            Host.StepUntil(() => Level._level != null && Level._level.GetAllPlayers().Length == fighters.Length);
            // The countdown locks input for its first seconds.
            Program.Step(300);
            return Level._level;
        }

        [Fact]
        public void DebugPlayStartsAMatchWhereTheFirstPlayerRunsOnKeys()
        {
            // Holding Right for 30 frames must carry P1 more than 20 units, and SetKeys() with no
            // keys releases it so later steps see no input.
            Player p1 = StartDebugMatch("meadow", "Infinite", "beebz", "dalno").GetAllPlayers()[0];
            float x = p1.position.X;
            Program.SetKeys(Keys.Right);
            Program.Step(30);
            Program.SetKeys();
            Assert.True(p1.position.X > x + 20, $"P1 stayed at {p1.position.X} (was {x})");
        }

        [Fact]
        public void CpuWalksToItsTargetAndItsAttacksLand()
        {
            Player[] players = StartDebugMatch("beebzv01", "Infinite", "beebz", "dalno").GetAllPlayers();
            float gap = System.Math.Abs(players[1].position.X - players[0].position.X);
            // Player 0 gets no input here, so any damage it takes within 1200 frames comes from
            // the CPU, which must also have closed the starting gap.
            Host.StepUntil(() => players[0].Damage > 0, 1200);
            Assert.True(System.Math.Abs(players[1].position.X - players[0].position.X) < gap);
        }

        [Fact]
        public void CpuKnockedOffTheStageJumpsBackOntoIt()
        {
            Level level = StartDebugMatch("_hidden_tutorial", "Infinite", "dalno", "beebz");
            Player cpu = level.GetAllPlayers()[1];
            // The platform the CPU last stood on after spawning is taken as the main stage.
            Platform main = cpu.lastStoodOnPlatform;
            Rectangle stage = main.GetHitboxGlobal();
            // This puts the CPU 60 units past the stage's right edge and 40 below its top, with
            // its motion cleared, so it must recover on its own.
            cpu.position = new Vector2(stage.Right + 60, stage.Top + 40);
            cpu.velocity = Vector2.Zero;
            // Recovery means being back on the same platform, standing, with its collider's bottom
            // no more than one unit below the top, all within 900 frames.
            Host.StepUntil(() => cpu.lastStoodOnPlatform == main && cpu.GetColliderGlobal().Bottom <= stage.Top + 1 && cpu.GetState() == Player.PlayerStates.Standing, 900);
            Assert.Equal(0, cpu.GetTimesKnockedOut());
        }

        [Fact]
        public void ParticlesEndWhenTheirAnimationDoes()
        {
            Level level = StartDebugMatch("meadow", "Infinite", "beebz", "dalno");
            level.SpawnParticle(level.GetAllPlayers()[0], "HitSmall", 32, 32, new Point(600, 400));
            Program.Step();
            // The last particle in the list is the one just spawned, and 180 frames later it must
            // be gone.
            Particle spark = level._entities.OfType<Particle>().Last();
            Program.Step(180);
            Assert.DoesNotContain(spark, level._entities);
        }

        [Fact]
        public void KnockoutCreditGoesToTheLastAttackerOnlyWithinTheLimit()
        {
            Player[] players = StartDebugMatch("meadow", "Infinite", "beebz", "dalno").GetAllPlayers();
            Player attacker = players[0], victim = players[1];

            victim.player_last_attacked_by = attacker;
            // A time of -1 counts as within the credit limit, so the boundary hit credits the
            // attacker.
            victim.time_since_last_attacked = -1;
            victim.HitLevelBoundry();
            Assert.Equal(1, attacker.GetKnockoutsMade());
            // This waits until the victim has respawned and is no longer locked from dying, so
            // that the second boundary hit can count as a new knockout.
            Host.StepUntil(() => !Host.Field<bool>(victim, "lockedFromDying") && victim.GetState() == Player.PlayerStates.Standing, 900);

            victim.player_last_attacked_by = attacker;
            // One past the limit, the attacker's count must stay at 1, and the knockout counts as
            // the victim's self-destruct instead.
            victim.time_since_last_attacked = -(victim.LAST_ATTACK_KO_CREDIT_LIMIT + 1);
            victim.HitLevelBoundry();
            Assert.Equal(1, attacker.GetKnockoutsMade());
            Assert.Equal(1, victim.SelfDestructs);
        }

        /// <summary>Starts a debug match on meadow and has each of its spawners spawn once.</summary>
        internal static Level StartMatchWithEverySpawner()
        {
            Level level = StartDebugMatch("meadow", "Infinite", "beebz", "dalno");
            foreach (Level.EntitySpawner spawner in level.GetEntitySpawners())
                spawner.ForceSpawn();
            // Two frames let the forced spawns appear in level._entities before callers inspect
            // it.
            Program.Step(2);
            return level;
        }

        [Fact]
        public void MapHazardsAndNpcsSpawnFromTheirSpawners()
        {
            Level level = StartMatchWithEverySpawner();
            Assert.Contains(level._entities, e => e is Projectile);
            Assert.Contains(level._entities, e => e is ObsaRel.NPC);
        }

        [Fact]
        public void SecondMatchTakesHitAndHurtBoxesFromTheCache()
        {
            Player first = StartDebugMatch("meadow", "Infinite", "beebz", "dalno").GetAllPlayers()[0];
            // The second match of the same fighters must yield box lists equal to the first. The
            // NotEqual check below makes sure hitboxes and hurtboxes are not the same list of
            // rectangles.
            Player second = StartDebugMatch("meadow", "Infinite", "beebz", "dalno").GetAllPlayers()[0];
            Assert.Equal(DalnoToMinigame.RectanglesToString(first.hurtboxes), DalnoToMinigame.RectanglesToString(second.hurtboxes));
            Assert.Equal(DalnoToMinigame.RectanglesToString(first.hitboxes), DalnoToMinigame.RectanglesToString(second.hitboxes));
            Assert.NotEqual(DalnoToMinigame.RectanglesToString(second.hitboxes), DalnoToMinigame.RectanglesToString(second.hurtboxes));
        }

        /// <summary>Once the stock match has ended, opens the results' details and leaves them with Start.</summary>
        internal static void LeaveResults()
        {
            Host.StepUntil(() => Host.CurrentMenu is MatchResults, 900);
            MatchResults results = (MatchResults)Host.CurrentMenu;
            // The first StartBehavior opens the details. Once their menu effects finish, the
            // second one leaves the results.
            results.StartBehavior();
            Host.StepUntil(() => results.AreMenuItemsEffectsDone(), 600);
            results.StartBehavior();
        }

        [Fact]
        public void DebugMatchResultsLeadBackToTheDebugMenu()
        {
            Level level = StartDebugMatch("meadow", "Stock", "beebz", "dalno");
            // With stock at 1, a single boundary hit on the CPU ends the Stock match.
            level.GetAllPlayers()[1].HitLevelBoundry();
            LeaveResults();
            Host.StepUntil(() => Host.CurrentMenu is DebugMenu);
        }
    }
}
