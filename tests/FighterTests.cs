/*
 * Checks, through a two-fighter Stamina match on beebzv01, that a fighter whose stamina is knocked
 * out by an attack and who then leaves the stage is counted once: one knockout for the attacker
 * and one for itself.
 */
using HostStub;
using Microsoft.Xna.Framework;
using ObsaRel;
using Xunit;

namespace CFighters.Tests
{
    public class FighterTests
    {
        [Fact]
        public void StaminaKnockoutIsCountedOnceWhenTheFighterThenLeavesTheStage()
        {
            // Started without waiting out the countdown, before the CPU can reach anyone.
            DebugMenu menu = StartTests.OpenDebugMenu();
            Host.Field<Menu.TextChoiceButton>(menu, "levelSelect").SetChoice("beebzv01");
            Host.Field<Menu.TextChoiceButton>(menu, "gameMode").SetChoice("Stamina");
            Host.Field<Menu.TextChoiceButton>(menu, "characterCount").SetChoice("2");
            menu.StartGame(null);
            Host.StepUntil(() => Level._level != null && Level._level.GetAllPlayers().Length == 2);
            Program.Step(10);
            Player attacker = Level._level.GetAllPlayers()[0], victim = Level._level.GetAllPlayers()[1];

            // The test expects an attack worth the victim's own GetDamage() value to knock it out
            // at once, so ApplyAttack returns true and the attacker is credited.
            Assert.True(victim.ApplyAttack(victim.GetDamage(), new Vector2(0, -3), attacker));
            Assert.Equal(1, attacker.GetKnockoutsMade());
            // (600, 900) is taken to lie past the level's bounds, and waiting up to 600 frames for
            // Respawning gives any second knockout time to be counted before the counts are
            // checked again.
            victim.position = new Vector2(600, 900);
            Host.StepUntil(() => victim.GetState() == Player.PlayerStates.Respawning, 600);
            Assert.Equal(1, attacker.GetKnockoutsMade());
            Assert.Equal(1, victim.GetTimesKnockedOut());
        }
    }
}
