/*
 * Drives one computer-controlled fighter in a platform minigame as an Active.Core task: each Step
 * reads the level, the players and projectiles, then presses or releases buttons on the fighter's
 * virtualInput. Sub-behaviours are chained with && and ||, so forced recovery, staying on stage
 * and dodging come first, and one that reports cont ends the step before attacking, evading or
 * roaming get a turn. State carries between steps in fields: the chosen target and its last
 * platform, a chosen empty platform, and many countdowns that the caller advances by setting
 * delta_time before each Step. The constructor finds the leftmost, rightmost and lowest safe
 * platforms once, and the stage-bounds, targeting and recovery checks measure against them.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewModdingAPI;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Active.Core;
using static Active.Core.status;
using static ObsaRel.DalnoToMinigame;
using System.Linq;
using System;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Menus;

namespace ObsaRel
{
	class CPUBehavior : Active.Core.Task
	{
		/// <summary>
		/// The fighter this task controls; every press goes to its virtualInput and every distance
		/// is measured from its hitbox.
		/// </summary>
		Player thiscpu;
		Level level;
		/// <summary>
		/// Player being chased. FindTarget re-picks it at the start of each Step when needed, and
		/// Shield overwrites it with whoever it is shielding from.
		/// </summary>
		Player target;
		/// <summary>
		/// Nearest NPC, stored by FindTarget only when no player can be targeted.
		/// </summary>
		NPC targetNpc;

		/// <summary>
		/// Extreme safe platforms found once in the constructor, skipping death zones and dangerous
		/// ones. StayWithinStage, FindTarget and MakeObviousAttack read them without a null check,
		/// so the level is expected to offer at least one such platform.
		/// </summary>
		Platform leftmostPlatform;
		Platform rightmostPlatform;
		Platform lowestPlatform;
		/// <summary>
		/// Platform the target last stood on, refreshed by FindTarget each step;
		/// GetOnTargetPlatform walks there when attacking does not apply.
		/// </summary>
		Platform finalTargetPlatform;
		/// <summary>
		/// Platform picked by GetOnEmptyPlatform. It is kept until Idle finishes, or replaced when
		/// another player occupies it or BeEvasive re-picks.
		/// </summary>
		Platform emptyTargetPlatform;
		Platform intermediateTargetPlatform;
		/// <summary>
		/// Landing choice for recovery. StayWithinStage recomputes it every step, but
		/// GetSafePlatformToLandFromRecovery returns it unchanged while the fighter is in a
		/// Recovery state.
		/// </summary>
		Platform lastSafePlat;

		public Player GetTarget()
		{
			return target;
		}

		/// <summary>
		/// Static, so every CPU instance draws from the same sequence.
		/// </summary>
		static Random rnd = new Random();

		/// <summary>
		/// Countdowns reduced by delta_time. Each is re-rolled from its MIN/MAX pair below, either
		/// when it runs out or when Idle finishes.
		/// </summary>
		float approachTimer = 0;
		float evadeTimer = 0;
		float idleTimer = 0;
		float forcedActionTimer = 0;
		float targetTimer = 0;
		float goSomewhereRandomTimer = 0;

		/// <summary>
		/// Re-rolled to a value from 5 to 25 in the constructor and again at the end of every
		/// FindTarget call that returns a target.
		/// </summary>
		int DAMAGE_DIFFERENCE_NOTICE = 30;


		/// <summary>
		/// Time elapsed since the previous Step, assigned by the caller before Step runs. Every
		/// countdown here subtracts it, so leaving it at 0 freezes them all.
		/// </summary>
		public float delta_time = 0;
		int HIGH_DAMAGE = 100;
		int VERY_HIGH_DAMAGE = 100;
		/// <summary>
		/// Horizontal gap in pixels beyond which GetOnPlatform only walks toward a platform instead
		/// of also jumping.
		/// </summary>
		int FAR_RANGE = 25;
		float APPROACH_EVADE_MIN = 0.7f;
		float APPROACH_EVADE_MAX = 7f;
		float SOMEWHERE_RANDOM_MIN = 3;
		float SOMEWHERE_RANDOM_MAX = 7;
		float FORCED_ACTION_MIN = 0.2f;
		float FORCED_ACTION_MAX = 0.7f;
		float TARGET_MIN_TIME = 5;
		float TARGET_MAX_TIME = 15;
		int DAMAGE_DIFFERENCE_NOTICE_MIN = 5;
		int DAMAGE_DIFFERENCE_NOTICE_MAX = 25;
		int HIGH_DAMAGE_MIN = 65;
		int HIGH_DAMAGE_MAX = 130;
		/// <summary>
		/// Pixels of height one remaining jump is assumed to gain. Reach is this times jumpsLeft,
		/// for example 224 with two jumps left.
		/// </summary>
		int DISTANCE_GAINED_PER_JUMP = 112;
		float BE_EVASIVE_TIMER_MIN = 1;
		float BE_EVASIVE_TIMER_MAX = 4;
		float BE_EVASIVE_COOLDOWN_MIN = 15;
		float BE_EVASIVE_COOLDOWN_MAX = 25; 


		/// <summary>
		/// True between the two halves of an obvious attack. The first half presses obviousAttack;
		/// the next step releases the same buttons.
		/// </summary>
		bool initiatingObviousAttack = false;
		List<MinigameButtons> obviousAttack = new List<MinigameButtons>() { MinigameButtons.A };

		public string logstring = "";
		public List<string> logstrings = new List<string>();

		/// <summary>
		/// beEvasiveTimer is the length of the current evasive window, and beEvasiveCooldown is the
		/// wait before another window can open.
		/// </summary>
		float beEvasiveTimer = 0;
		float beEvasiveCooldown = 0;
		/// <summary>
		/// Minimum delay between direction presses made through PressOnlyIfCool; it is ticked down
		/// in FindTarget.
		/// </summary>
		float turnCooldown = 0;
		float dodgeRollCooldown = 0;
		/// <summary>
		/// Remaining shield time. While it is above zero, DoForcedAction sends every step to
		/// Shield.
		/// </summary>
		float timeToSpendInSheild = 0;
		float airDodgeCooldown = 0;
		/// <summary>
		/// Getaway choice for the current threat. It stays null until a threat is seen, then stays
		/// fixed as shield or move away until a step finds no threat.
		/// </summary>
		bool? getawayStrategyIsShield = null;
		float getawayWithShieldCooldown = 0;
		public bool tutorialMode = false;
		/// <summary>
		/// Set on the first tutorial step with unlocked input; RunToStartingPoint walks back to it.
		/// </summary>
		public Vector2? startLocation = null;
		float tutorialRandomJumpTimer = rndf(0.5f, 2);

		/// <summary>
		/// Rolls this instance's own timers and damage thresholds, so separate CPUs differ
		/// slightly, then scans the level's platforms once.
		/// </summary>
		public CPUBehavior(Player player, Level level, bool tutorialMode = false)
		{
			thiscpu = player;
			this.level = level;
			intermediateTargetPlatform = null;
			finalTargetPlatform = null;
			lowestPlatform = null;

			this.tutorialMode = tutorialMode;

			approachTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX);
			evadeTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX);
			forcedActionTimer = rndf(FORCED_ACTION_MIN, FORCED_ACTION_MAX);
			idleTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX / 2);
			targetTimer = rndf(TARGET_MIN_TIME, TARGET_MAX_TIME);
			goSomewhereRandomTimer = rndf(SOMEWHERE_RANDOM_MIN, SOMEWHERE_RANDOM_MAX);
			initiatingObviousAttack = false;
			beEvasiveCooldown = rndf(BE_EVASIVE_COOLDOWN_MIN, BE_EVASIVE_COOLDOWN_MAX);
			// rnd.Next excludes its upper bound, so HIGH_DAMAGE lands in 65–129. VERY_HIGH_DAMAGE
			// adds a second such roll, giving 130–258.
			DAMAGE_DIFFERENCE_NOTICE = (int)Math.Round(rndf(DAMAGE_DIFFERENCE_NOTICE_MIN, DAMAGE_DIFFERENCE_NOTICE_MAX));
			HIGH_DAMAGE = rnd.Next(HIGH_DAMAGE_MIN, HIGH_DAMAGE_MAX);
			VERY_HIGH_DAMAGE = HIGH_DAMAGE + rnd.Next(HIGH_DAMAGE_MIN, HIGH_DAMAGE_MAX);


			foreach (var plat in level.GetPlatforms())
			{
				if (plat.IsDeathZone() || plat.IsDangerous())
				{
					continue;
				}
				// Leftmost is the platform with the smallest right edge, with ties going to the
				// lower one (larger Bottom). Rightmost mirrors this with the largest left edge.
				// Lowest has the largest Top, and the first one found wins a tie.
				Rectangle h = GetSpriteHitboxGlobal(plat);
				if (leftmostPlatform == null)
				{
					leftmostPlatform = plat;
				}
				else if (h.Right < GetSpriteHitboxGlobal(leftmostPlatform).Right)
				{
					leftmostPlatform = plat;
				}
				else if (h.Right == GetSpriteHitboxGlobal(leftmostPlatform).Right && h.Bottom > GetSpriteHitboxGlobal(leftmostPlatform).Bottom)
				{
					leftmostPlatform = plat;
				}
				if (rightmostPlatform == null)
				{
					rightmostPlatform = plat;
				}
				else if (h.Left > GetSpriteHitboxGlobal(rightmostPlatform).Left)
				{
					rightmostPlatform = plat;
				}
				else if (h.Left == GetSpriteHitboxGlobal(rightmostPlatform).Left && h.Bottom > GetSpriteHitboxGlobal(rightmostPlatform).Bottom)
				{
					rightmostPlatform = plat;
				}
				if (lowestPlatform == null)
				{
					lowestPlatform = plat;
				}
				else if (h.Top > GetSpriteHitboxGlobal(lowestPlatform).Top)
				{
					lowestPlatform = plat;
				}
			}
		}
		/// <summary>
		/// Returns the first passable platform that is above the fighter (negative dy), overlaps it
		/// horizontally (dx of 0) and is within jump reach, for example under 224 px with two jumps
		/// left. Returns null if there is none.
		/// </summary>
		public Platform GetPlatformAbove()
		{
			Platform platform_above = null;
			foreach (var plat in level.GetPlatforms())
			{
				Vector2 distToPlatform = GetDistanceToPlatform(plat);
				if (plat.IsPassable() && distToPlatform.Y < 0 && distToPlatform.X == 0 && Math.Abs(distToPlatform.Y) < DISTANCE_GAINED_PER_JUMP * thiscpu.jumpsLeft)
				{
					platform_above = plat;
					break;
				}
			}
			return platform_above;
		}


		public string getLogStr()
		{
			return logstring;
		}




		/// <summary>
		/// FindTarget runs first because it also ticks the cooldowns. Without a target, the fighter
		/// only survives and roams. With one, it also tries an obvious attack and an evasive
		/// window, then goes on the offensive; when that fails, it falls back to reaching the
		/// target's platform and roaming.
		/// </summary>
		public override status Step()
		{
			target = FindTarget();
			if (target == null)
			{
				return DoForcedAction() && StayWithinStage() && DodgeImminentAttacks() && Roam();
			}
			return DoForcedAction() && StayWithinStage() && DodgeImminentAttacks() && MakeObviousAttack() && Evade() && (BeOffensive() || GetOnTargetPlatform() && Roam());
		}
		/// <summary>
		/// Reports done without acting while the target is invincible, which also stops Step's
		/// fallback from running. Otherwise it closes in and attacks, and long-range attacks are
		/// tried only when that sequence fails.
		/// </summary>
		status BeOffensive()
		{
			if (!IsTargetUp()) return done();
			return Approach(true) && AttackCloseRange() || AttackLongRange();
		}
		/// <summary>
		/// Walks to a free platform, then idles there; once Idle finishes it clears the platform,
		/// so the next roam picks a new one.
		/// </summary>
		status Roam()
		{
			return GetOnEmptyPlatform(true) && Idle();
		}

		/// <summary>
		/// Handles states in which the CPU must act before anything else. It returns cont while
		/// collapsed, grabbing a ledge, shielding or in tutorial mode, which ends Step there.
		/// </summary>
		status DoForcedAction()
		{
			if (thiscpu.GetState() == Player.PlayerStates.Collapsed || thiscpu.GetState() == Player.PlayerStates.GrabbingLedge)
			{
				timeToSpendInSheild = 0;
				if (!thiscpu.InputLocked())
				{
					// The countdown runs only while input is free, and then A is pressed. The
					// timer is re-rolled only after the fighter leaves these states, so A keeps
					// being pressed each step until it gets up.
					forcedActionTimer -= delta_time;
					if (forcedActionTimer <= 0)
					{
						thiscpu.virtualInput.PressThisOnly(MinigameButtons.A);
						logstring += " DoForcedAction(done(Getting up)";
						return cont();
					}
					else
					{
						thiscpu.virtualInput.ClearVirtualHeldButtons();
						logstring += " DoForcedAction(cont(waiting for timer...)";
						return cont();
					}
				}
				else
				{
					thiscpu.virtualInput.ClearVirtualHeldButtons();
					logstring += " DoForcedAction(cont(input locked...)";
					return cont();
				}
			}
			else if (timeToSpendInSheild > 0)
			{
				// timeToSpendInSheild is ticked in FindTarget; this keeps the shield logic running
				// across steps until it reaches zero.
				return Shield(target);
			}
			else
			{
				forcedActionTimer = rndf(FORCED_ACTION_MIN, FORCED_ACTION_MAX);
				// Ticks even outside tutorial mode.
				tutorialRandomJumpTimer -= delta_time;
				if (tutorialMode)
				{
					if (!thiscpu.InputLocked() && startLocation == null)
						startLocation = thiscpu.position;
					// The trailing cont() stops a tutorial CPU from ever reporting done here, so
					// Step ends after this and the CPU only walks back to its start point and
					// hops.
					return RunToStartingPoint() && JumpRandomlyForTutorial() && cont();
				}
				return done();
			}
		}
		status AvoidTarget()
		{
			return !WithinCloseRange() && BeEvasive();
		}
		/// <summary>
		/// A null or invincible target counts as not attackable.
		/// </summary>
		bool IsTargetUp()
		{
			if (target == null) return false;
			if (target.IsInvincible()) return false;
			
			return true;
		}
		/// <summary>
		/// Probes a 10-px-tall strip the width of the collider, shifted 25 px in the facing
		/// direction, with its bottom at the collider's vertical middle. Returns the first solid,
		/// non-death-zone platform the strip touches, or null.
		/// </summary>
		Platform CheckForObstaclePlatform()
		{
			// check lil ahead of character for obstacle platform
			Rectangle checkExtension = thiscpu.GetColliderGlobal();
			int distAhead = 25;
			if (thiscpu.facingRight)
			{
				checkExtension.X += distAhead;
			}
			else
			{
				checkExtension.X -= distAhead;
			}
			checkExtension.Y += (checkExtension.Height / 2) - 10;
			checkExtension.Height = 10;
			foreach (Platform platform in level.GetPlatforms())
			{
				if (platform.IsDeathZone() || platform.IsPassable())
				{
					continue;
				}
				if (checkExtension.Intersects(platform.GetHitboxGlobal()))
				{
					return platform;
				}
			}
			return null;
		}
		/// <summary>
		/// Counts opposing players whose platformsUnder holds the platform, ignoring death-zone
		/// entries. The break counts each player at most once, even when it lists several
		/// platforms.
		/// </summary>
		int GetNumberOfPlayersOnPlatform(Platform platform_to_check, bool include_self = false)
		{
			Player[] otherPlayers = level.GetAllPlayersOfDifferentTeam(thiscpu);
			int numOtherPlayersOnPlatform = 0;
			for (int i = 0; i < otherPlayers.Length; i++)
			{
				if (otherPlayers[i].Equals(thiscpu) && !include_self) continue;
				foreach (Platform platform in otherPlayers[i].platformsUnder)
				{
					if (platform.IsDeathZone())
					{
						continue;
					}
					if (platform.Equals(platform_to_check))
					{
						numOtherPlayersOnPlatform++;
						break;
					}
				}
			}
			return numOtherPlayersOnPlatform;
		}
		/// <summary>
		/// Among standable, non-dangerous platforms, picks a random one with no opposing players.
		/// For example, counts [2,0,1,0] pick platform 1 or 3. With counts [2,1,1] it returns
		/// platform 1, the least-occupied, or null when returnLeastIfNoneEmpty is false.
		/// </summary>
		Platform GetEmptyPlatform(bool returnLeastIfNoneEmpty = true)
		{
			Platform[] platforms = level.GetStandablePlatforms();
			List<Platform> emptyPlatforms = new List<Platform>();

			Platform platformWithLeastPlayers = null;
			int leastPlayers = 9999;

			for (int i = 0; i < platforms.Length; i++)
			{
				if (platforms[i].IsDangerous())
				{
					continue;
				}
				int numPlayers = GetNumberOfPlayersOnPlatform(platforms[i]);
				if (numPlayers == 0)
					emptyPlatforms.Add(platforms[i]);
				// The strict comparison keeps the first platform found among equally occupied
				// ones.
				if (platformWithLeastPlayers == null || leastPlayers > numPlayers)
				{
					platformWithLeastPlayers = platforms[i];
					leastPlayers = numPlayers;
				}
			}
			if (emptyPlatforms.Count > 0)
			{
				return emptyPlatforms[rnd.Next(0, emptyPlatforms.Count)];
			}
			if (returnLeastIfNoneEmpty) return platformWithLeastPlayers;
			else return null;
		}

		/// <summary>
		/// The timer gates only unforced calls.
		/// </summary>
		status GetOnEmptyPlatform(bool forced = false)
		{
			goSomewhereRandomTimer -= delta_time;
			if (!forced && goSomewhereRandomTimer > 0)
			{
				logstring += " GetOnEmptyPlatform(fail)";
				return fail();
			}
			// A fresh pick also clears finalTargetPlatform.
			if (emptyTargetPlatform == null)
			{
				finalTargetPlatform = null;
				emptyTargetPlatform = GetEmptyPlatform();
			}
			else if (!thiscpu.platformsUnder.Contains(emptyTargetPlatform) && GetNumberOfPlayersOnPlatform(emptyTargetPlatform) > 0)
			{
				var possemptyplatform = GetEmptyPlatform(false);
				if (possemptyplatform != null)
					emptyTargetPlatform = possemptyplatform;
			}
			logstring += " GetOnEmptyPlatform()";
			return GetOnPlatform(emptyTargetPlatform);
		}
		/// <summary>
		/// Presses Up once each time the countdown expires, re-rolling it to 0.5–2, and reports
		/// cont in between.
		/// </summary>
		status JumpRandomlyForTutorial()
		{
			if (tutorialRandomJumpTimer <= 0)
			{
				tutorialRandomJumpTimer = rndf(0.5f, 2);
				thiscpu.virtualInput.Press(MinigameButtons.Up);
				return done();
			}
			return cont();
		}
		status RunToStartingPoint()
		{
			if (startLocation == null)
			{
				return done();
			}
			else
			{
				// Within 15 px either side of the start it counts as arrived and stops pressing
				// directions.
				float margin = 15;
				if (thiscpu.position.X < startLocation.Value.X - margin)
				{
					PressOnlyIfCool(MinigameButtons.Right);
					return cont();
				}
				else if (thiscpu.position.X > startLocation.Value.X + margin)
				{
					PressOnlyIfCool(MinigameButtons.Left);
					return cont();
				}
				return done();
			}
		}
		/// <summary>
		/// Drops the press entirely while turnCooldown is running, then restarts the cooldown, so
		/// direction presses are spaced out over time.
		/// </summary>
		void PressOnlyIfCool(MinigameButtons button)
		{
			if (turnCooldown > 0) return;
			thiscpu.virtualInput.PressThisOnly(button);
			turnCooldown = Helper.RandomFloat(0.1f, 0.2f) ;
			turnCooldown += Helper.RandomFloat(0.1f, 0.1f) / 2f;
		}
		/// <summary>
		/// Steers toward a platform by cases checked in order: the platform is below the fighter,
		/// far away sideways, near and reachable by jumping, the fighter is above it, or the
		/// fighter is inside a passable one. It returns done when the fighter is on the platform,
		/// when none is given, or when no case fits; otherwise it returns cont.
		/// </summary>
		status GetOnPlatform(Platform platform)
		{
			if (platform != null && thiscpu.platformsUnder.Contains(platform))
			{
				thiscpu.virtualInput.ClearVirtualHeldButtons();
				logstring += " GetOnTargetPlatform(done(On finalTargetPlatform)";
				return done();
			}
			if (platform != null)
			{
				Vector2 dist_to_platform = GetDistanceToPlatform(platform);
				bool can_fall_through = true;
				// can_fall_through is false only for a solid platform whose bottom reaches below
				// the fighter's top edge.
				if (!platform.IsPassable() && platform.GetHitboxGlobal().Bottom > thiscpu.GetColliderGlobal().Top) can_fall_through = false;
				Vector2 thiscpu_pos = thiscpu.GetGlobalHitboxCenterPos();
				Rectangle platform_hitbox = platform.GetHitboxGlobal();
				// The platform is below and the fighter's center is within its horizontal span, so
				// the fighter has to drop onto it.
				if (dist_to_platform.Y > 0 && thiscpu_pos.X >= platform_hitbox.Left && thiscpu_pos.X <= platform_hitbox.Right)
				{
					// When the fighter stood last on a passable platform it drops through with
					// Down. Otherwise it walks off an edge, toward the target's side when there is
					// a target, or else toward the platform's center. GetDistance(target).X < 0
					// means the fighter is left of the target, so it presses Right.
					if (thiscpu.lastStoodOnPlatform != null && thiscpu.lastStoodOnPlatform.IsPassable())
					{
						// Down is cleared once it has been held for 1/30, so it is tapped again
						// and again rather than held.
						if (!IsButtonJammed(MinigameButtons.Down, 1f / 30f))
							thiscpu.virtualInput.PressThisOnly(MinigameButtons.Down);
						else
							thiscpu.virtualInput.ClearThisOnly(MinigameButtons.Down);
						logstring += " GetOnTargetPlatform(done(Above, fall through)";
					}
					else if (target != null && GetDistance(target).X < 0)
					{
						PressOnlyIfCool(MinigameButtons.Right);
						logstring += " GetOnTargetPlatform(done(Above, approach from left)";
					}
					else if (target != null && GetDistance(target).X > 0)
					{
						PressOnlyIfCool(MinigameButtons.Left);
						logstring += " GetOnTargetPlatform(done(Above, approach from right)";
					}
					else if (platform.GetGlobalHitboxCenterPos().X > thiscpu.GetGlobalHitboxCenterPos().X)
					{
						PressOnlyIfCool(MinigameButtons.Right);
						logstring += " GetOnTargetPlatform(done(Above, approach from left)";
					}
					else
					{
						PressOnlyIfCool(MinigameButtons.Left);
						logstring += " GetOnTargetPlatform(done(Above, approach from right)";
					}
				}
				else if (Math.Abs(dist_to_platform.X) > FAR_RANGE)
				{
					if (dist_to_platform.X > 0)
					{
						PressOnlyIfCool(MinigameButtons.Right);
						logstring += " GetOnTargetPlatform(done(Far, approach from left)";
					}
					else
					{
						PressOnlyIfCool(MinigameButtons.Left);
						logstring += " GetOnTargetPlatform(done(Far, approach from right)";
					}
					Platform obstacle_check = CheckForObstaclePlatform();
					if (obstacle_check != null)
					{
						GoUp();
					}
				}
				else if ( (can_fall_through || thiscpu.GetHitboxGlobal().Top < platform.GetHitboxGlobal().Bottom) && Math.Abs(dist_to_platform.Y) < DISTANCE_GAINED_PER_JUMP * thiscpu.jumpsLeft)
				{
					// Near case: within 25 px sideways and within jump reach vertically, so it
					// walks toward the platform and jumps. With dx of 0 it steers by the
					// platform's center.
					if (dist_to_platform.X > 0)
					{
						PressOnlyIfCool(MinigameButtons.Right);
						GoUp();
						logstring += " GetOnTargetPlatform(done(Near, approach from left/jump)";
					}
					else if (dist_to_platform.X < 0)
					{
						PressOnlyIfCool(MinigameButtons.Left);
						GoUp();
						logstring += " GetOnTargetPlatform(done(Near, approach from left/jump)";
					}
					else if (platform.GetGlobalHitboxCenterPos().X > thiscpu.GetGlobalHitboxCenterPos().X)
					{
						PressOnlyIfCool(MinigameButtons.Right);
						GoUp();
						logstring += " GetOnTargetPlatform(done(Near, approach from left/jump)";
					}
					else
					{
						PressOnlyIfCool(MinigameButtons.Left);
						GoUp();
						logstring += " GetOnTargetPlatform(done(Near, approach from left/jump)";
					}
				}
				else if (can_fall_through && dist_to_platform.Y < 0 && dist_to_platform.X == 0 && Math.Abs(dist_to_platform.Y) < DISTANCE_GAINED_PER_JUMP * thiscpu.jumpsLeft)
				{
					thiscpu.virtualInput.ClearVirtualHeldButtons();
					GoUp();
					logstring += " GetOnTargetPlatform(done(Under and passable, jump)";
				}
				else if (dist_to_platform.X >= 0 && thiscpu.GetHitboxGlobal().Bottom < platform_hitbox.Top)
				{
					// The fighter is entirely above the platform's top, so it only drifts sideways
					// toward it while falling.
					logstring += " GetOnTargetPlatform(done(Above from left)";
					PressOnlyIfCool(MinigameButtons.Right);
				}
				else if (dist_to_platform.X < 0 && thiscpu.GetHitboxGlobal().Bottom < platform_hitbox.Top)
				{
					logstring += " GetOnTargetPlatform(done(Above from right)";
					PressOnlyIfCool(MinigameButtons.Left);
				}
				else if (thiscpu.GetHitboxGlobal().Intersects(platform_hitbox) && platform.IsPassable()) //in passable platform
				{
					// Inside a passable platform it heads for the center and jumps to come out on
					// top.
					if (thiscpu.GetGlobalHitboxCenterPos().X < platform.GetGlobalHitboxCenterPos().X)
					{
						PressOnlyIfCool(MinigameButtons.Right);
					}
					else
					{
						PressOnlyIfCool(MinigameButtons.Left);
					}
					GoUp();
					logstring += " GetOnTargetPlatform(cont(Passing through platform...)";
				}
				else
				{
					// No case applies; buttons are released and done lets the rest of the tree
					// take over.
					thiscpu.virtualInput.ClearVirtualHeldButtons();
					logstring += " GetOnTargetPlatform(done(Need to find way to get on...)";
					return done();
				}
			}
			else
			{
				thiscpu.virtualInput.ClearVirtualHeldButtons();
				logstring += " GetOnTargetPlatform(done(No platform)";
				return done();
			}
			logstring += " GetOnTargetPlatform(cont)";
			return cont();
		}
		status GetOnTargetPlatform()
		{
			return GetOnPlatform(finalTargetPlatform);
		}
		/// <summary>
		/// Succeeds when a random draw is at most the bias, so a bias of 0.3 passes only on draws
		/// of 0.3 or less.
		/// </summary>
		bool BiasTest(string moveName)
		{
			// A missing bias counts as 1, so the test always passes.
			return Helper.RandomFloat(0, 1) <= MoveBias(moveName);
		}
		/// <summary>
		/// Checks, in priority order, for a recovery-jump ambush, a Special against a grounded
		/// target, then any NPC or player whose close range zone touches the fighter. A match
		/// presses a button pattern, and the next step releases it.
		/// </summary>
		status MakeObviousAttack()
		{
			Player[] players = level.GetAllPlayersExcept(thiscpu);
			// Five calls in six skip the check, unless the second half of an attack is pending.
			if (rnd.Next(0, 6) != 0 && !initiatingObviousAttack)
			{
				logstring += " MakeObviousAttack(done(random check))";
				return done();
			}
			// Second half: InitiateButtons finds the buttons still pressed, clears them and
			// reports cont.
			if (initiatingObviousAttack)
			{
				initiatingObviousAttack = false;
				logstring += " MakeObviousAttack(InitiateButtons(pt 2))";
				return InitiateButtons(obviousAttack.ToArray());
			}
			// Recovery-jump ambush: the target is above, not attacking, being faced and moving
			// toward the CPU. There also has to be more than 20 pixels of room before the edge
			// of the stage it faces.
			if (BiasTest("RecoveryJump") && target != null && target.getHurtbox().IsEmpty && target.GetHitboxGlobal().Top < thiscpu.GetHitboxGlobal().Top && FacingTarget(thiscpu, target) && Math.Sign(target.velocity.X) == (thiscpu.facingLeft ? 1 : -1) &&
				(thiscpu.facingLeft && thiscpu.GetGlobalHitboxCenterPos().X - leftmostPlatform.GetHitboxGlobal().Left > 20 || thiscpu.facingRight && rightmostPlatform.GetHitboxGlobal().Right - thiscpu.GetGlobalHitboxCenterPos().X > 20))
			{
				initiatingObviousAttack = true;
				logstring += " MakeObviousAttack(InitiateButtons (Recoveryjump) (pt 1))";
				obviousAttack = new List<MinigameButtons>() { MinigameButtons.B, MinigameButtons.Up };
				return InitiateButtons(obviousAttack.ToArray());
			}
			if (BiasTest("Special") && target != null && target.getHurtbox().IsEmpty && FacingTarget(thiscpu, target) && IsStandingOnSameLevel(target) && target.attackFatigues.TryGetValue("Special", out float value) && value == 1) //last condition is there so it isn't spammed
			{
				initiatingObviousAttack = true;
				logstring += " MakeObviousAttack(InitiateButtons (Special) (pt 1))";
				obviousAttack = new List<MinigameButtons>() { MinigameButtons.B };
				return InitiateButtons(obviousAttack.ToArray());
			}

			// Destroyed or invincible NPCs are passed over; the first one in reach triggers an
			// attack.
			var npcs = level.GetNPCs();
			for (int i = 0; i < npcs.Count(); i++)
			{
				if (npcs[i].IsDestroyed() || npcs[i].IsInvincible())
					continue;
				if (npcs[i].GetGlobalCloseRangeZone().Intersects(thiscpu.GetHitboxGlobal()))
				{
					int rand;
					// In a freefall state B has one chance in five, otherwise one in three, and it
					// is never used over a hole. A is used in every other case.
					if (Player.FREEFALL_STATES.Contains(thiscpu.GetState()))
						rand = rnd.Next(0, 5);
					else
						rand = rnd.Next(0, 3);
					if (rand == 0 && !AboveHole())
						obviousAttack = new List<MinigameButtons>() { MinigameButtons.B };
					else
						obviousAttack = new List<MinigameButtons>() { MinigameButtons.A };
					initiatingObviousAttack = true;
					logstring += " MakeObviousAttack(InitiateButtons(pt 1))";
					return InitiateButtons(obviousAttack.ToArray());
				}
			}

			//target nearby players that are about to attack
			for (int i = 0; i < players.Length; i++)
			{
				// Same roll as for NPCs, but a roll of 1 against a player at or above the
				// fighter's height uses B with Up instead.
				if (players[i].GetGlobalCloseRangeZone().Intersects(thiscpu.GetHitboxGlobal())) {
					int rand = 0;
					if (Player.FREEFALL_STATES.Contains(thiscpu.GetState()))
						rand = rnd.Next(0, 5);
					else
						rand = rnd.Next(0, 3);
					if (rand == 0 && !AboveHole()) {
						obviousAttack = new List<MinigameButtons>() { MinigameButtons.B };
					}
					else if (rand == 1 && players[i].GetGlobalHitboxCenterPos().Y <= thiscpu.GetGlobalHitboxCenterPos().Y) {
						obviousAttack = new List<MinigameButtons>() { MinigameButtons.B, MinigameButtons.Up };
					}
					else {
						obviousAttack = new List<MinigameButtons>() { MinigameButtons.A };
					}
					initiatingObviousAttack = true;
					logstring += " MakeObviousAttack(InitiateButtons(pt 1))";
					return InitiateButtons(obviousAttack.ToArray());
				}
			}

			logstring += " MakeObviousAttack(done())";
			return done();
		}
		/// <summary>
		/// When already shielding, it presses Z with the direction of the side the attacker is on
		/// and starts a 1–2.5 roll cooldown. Otherwise it holds Z alone and reports cont, so the
		/// roll happens on a later step.
		/// </summary>
		status DodgeRollFrom(AnimatedSprite from)
		{
			if (thiscpu.GetState() == Player.PlayerStates.Shield)
			{
				if (from.GetHurtboxGlobal().Center.X < thiscpu.GetHitboxGlobal().Center.X)
				{
					thiscpu.virtualInput.Press(MinigameButtons.Z, MinigameButtons.Left);
				}
				else
				{
					thiscpu.virtualInput.Press(MinigameButtons.Z, MinigameButtons.Right);
				}
				dodgeRollCooldown = Helper.RandomFloat(1, 2.5f);
				return done();
			}
			thiscpu.virtualInput.PressThisOnly(MinigameButtons.Z);
			return cont();
		}
		/// <summary>
		/// First call raises the shield and rolls 0.3–1.5 of shield time. The shield is then held
		/// while more than 0.2 remains and the shield counter stays below 3 minus that time; for
		/// example, with 1.0 left it holds while the counter is under 2.0.
		/// </summary>
		status Shield(Player from)
		{
			target = from;
			if (!(thiscpu.GetState().Equals(Player.PlayerStates.Shield)))
			{
				thiscpu.virtualInput.PressThisOnly(MinigameButtons.Z);
				timeToSpendInSheild = Helper.RandomFloat(0.3f, 1.5f);
				return cont();
			}
			else if (timeToSpendInSheild > 0.2f && thiscpu.GetShieldCounter() < 3 - timeToSpendInSheild)
			{
				//keep shield for a lil bit
				thiscpu.virtualInput.PressThisOnly(MinigameButtons.Z);
				return cont();
			}
			else
			{
				// Leaving the shield starts a 1–5 cooldown before shielding can be chosen again. A
				// coin flip then picks Z with a direction either away from or toward the attacker;
				// without an attacker it picks Left or Right.
				getawayWithShieldCooldown = Helper.RandomFloat(1, 5);
				timeToSpendInSheild = 0;
				if (Helper.random.Next(2) == 0)
				{
					if (from == null)
					{
						thiscpu.virtualInput.Press(MinigameButtons.Left, MinigameButtons.Z);
					}
					else if (from.GetGlobalHitboxCenterPos().X < thiscpu.GetGlobalHitboxCenterPos().X)
						thiscpu.virtualInput.Press(MinigameButtons.Left, MinigameButtons.Z);
					else
						thiscpu.virtualInput.Press(MinigameButtons.Right, MinigameButtons.Z);
				}
				else
				{
					if (from == null)
					{
						thiscpu.virtualInput.Press(MinigameButtons.Right, MinigameButtons.Z);
					}
					else if (from.GetGlobalHitboxCenterPos().X < thiscpu.GetGlobalHitboxCenterPos().X)
						thiscpu.virtualInput.Press(MinigameButtons.Right, MinigameButtons.Z);
					else
						thiscpu.virtualInput.Press(MinigameButtons.Left, MinigameButtons.Z);
				}
				return cont();
			}
		}
		/// <summary>
		/// Presses Z until the state becomes AirDodge, then starts a 1–2 cooldown and reports done.
		/// </summary>
		status AirDodge()
		{
			if (thiscpu.GetState().Equals(Player.PlayerStates.AirDodge))
			{
				airDodgeCooldown = Helper.RandomFloat(1, 2);
				return done();
			}

			thiscpu.virtualInput.Press(MinigameButtons.Z);
			return cont();
		}
		/// <summary>
		/// Projectiles not spawned by this fighter are checked first: roll away from fast
		/// horizontal ones while standing, air dodge while airborne, or jump otherwise. Players
		/// attacking in close range, or about to spawn a hurting child within long range, are
		/// handled next. The first threat found decides the response.
		/// </summary>
		status DodgeImminentAttacks()
		{
			foreach (var proj in level.GetProjectiles())
			{
				if (!proj.IsChildOf(thiscpu) && GetSpriteHitboxGlobal(thiscpu).Intersects(proj.GetGlobalCloseRangeZone()))
				{
					// A horizontal speed above 2, a standing fighter and a finished roll cooldown
					// are all needed for a dodge roll.
					if (Math.Abs(proj.velocity.X) > 2 && thiscpu.GetState().Equals(Player.PlayerStates.Standing) && dodgeRollCooldown <= 0)
					{
						logstring += " DodgeImminentAttacks(DodgeRoll())";
						return DodgeRollFrom(proj);
					}
					if (thiscpu.GetState().Equals(Player.PlayerStates.Jumping) || thiscpu.GetState().Equals(Player.PlayerStates.Falling) || (thiscpu.GetState().Equals(Player.PlayerStates.AirDodge) && airDodgeCooldown <= 0))
					{
						logstring += " DodgeImminentAttacks(AirDodge())";
						return AirDodge();
					}
					logstring += " DodgeImminentAttacks(MakeDistanceFromChild())";
					return MakeDistanceFromChild(proj);
				}
			}

			//players that will hit the cpu?

			Player[] players = level.GetAllPlayersExcept(thiscpu);
			for (int i = 0; i < players.Length; i++)
			{
				var theirHurtbox = players[i].getHurtbox();

				// A player close enough to reach the CPU triggers this branch while attacking or
				// doing a get-up attack.
				if (players[i].GetGlobalCloseRangeZone().Intersects(thiscpu.GetHitboxGlobal()) && (players[i].GetState() == Player.PlayerStates.GetUpAttack || !theirHurtbox.IsEmpty))
				{
					// The choice is made once per threat. Shield is possible only when standing,
					// on a coin flip, with the getaway cooldown finished.
					if (getawayStrategyIsShield == null)
					{
						getawayStrategyIsShield = thiscpu.GetState().Equals(Player.PlayerStates.Standing) && Helper.random.Next(2) == 0 && getawayWithShieldCooldown <= 0;
					}
					if (getawayStrategyIsShield == true)
					{
						logstring += $" DodgeImminentAttacks(Shield(player{players[i].playerNumber}))";
						return Shield(players[i]);
					}
					else
					{
						logstring += $" DodgeImminentAttacks(MakeDistanceFrom(player{players[i].playerNumber}))";
						MakeDistanceFrom(players[i]);
						return cont();
					}
				}

				// For a ranged threat, shielding becomes an air dodge when the fighter is not
				// standing; the other choice is fleeing to an empty platform.
				if (players[i].IsAboutToSpawnHurtingChild() && players[i].GetGlobalLongRangeZone().Intersects(thiscpu.GetHitboxGlobal()))
				{
					if (getawayStrategyIsShield == null)
					{
						getawayStrategyIsShield = Helper.random.Next(2) == 0 && getawayWithShieldCooldown <= 0;
					}
					if (getawayStrategyIsShield == true)
					{
						if (thiscpu.GetState().Equals(Player.PlayerStates.Standing))
						{
							logstring += $" DodgeImminentAttacks(Shield(player{players[i].playerNumber}))";
							return Shield(players[i]);
						}
						else
						{
							logstring += $" DodgeImminentAttacks(AirDodge())";
							return AirDodge();
						}
					}
					else
					{
						logstring += $"DodgeImminentAttacks(GetOnEmptyPlatform(player {players[i].playerNumber} about to Special))";
						return GetOnEmptyPlatform(true);
					}
				}
			}

			logstring += $" DodgeImminentAttacks(done)";
			// Reset only here, when nothing threatens, so the next threat gets a fresh choice.
			getawayStrategyIsShield = null;
			return done();
		}
		/// <summary>
		/// Jumps away from the projectile whichever side it is on, and keeps reporting cont.
		/// </summary>
		status MakeDistanceFromChild(Projectile child)
		{
			if (child.velocity.X > 0 && thiscpu.GetGlobalHitboxCenterPos().X > child.position.X + (int)(child.resolution.X / 2))
			{
				GoUp();
				logstring += "MakeDistanceFromChild(CPU to left of incoming, cont)";
				return cont();
			}
			else
			{
				GoUp();
				logstring += "MakeDistanceFromChild(CPU to right of incoming, cont)";
				return cont();
			}
		}
		/// <summary>
		/// Runs horizontally away from the player's center, and also jumps when a passable platform
		/// within reach lies overhead.
		/// </summary>
		void MakeDistanceFrom(Player from)
		{
			//otherwise, run away in the other direction
			if (thiscpu.GetGlobalHitboxCenterPos().X < from.GetGlobalHitboxCenterPos().X)
			{
				PressOnlyIfCool(MinigameButtons.Left);
			}
			else
			{
				PressOnlyIfCool(MinigameButtons.Right);
			}

			Platform platform_above = GetPlatformAbove();
			if (platform_above != null)
			{
				GoUp();
			}
		}
		void RecoveryJump()
		{
			if (!thiscpu.GetState().ToString().Contains("Recovery")) //bandaid fix to only use recoveryjump if its returning the player to safetee
				thiscpu.BraceRecoveryJump();
		}
		/// <summary>
		/// Does nothing while rising. Otherwise it toggles Up, holding it on one call and releasing
		/// it on the next, so calls on successive steps produce repeated presses.
		/// </summary>
		void GoUp()
		{
			if (thiscpu.velocity.Y < 0)
				return;
			if (thiscpu.virtualInput.pressed.Contains(MinigameButtons.Up))
				thiscpu.virtualInput.ClearThisOnly(MinigameButtons.Up);
			else
				thiscpu.virtualInput.Press(MinigameButtons.Up);
		}
		/// <summary>
		/// Casts a 1-px-wide column from the collider's top down to level.death_bottom at its
		/// center x. It is above a hole when no standable platform crosses that column.
		/// </summary>
		bool AboveHole()
		{
			Rectangle holeChecker = thiscpu.GetColliderGlobal();
			holeChecker.Height = level.death_bottom - holeChecker.Top;
			// Center.X is read before Width shrinks, so the column sits at the collider's middle.
			holeChecker.X = holeChecker.Center.X;
			holeChecker.Width = 1;
			foreach (var plat in level.GetStandablePlatforms())
			{
				if (plat.GetHitboxGlobal().Intersects(holeChecker))
					return false;
			}
			return true;
		}
		/// <summary>
		/// Picks the standable platform with the smallest horizontal center distance that lies
		/// wholly ahead in the direction of travel, and falls back to the nearest platform overall.
		/// For example, moving right with the collider's right edge at 100, a platform whose left
		/// edge is 150 beats one under the fighter.
		/// </summary>
		Platform GetSafePlatformToLandFromRecovery()
		{
			// During a recovery the platform chosen before it is kept; otherwise it is picked
			// afresh.
			if (lastSafePlat != null && thiscpu.GetState().ToString().Contains("Recovery")) return lastSafePlat;
			//check if any platforms are in same x as thiscpu
			Rectangle thiscpuCollider = thiscpu.GetColliderGlobal();
			Platform closestPlatform = null;
			Platform nearestPlatform = null;
			Vector2 closestDist = new Vector2(99999, 99999);
			Vector2 nearestDist = new Vector2(99999, 99999);
			foreach (var platform in level.GetStandablePlatforms())
			{
				Vector2 dist = GetDistanceAbs(platform);
				var hitbox = platform.GetHitboxGlobal();
				// A horizontal speed of exactly 0 is treated as moving right, because the else
				// branch is never reached then.
				if (thiscpu.velocity.X >= 0 && !(hitbox.Left < thiscpuCollider.Right))
				{
					if (dist.X < closestDist.X)
					{
						closestPlatform = platform;
						closestDist = dist;
					}
				}
				else if (thiscpu.velocity.X <= 0 && !(hitbox.Right > thiscpuCollider.Left))
				{
					//closest platform x
					if (dist.X < closestDist.X)
					{
						closestPlatform = platform;
						closestDist = dist;
					}
				}
				if (dist.X < nearestDist.X)
				{
					nearestPlatform = platform;
					nearestDist = dist;
				}
			}
			if (closestPlatform == null) return nearestPlatform;
			return closestPlatform;
		}
		/// <summary>
		/// Below the lowest platform's top it turns toward the safe platform and jumps, or braces a
		/// recovery jump when no jumps remain. It then pushes away from a death wall within 25 px,
		/// steers a falling recovery onto the safe platform when over a hole, and walks back when
		/// it is past the outer platforms.
		/// </summary>
		status StayWithinStage()
		{
			Point pos = thiscpu.GetHitboxGlobal().Center;

			var leftplathitbox = GetSpriteHitboxGlobal(leftmostPlatform);
			var rightplathitbox = GetSpriteHitboxGlobal(rightmostPlatform);
			var lowplathitbox = GetSpriteHitboxGlobal(lowestPlatform);
			int death_wall_margin = 25;
			lastSafePlat = GetSafePlatformToLandFromRecovery();
			Platform plat = lastSafePlat;
			// Screen Y grows downward, so a larger Y means below the lowest platform's top.
			if (pos.Y > lowplathitbox.Top)
			{
				//check if target platform is beneath cpu, then face the platform
				if(plat.GetHitboxGlobal().Left < pos.X && thiscpu.facingRight)
					thiscpu.facingRight = false;
				else if (plat.GetHitboxGlobal().Right > pos.X && thiscpu.facingLeft)
					thiscpu.facingRight = true;
				if (thiscpu.jumpsLeft > 0)
					GoUp();						
				else
					RecoveryJump();
			}
			if (pos.X < level.death_left + death_wall_margin)
			{
				PressOnlyIfCool(MinigameButtons.Right);
				logstring += " StayWithinStage(cont(Avoid deathWall, go Right))";
				return cont();
			}
			else if (pos.X > level.death_right - death_wall_margin)
			{
				PressOnlyIfCool(MinigameButtons.Left);
				logstring += " StayWithinStage(cont(Avoid deathWall, go Left))";
				return cont();
			}

			// Only while falling or level (velocity.Y >= 0) in a Recovery state over a hole.
			if (thiscpu.GetState().ToString().Contains("Recovery") && thiscpu.velocity.Y >= 0 && AboveHole() && plat != null)
			{
				monitor.Log($"Getting on safeplat {plat.position}", LogLevel.Trace);
				return GetOnPlatform(plat);
			}



			// Past the leftmost platform's edge it walks right, and also jumps when it is below
			// that platform's top; the right side mirrors this.
			if (pos.X < leftplathitbox.Left)
			{
				if (pos.Y > leftplathitbox.Top)
				{
					PressOnlyIfCool(MinigameButtons.Right);
					GoUp();
					logstring += " StayWithinStage(cont(get back on stage (Go -> + ^))";
					return cont();
				}
				else
				{
					PressOnlyIfCool(MinigameButtons.Right);
					logstring += " StayWithinStage(cont(get back on stage (Go ->))";
					return cont();
				}
			}
			if (pos.X > rightplathitbox.Right)
			{
				if (pos.Y > rightplathitbox.Top)
				{
					PressOnlyIfCool(MinigameButtons.Left);
					GoUp();
					logstring += " StayWithinStage(cont(get back on stage (Go <- + ^)))";
					return cont();
				}
				else
				{
					PressOnlyIfCool(MinigameButtons.Left);
					logstring += " StayWithinStage(cont(get back on stage(Go <-)))";
					return cont();
				}
			}
			logstring += " StayWithinStage(done)";
			return done();
		}
		/// <summary>
		/// Fails once damage exceeds this instance's HIGH_DAMAGE, rolled between 65 and 129.
		/// </summary>
		status CheckIfSafe()
		{
			int thiscpuDamage = thiscpu.GetDamage();
			if (thiscpuDamage > HIGH_DAMAGE)
			{
				logstring += " CheckIfSafe(fail)";
				return fail(log && $"damage {thiscpu.GetAttackDamage()} > {HIGH_DAMAGE}");
			}
			logstring += " CheckIfSafe(done)";
			return done(log && "cpu is safe");
		}
		/// <summary>
		/// The cooldown ticks on every call. When it has run out and no window is open, a 1–4
		/// window opens; calls return true until the window is used up, and then a new 15–25
		/// cooldown starts. While a window is open, the negative cooldown cannot open another.
		/// </summary>
		bool ShouldBeEvasive()
		{
			beEvasiveCooldown -= delta_time;
			if (beEvasiveCooldown < 0 && beEvasiveTimer <= 0)
			{
				beEvasiveTimer = rndf(BE_EVASIVE_TIMER_MIN, BE_EVASIVE_TIMER_MAX);
			}
			else if (beEvasiveTimer <= 0)
			{
				logstring += " ShouldBeEvasive(false)";
				return false;
			}
			beEvasiveTimer -= delta_time;
			if (beEvasiveTimer > 0)
			{
				logstring += " ShouldBeEvasive(true)";
				return true;
			}
			beEvasiveCooldown = rndf(BE_EVASIVE_COOLDOWN_MIN, BE_EVASIVE_COOLDOWN_MAX);
			logstring += " ShouldBeEvasive(false)";
			return false;
		}
		/// <summary>
		/// Outside an evasive window this reports done at once, so Step moves on to offense.
		/// </summary>
		status Evade()
		{
			if (!ShouldBeEvasive())
			{
				return done();
			}
			return GetOnEmptyPlatform(true) && BeEvasive();
		}
		/// <summary>
		/// Reports done when there is no target or evadeTimer has run out; evadeTimer is re-rolled
		/// only by Idle. Otherwise it runs away from the target and reports cont.
		/// </summary>
		status BeEvasive()
		{
			evadeTimer -= delta_time;
			if (target == null || evadeTimer <= 0)
			{
				logstring += " BeEvasive(fail)";
				return done();
			}

			// Being level with the target counts as being on its right, so the fighter runs right.
			if (thiscpu.GetGlobalHitboxCenterPos().X >= target.GetGlobalHitboxCenterPos().X)
			{
				PressOnlyIfCool(MinigameButtons.Right);
			}
			else
			{
				PressOnlyIfCool(MinigameButtons.Left);
			}

			Platform obstacle_platform = CheckForObstaclePlatform();
			// Jumps when blocked, or on a 1-in-120 chance each step, and then re-picks a
			// destination platform.
			if (obstacle_platform != null || rnd.Next(120) == 0)
			{
				GoUp();

				//find empty platform
				emptyTargetPlatform = GetEmptyPlatform(true);
			}
			logstring += " BeEvasive(cont)";
			return cont(log && "evading...");
		}
		/// <summary>
		/// Releases all buttons every call. When the idle countdown expires, it re-rolls the
		/// approach, evade, idle (0.7–3.5) and roam timers and forgets the chosen empty platform.
		/// </summary>
		status Idle()
		{
			thiscpu.virtualInput.ClearVirtualHeldButtons();
			idleTimer -= delta_time;
			if (idleTimer <= 0)
			{
				approachTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX);
				evadeTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX);
				idleTimer = rndf(APPROACH_EVADE_MIN, APPROACH_EVADE_MAX / 2);
				goSomewhereRandomTimer = rndf(SOMEWHERE_RANDOM_MIN, SOMEWHERE_RANDOM_MAX);
				emptyTargetPlatform = null;
				logstring += " Idle(done)";
				return done();
			}
			logstring += " Idle(cont)";
			return cont(log && "Idling...");
		}
		/// <summary>
		/// Requires both fighters grounded at the same collider bottom and within 300 px
		/// horizontally, then turns and presses B alone.
		/// </summary>
		status AttackLongRange()
		{
			return WithinLongAttackingRange() && FaceTarget() && BasicSpecial();
		}
		status WithinLongAttackingRange()
		{
			//shoot projectiles and stuff
			if (IsStandingOnSameLevel(target) && GetDistanceAbs(target).X < 300)
			{
				logstring += " WithinLongAttackingRange(done)";
				return done();
			}
			logstring += " WithinLongAttackingRange(fail)";
			return fail();
		}
		status BasicSpecial()
		{
			logstring += $" BasicSpecial(InitiateButtonsOnly)";
			return InitiateButtonsOnly(MinigameButtons.B);
		}
		/// <summary>
		/// Checks a 10-px square just above the hitbox, running from 10 px left of its horizontal
		/// center up to the center. If the target touches it, the fighter holds Up and presses A.
		/// </summary>
		status AttackRightAbove()
		{
			if (target != null)
			{
				var attackBox = thiscpu.GetHitboxGlobal();
				attackBox.Y -= 10;
				attackBox.Height = 10;

				attackBox.X += (attackBox.Width / 2) - 10;
				attackBox.Width = 10;
				if (target.GetHitboxGlobal().Intersects(attackBox))
				{
					logstring += $" AttackRightAbove(InitiateButtons(A, Up))";
					thiscpu.virtualInput.PressThisOnly(MinigameButtons.Up);
					return InitiateButtons(MinigameButtons.A);
				}
			}
			logstring += " AttackRightAbove(fail)";
			return fail();
		}
		/// <summary>
		/// The column rises jumpsLeft × 112 px above the hitbox. With the target inside it and the
		/// fighter not rising, it jumps and reports cont; in every other case it fails.
		/// </summary>
		status AttackFarAbove()
		{
			if (target != null)
			{
				var distanceToReach = thiscpu.jumpsLeft * DISTANCE_GAINED_PER_JUMP;
				var attackBox = thiscpu.GetHitboxGlobal();
				attackBox.Y -= distanceToReach;
				attackBox.Height = distanceToReach;

				attackBox.X += (attackBox.Width / 2) - 10;
				attackBox.Width = 10;
				if (target.GetHitboxGlobal().Intersects(attackBox))
				{
					if (thiscpu.velocity.Y >= 0)
					{
						logstring += $" AttackFarAbove(cont())";
						GoUp();
						return cont();
					}
				}
			}
			logstring += " AttackAbove(fail)";
			return fail();
		}
		/// <summary>
		/// The above-target attack comes first; when it fails, a close-range target is faced and
		/// hit with a dash attack while running, or a basic melee otherwise.
		/// </summary>
		status AttackCloseRange()
		{
			//basic line attack in close range
			return (AttackFarAbove() && AttackRightAbove()) || WithinCloseRange() && FaceTarget() && (DashAttack() || BasicMelee());

		}
		status DashAttack()
		{
			if (thiscpu.GetState() == Player.PlayerStates.Running)
			{
				logstring += $" DashAttack(InitiateButtons())";
				return InitiateButtons(MinigameButtons.A);
			}
			logstring += $" DashAttack(fail)";
			return fail(log && "Not running");
		}
		/// <summary>
		/// B is used one time in five, A otherwise.
		/// </summary>
		status BasicMelee()
		{
			logstring += $" BasicMelee(InitiateButtons())";
			if (rnd.Next(5) == 0) return InitiateButtons(MinigameButtons.B);
			return InitiateButtons(MinigameButtons.A);
		}
		/// <summary>
		/// Tests the fighter's sprite hitbox against the target's close range zone.
		/// </summary>
		status WithinCloseRange()
		{
			if (target != null && GetSpriteHitboxGlobal(thiscpu).Intersects(target.GetGlobalCloseRangeZone()))
			{
				logstring += " WithinCloseRange(done)";
				return done(log && "within close range of target");
			}
			logstring += " WithinCloseRange(fail)";
			return fail(log && "not within close range of target");
		}
		/// <summary>
		/// Presses toward the target until facing it. When turning right with the target within 5
		/// px horizontally, it also jumps.
		/// </summary>
		status FaceTarget()
		{
			if (FacingTarget(thiscpu, target))
			{
				logstring += " FaceTarget(done)";
				return done(log && "facing target");
			}
			else if (thiscpu.facingRight)
			{
				PressOnlyIfCool(MinigameButtons.Left);
				logstring += " FaceTarget(cont 'face left')";
				return cont(log && "trying to face left");
			}
			else
			{
				PressOnlyIfCool(MinigameButtons.Right);
				logstring += " FaceTarget(cont 'face right')";
				if (GetDistanceAbs(target).X < 5)
				{
					GoUp();
				}
				return cont();
			}
		}
		/// <summary>
		/// Needs both fighters to have last stood on the same platform. It runs sideways until
		/// inside the target's close range zone horizontally, then closes vertical gaps larger than
		/// the fighter's resolution.Y by jumping or dropping.
		/// </summary>
		status Approach(bool forced = false)
		{
			approachTimer -= delta_time;
			// forced skips the approach timer, but the timer still ticks.
			if ((!forced && approachTimer <= 0) || target == null)
			{
				logstring += " Approach(fail)";
				return fail();
			}
			else if (thiscpu.lastStoodOnPlatform == null || !(thiscpu.lastStoodOnPlatform.Equals(target.lastStoodOnPlatform)))
			{
				logstring += " Approach(fail 'not on same platform')";
				return fail();
			}
			Vector2 thiscpu_pos = thiscpu.GetGlobalHitboxCenterPos();
			Rectangle target_zone = target.GetGlobalCloseRangeZone();
			if (thiscpu_pos.X > target_zone.Right)
			{
				PressOnlyIfCool(MinigameButtons.Left);
				logstring += " Approach(cont 'go left')";
				return cont(log && "running to the left...");
			}
			else if (thiscpu_pos.X < target_zone.Left)
			{
				PressOnlyIfCool(MinigameButtons.Right);
				logstring += " Approach(cont 'go right')";
				return cont(log && "running to the right...");
			}
			else if (thiscpu_pos.Y - target_zone.Bottom > thiscpu.resolution.Y)
			{
				// The fighter is well below the target; jumping is tried only when the target
				// stands on a passable platform.
				if (target.platformsUnder.Count > 0 && target.platformsUnder[0].IsPassable())
				{
					thiscpu.virtualInput.PressThisOnly(MinigameButtons.Up);
					logstring += " Approach(cont 'jump')";
					return cont(log && "jumping...");
				}
				else
				{
					logstring += " Approach(fail)";
					return fail(log && "can't get up to player");
				}
			}
			else if (target_zone.Top - thiscpu_pos.Y > thiscpu.resolution.Y)
			{
				// The fighter is well above the target; it drops through a passable platform when
				// standing, and otherwise walks right to leave its platform.
				if (thiscpu.platformsUnder.Count > 0 && thiscpu.platformsUnder[0].IsPassable())
				{
					//drop below to platform
					if (thiscpu.GetState() == Player.PlayerStates.Standing)
					{
						thiscpu.virtualInput.PressThisOnly(MinigameButtons.Down);
						logstring += " Approach(cont 'going under')";
						return cont(log && "going under...");
					}
					else
					{
						thiscpu.virtualInput.ClearVirtualHeldButtons();
						logstring += " Approach(cont 'waiting until standing to drop down')";
						return cont(log && "waiting until standing to drop down...");
					}
				}
				else
				{
					PressOnlyIfCool(MinigameButtons.Right);
					logstring += " Approach(cont 'leaving platform')";
					return cont(log && "leaving platform...");
				}
			}
			else
			{
				logstring += " Approach(done 'approached player')";
				return done(log && "approached player");
			}
		}
		/// <summary>
		/// Presses each button in turn, but as soon as one is found already pressed, it releases
		/// all given buttons and reports cont. Calling it on two steps in a row therefore gives one
		/// press followed by one release.
		/// </summary>
		status InitiateButtons(params MinigameButtons[] buttons)
		{
			foreach (var button in buttons)
			{
				if (thiscpu.virtualInput.pressed.Contains(button))
				{
					thiscpu.virtualInput.ClearThisOnly(buttons);
					logstring += " InitiateButtons(cont)";
					return cont();
				}
				thiscpu.virtualInput.Press(button);
			}
			logstring += " InitiateButtons(done)";
			return done();
		}
		/// <summary>
		/// Releases everything held first, so only the given buttons are down.
		/// </summary>
		status InitiateButtonsOnly(params MinigameButtons[] buttons)
		{
			thiscpu.virtualInput.ClearVirtualHeldButtons();
			return InitiateButtons(buttons);
		}

		/// <summary>
		/// True when the attacker faces the side the target's center is on; equal x never counts as
		/// facing.
		/// </summary>
		public bool FacingTarget(AnimatedSprite attacker, AnimatedSprite target)
		{
			if (attacker.facingRight && attacker.GetGlobalHitboxCenterPos().X < target.GetGlobalHitboxCenterPos().X)
			{
				return true;
			}
			else if (!attacker.facingRight && attacker.GetGlobalHitboxCenterPos().X > target.GetGlobalHitboxCenterPos().X)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// True once the button has been held longer than time according to
		/// virtualInput.timePressed.
		/// </summary>
		public bool IsButtonJammed(MinigameButtons button, float time = 0.5f)
		{
			return thiscpu.virtualInput.timePressed.ContainsKey(button) && thiscpu.virtualInput.timePressed[button] > time;
		}
		/// <summary>
		/// Needs both fighters in a grounded state with exactly equal collider bottoms.
		/// </summary>
		bool IsStandingOnSameLevel(Player with)
		{
			if (Player.GROUNDED_STATES.Contains(thiscpu.GetState())
				&& Player.GROUNDED_STATES.Contains(with.GetState())
				&& thiscpu.GetColliderGlobal().Bottom == with.GetColliderGlobal().Bottom)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// The fighter's center minus the other's center, so a positive X means the fighter is to
		/// the right.
		/// </summary>
		Vector2 GetDistance(AnimatedSprite from)
		{
			return thiscpu.GetGlobalHitboxCenterPos() - from.GetGlobalHitboxCenterPos();
		}
		Vector2 GetDistanceAbs(AnimatedSprite from)
		{
			var output = thiscpu.GetGlobalHitboxCenterPos() - from.GetGlobalHitboxCenterPos();
			return new Vector2(Math.Abs(output.X), Math.Abs(output.Y));
		}
		/// <summary>
		/// dy is the platform top minus the fighter's bottom, so a negative dy means the platform
		/// is above. dx is the gap to the nearest edge, positive when the platform is to the right
		/// and 0 when they overlap. For example, a fighter spanning 0–20 and a platform at 50–150
		/// give dx 30.
		/// </summary>
		Vector2 GetDistanceToPlatform(Platform from)
		{
			Rectangle platHitbox = GetSpriteHitboxGlobal(from);
			Rectangle thiscpuHitbox = GetSpriteHitboxGlobal(thiscpu);
			float dy = platHitbox.Top - thiscpuHitbox.Bottom;
			float dx;
			if (thiscpuHitbox.Right < platHitbox.Left && thiscpuHitbox.Right < platHitbox.Right)
			{
				dx = platHitbox.Left - thiscpuHitbox.Right;
			}
			else if (thiscpuHitbox.Left > platHitbox.Right && thiscpuHitbox.Right > platHitbox.Left)
			{
				dx = platHitbox.Right - thiscpuHitbox.Left;
			}
			else
			{
				dx = 0;
			}
			return new Vector2(dx, dy);
		}

		//reuseable code
		static float rndf(float min, float max)
		{
			// Uniform value from min up to max; for example, a draw of 0.5 between 0.7 and 7 gives
			// 3.85.
			return ScaleFloat((float)rnd.NextDouble(), min, max);
		}
		static float ScaleFloat(float val, float min, float max)
		{
			return min + (val * (max - min));
		}
		/// <summary>
		/// Looks the name up in lowercase and defaults to 1 when there is no entry.
		/// </summary>
		float MoveBias(string moveName)
		{
			float result = 1;
			if (thiscpu.CPUMoveBiases.ContainsKey(moveName.ToLower()))
				result = thiscpu.CPUMoveBiases[moveName.ToLower()];
			return result;
		}
		/// <summary>
		/// Ticks every cooldown, then keeps the current target unless it is gone, invisible,
		/// respawning or invincible, its timer has run out, or it has moved below the lowest
		/// platform or past the outer platforms. On a re-pick it takes the nearest eligible
		/// opponent, and then may switch by damage.
		/// </summary>
		Player FindTarget()
		{
			targetTimer -= delta_time;
			dodgeRollCooldown -= delta_time;
			airDodgeCooldown -= delta_time;
			timeToSpendInSheild -= delta_time;
			turnCooldown -= delta_time;
			getawayWithShieldCooldown -= delta_time;
			
			if (target == null || !target.visible || target.GetState() == Player.PlayerStates.Respawning || target.IsInvincible() || targetTimer <= 0 || target.GetColliderGlobal().Y > lowestPlatform.GetHitboxGlobal().Top || target.GetColliderGlobal().X < leftmostPlatform.GetHitboxGlobal().Left || target.GetColliderGlobal().X > rightmostPlatform.GetHitboxGlobal().Right)
			{
				int rand = rnd.Next(100);
				float distance = float.MaxValue;
				var alltargets = level.GetAllPlayersOfDifferentTeam(thiscpu);
				List<Player> sortedByDamagePlayers = new List<Player>();
				bool foundTarget = false;
				for (int i = 0; i < alltargets.Length; i++)
				{
					// The current target is skipped when another player exists, so a re-pick
					// lands on a different player; an only opponent stays the target.
					if (alltargets[i] == thiscpu || alltargets[i] == target && alltargets.Any(p => p != thiscpu && p != target))
						continue;
					if (alltargets[i].visible && alltargets[i].GetState() != Player.PlayerStates.Respawning && !alltargets[i].IsInvincible())
					{
						// Straight-line distance between centers; each closer player also restarts
						// the target timer.
						float dist = GetDistance(alltargets[i]).Length();
						if (dist < distance)
						{
							distance = dist;
							target = alltargets[i];
							targetTimer = rndf(TARGET_MIN_TIME, TARGET_MAX_TIME);
							foundTarget = true;
						}
						// Keeps the list in ascending damage order. The new player is appended,
						// and if an earlier entry has more damage it is moved in front of it. For
						// example, damages 50, 20, 80 give [20, 50, 80].
						sortedByDamagePlayers.Add(alltargets[i]);
						for (int j = 0; j < sortedByDamagePlayers.Count; j++)
						{
							if (sortedByDamagePlayers[j].GetDamage() > alltargets[i].GetDamage()) {
								sortedByDamagePlayers.RemoveAt(sortedByDamagePlayers.Count - 1);
								sortedByDamagePlayers.Insert(j, alltargets[i]);
								break;
							}
						}
					}
				}
				// With no eligible player, it records the nearest NPC, clears the target and its
				// platform, and returns null.
				if (!foundTarget)
				{
					float npcdistance = float.MaxValue;
					NPC npctarget = null;
					foreach (var npc in level.GetNPCs())
					{
						float dist = GetDistanceAbs(npc).Length();
						if (dist < npcdistance)
						{
							npcdistance = dist;
							npctarget = npc;
						}
					}
					targetNpc = npctarget;
					finalTargetPlatform = null;
					target = null;
					return target;
				}
				// A roll of 0–39 takes the lowest-damage player, 40–69 a random eligible one, and
				// 70–99 keeps the nearest.
				if (rand < 40)
				{
					target = sortedByDamagePlayers[0];
				}
				else if (rand < 70)
				{
					target = sortedByDamagePlayers[rnd.Next(0, sortedByDamagePlayers.Count)];
				}
				targetTimer = rndf(TARGET_MIN_TIME, TARGET_MAX_TIME);
			}
			// Reached only with a target, so its last platform becomes the destination for
			// GetOnTargetPlatform.
			DAMAGE_DIFFERENCE_NOTICE = (int)Math.Round(rndf(DAMAGE_DIFFERENCE_NOTICE_MIN, DAMAGE_DIFFERENCE_NOTICE_MAX));
			finalTargetPlatform = target.lastStoodOnPlatform;
			return target;
		}


	}
}
