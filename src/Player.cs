/*
 * Implements one fighter in a platform fighting game as a state machine over PlayerStates that
 * _Update advances once per tick. Each tick it reads an Input source, which is a shared device, a
 * slot's device or a virtual pad filled by CPUBehavior. It then counts down timers, settles
 * time-driven state changes, handles input, sets velocity for the current state and finally calls
 * the base sprite update. Character data comes from a JSON asset: initCharacterAnimData registers
 * animations and the named constants that InitMoves may later refer to, InitMoves builds Attack
 * records keyed by state name, and InitOtherData applies tuning and poses. Starting an attack
 * fixes the current damage, knock vector and queued projectiles; the target's GetHurtBy and
 * ApplyAttack then add damage, stunlock and a stored knockback that EndStunlock releases. Leaving
 * the death bounds records a knockout and, while lives remain, brings the fighter back on a
 * RespawnPlatform that carries it for a few seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;



namespace ObsaRel
{
    /// <summary>
    /// One instance per fighter, human or CPU. Nearly all state is per instance; only the state
    /// lists, SHIELD_COUNTER_MAX and the RespawnPlatform textures are static. Initialize reads
    /// textures and input from the shared game instance, so that instance must exist before any
    /// Player is built.
    /// </summary>
    class Player : AnimatedSprite
    {
        /// <summary>
        /// Only used to name the character in error logs while pose textures are cropped.
        /// </summary>
        public string charactername = "";
        /// <summary>
        /// Initialize and setCPU set the CPU marker texture here; SetInput swaps in the texture for
        /// the input's slot, and OverrideOverheadTexture can force any slot's texture.
        /// </summary>
        public Texture2D overheadTexture = null;
        /// <summary>
        /// Keyed by PlayerStates names plus suffixes: the combo number for standing melee
        /// ("StandingAttack2"), "Behind" for the reversed air attack, and "Hit" for a follow-up
        /// that DidHurting triggers. InitMoves fills it; DoAttackForCurrentState, FollowGrapple,
        /// EndGrapple and GetAirAttacksLeftStartingAmount look attacks up by these keys, so a
        /// missing key only logs an error and skips the attack.
        /// </summary>
        public Dictionary<string, Attack> statesToAttacks = new Dictionary<string, Attack>();
        public Dictionary<string, int> moveNameTocomboAmount = new Dictionary<string, int>();
        /// <summary>
        /// Rebuilt at the end of every _Update by probing a one-pixel strip under the collider.
        /// MoveWithPlatformIfNeeded uses it to carry a grounded player along with moving platforms.
        /// </summary>
        public List<Platform> platformsUnder = new List<Platform>();
        /// <summary>
        /// Collide returns at once for any platform in this list, which is how Duck(true) lets the
        /// player drop through passable platforms.
        /// </summary>
        public List<Platform> passingThroughPlatforms = new List<Platform>();

        /// <summary>
        /// Its teamIndex is compared in both GetHurtBy overloads; when this player's plate is null,
        /// no team check is made and any hit can land.
        /// </summary>
        public CharacterSelectMenu.CharacterPlate characterPlate;
        /// <summary>
        /// Remembered even after leaving the ground; the GetUpRoll handling in FallIfNeeded and
        /// _Update pushes the collider back inside this platform's edges.
        /// </summary>
        public Platform lastStoodOnPlatform;
        /// <summary>
        /// ApplyAttack rejects every hit while the state is in this list.
        /// </summary>
        public static readonly List<PlayerStates> INVINCIBLE_STATES = new List<PlayerStates> { PlayerStates.GetUpRoll };
        /// <summary>
        /// FallIfNeeded returns at once for these states, so a stunned, frozen or respawning player
        /// is never switched to falling by losing the ground.
        /// </summary>
        public static readonly List<PlayerStates> FROZEN_STATES = new List<PlayerStates> { PlayerStates.StunLocked, PlayerStates.Respawning, PlayerStates.Frozen };
        /// <summary>
        /// States that count as standing on something. FallIfNeeded turns them into a fall, and
        /// MoveWithPlatformIfNeeded only carries players in these states.
        /// </summary>
        public static readonly List<PlayerStates> GROUNDED_STATES = new List<PlayerStates> {
            PlayerStates.Standing,
            PlayerStates.StandingAttack,
            PlayerStates.StandingSmashSide,
            PlayerStates.StandingSmashUp,
            PlayerStates.StandingSmashDown,
            PlayerStates.StandingSpecial,
            PlayerStates.Walking,
            PlayerStates.WalkingAttack,
            PlayerStates.Running,
            PlayerStates.RunningAttack,
            PlayerStates.Skidding,
            PlayerStates.Ducking,
            PlayerStates.DuckingAttack,
            PlayerStates.Collapsed,
            PlayerStates.Shield
        };
        public static readonly List<PlayerStates> MOTIONLESS_STATES = new List<PlayerStates> { PlayerStates.BraceJump, PlayerStates.Collapsed, PlayerStates.BraceRecoveryJump, PlayerStates.GrabbingLedge, PlayerStates.GettingUpFromLedge, PlayerStates.Respawning, PlayerStates.FollowingGrapple, PlayerStates.StunLocked, PlayerStates.Frozen, PlayerStates.ArriveOnRespawnPlatform };
        /// <summary>
        /// In these states _Update applies air steering and HandleVerticleVelocityInAir; Jump also
        /// uses the list to pick the mid-air double-jump particle instead of ground dust.
        /// </summary>
        public static readonly List<PlayerStates> FREEFALL_STATES = new List<PlayerStates> { PlayerStates.Jumping, PlayerStates.Falling, PlayerStates.AirAttack, PlayerStates.AirSmashLR, PlayerStates.AirSmashUp, PlayerStates.AirSmashDown, PlayerStates.AirDodge };
        /// <summary>
        /// Same steering as free fall but with a hard clamp on side speed and plain gravity, so a
        /// fast fall cannot be started.
        /// </summary>
        public static readonly List<PlayerStates> LIMITED_FALL_STATES = new List<PlayerStates> { PlayerStates.RecoveryFall };
        /// <summary>
        /// Fall leaves these states untouched so an attack started in the air keeps its state and
        /// animation until its actionTimer runs out.
        /// </summary>
        public static readonly List<PlayerStates> ATTACKING_STATES = new List<PlayerStates> { PlayerStates.StandingAttack, PlayerStates.StandingSmashUp, PlayerStates.StandingSpecial, PlayerStates.AirSpecial, PlayerStates.GrappleAttack, PlayerStates.RunningAttack, PlayerStates.GetUpAttack, PlayerStates.DuckingAttack, PlayerStates.AirAttack, PlayerStates.AirSmashDown, PlayerStates.AirSmashUp, PlayerStates.RecoveryJump };

        /// <summary>
        /// The member names double as string keys: HandleInput switches on state.ToString(), and
        /// statesToAttacks keys are built from ToString(). Renaming a member therefore silently
        /// breaks both the input case for that state and every attack registered under it.
        /// </summary>
        public enum PlayerStates
        {
            Standing,
            BraceJump,
            BraceRecoveryJump,
            StandingAttack,
            StandingSmashSide,
            StandingSmashUp,
            StandingSmashDown,
            StandingSpecial,
            Walking,
            WalkingAttack,
            Running,
            RunningAttack,
            Skidding,
            Ducking,
            DuckingAttack,
            Jumping,
            Falling,
            RecoveryJump,
            RecoveryFall,
            AirAttack,
            AirSpecial,
            AirSmashLR,
            AirSmashUp,
            AirSmashDown,
            Collapsed,
            KnockedFalling,
            GrabbingLedge,
            GettingUpFromLedge,
            Respawning,
            ArriveOnRespawnPlatform,
            StayOnRespawnPlatform,
            GameOver,
            GetUp,
            GetUpRoll,
            GetUpAttack,
            FollowingGrapple,
            GrappleAttack,
            StunLocked,
            Frozen,
            Shield,
            AirDodge
        }

        public enum AttackStates
        {
            None,
            Attack,
            Smash,
            SmashUp,
            SmashDown,
            Special,
            AirAttack,
            AirSmash,
            AirSmashUp,
            AirSmashDown,
            RecoveryJump,
        }

        /// <summary>
        /// Carries a freshly respawned player for a few seconds. The owner's _Update calls Update
        /// every tick and pins the player to the platform's top while Update returns false. Update
        /// returns true on the tick its life ends, after making the owner fall and drop its
        /// reference to the platform.
        /// </summary>
        internal class RespawnPlatform
        {
            /// <summary>
            /// Static textures are read from the shared texture dictionary when this nested type is
            /// first used, so those three keys must already be loaded by then.
            /// </summary>
            public static Texture2D TexMainPart = DalnoToMinigame._game.textures["platformMain"];
            public static Texture2D TexColoredPart = DalnoToMinigame._game.textures["platformColoredPart"];
            public static Texture2D TexGlowPart = DalnoToMinigame._game.textures["platformGlow"];

            private Point resolution = new Point(32, 32);
            public Vector2 position;
            private Vector2 startPosition;

            /// <summary>
            /// Seconds the platform stays under the player before FallFromRespawnPlatform drops
            /// them.
            /// </summary>
            private float lifeTime = 4;
            public static float timeToStayInvincible = 3f;
            private float timeUntilPlayerCanMove = 3;
            /// <summary>
            /// Makes sure StayOnRespawnPlatform is called only once, on the first tick the platform
            /// reaches rest.
            /// </summary>
            private bool playerCanMove = false;
            /// <summary>
            /// Positive Y points down (gravity adds to velocity.Y), so the platform starts 200 px
            /// higher than its rest point and Update moves it down onto startPosition.
            /// </summary>
            private int yOffsetFromEndPosition = -200;
            private Player owner;

            /// <summary>
            /// Stores the rest point, offsets the moving position by -200 and sets the owner's
            /// invincibleTimer to 4. Since ApplyAttack rejects hits while that timer is at or above
            /// zero, this covers the platform's 4-second lifeTime.
            /// </summary>
            public RespawnPlatform(Player owner, Vector2 position)
            {
                this.startPosition = position;
                this.position = position;
                this.position.Y += yOffsetFromEndPosition;

                this.owner = owner;
                this.owner.invincibleTimer = 4f;
            }

            /// <summary>
            /// Moves the platform toward its rest point with a step chosen from the remaining
            /// fraction (startY - Y) / 200. Example: on the first tick the fraction is 1.0, so it
            /// moves 6 px; after 7 such ticks it has covered 42 px, the fraction is 0.79 and the
            /// step drops to 5.5. lifeTime is tested before it is decremented, so the true result
            /// arrives on the first tick after it has gone below zero.
            /// </summary>
            public bool Update(float delta_time)
            {
                #region Move up
                // The respawn platform rises from 200 px below its resting point; the step shrinks
                // as the remaining distance ratio falls, down to 0.3 px per tick for the last few
                // pixels.
                if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.8)
                    position.Y += 6;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.6)
                    position.Y += 5.5f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.4)
                    position.Y += 5f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.2)
                    position.Y += 4f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.1)
                    position.Y += 2.5f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.066)
                    position.Y += 1.75f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.033)
                    position.Y += 0.6f;
                else if ((startPosition.Y - position.Y) / Math.Abs(yOffsetFromEndPosition) > 0.0)
                    position.Y += 0.3f;
                else
                {
                    // The final 0.3 px steps can overshoot the rest point; once the fraction is no
                    // longer positive the position is snapped exactly to startPosition.Y.
                    position.Y = startPosition.Y;
                    if (!playerCanMove)
                    {
                        playerCanMove = true;
                        // StayOnRespawnPlatform zeroes the owner's actionTimer. This lifts the
                        // 5-second block that _Update sets on arrival and lets HandleInput read
                        // the player's first action.
                        owner.StayOnRespawnPlatform();
                    }
                }
                #endregion

                if (lifeTime < 0)
                {
                    // Also sets the owner's respawnPlatform to null, so _Update stops calling this
                    // method after this tick.
                    owner.FallFromRespawnPlatform();
                    return true;
                }
                else
                {
                    lifeTime -= delta_time;
                    return false;
                }
            }
        }



        /// <summary>
        /// Created only by setCPU; CPUStep dereferences it, so CPUStep must only be called for CPU
        /// players.
        /// </summary>
        private CPUBehavior cpuBehavior;
        private PlayerStates state;
        /// <summary>
        /// Pad that CPUBehavior presses buttons on. Land clears its Up entry for every player, CPU
        /// or not.
        /// </summary>
        public Input virtualInput;
        /// <summary>
        /// The source HandleInput and the movement code read. It defaults to the shared input in
        /// Initialize and is replaced by SetInput or setCPU.
        /// </summary>
        private Input inputSource;
        /// <summary>
        /// While positive, HandleVerticleVelocityInAir pins velocity.Y to the jump speed; Jump sets
        /// it to JUMP_MAX_TIME and _Update counts it down.
        /// </summary>
        private float jumpTimer;
        private bool fallingFast;
        /// <summary>
        /// Counts down in UpdateTimers. Many states wait in _Update for it to reach zero before
        /// moving on. It also serves as the respawn delay, the air-dodge clock and the 5-second
        /// hold on the respawn platform.
        /// </summary>
        private float actionTimer;
        /// <summary>
        /// Counts up from Run; under 0.3 s a direction release returns to Standing, later it starts
        /// a skid.
        /// </summary>
        private float runningTimer;
        /// <summary>
        /// While at or above zero ApplyAttack rejects hits; IsInvincible and the drawing flicker
        /// test for a positive value.
        /// </summary>
        private float invincibleTimer;
        /// <summary>
        /// Set to 0.4 by AttackStanding; while positive, the next DoAttackForCurrentState advances
        /// meleeComboPosition instead of resetting it.
        /// </summary>
        private float comboTimer;
        private float hangingOnTimer;
        /// <summary>
        /// Hit-stop timer used for both sides of a hit: ApplyAttack sets it on the victim and
        /// DidHurting on the attacker. While it is positive, _Update returns early and skips
        /// everything after the stunlock check.
        /// </summary>
        private float stunlockTimer;
        /// <summary>
        /// Set from knockback in EndStunlock and by BreakShield. While it is positive,
        /// KnockedFalling ignores input and steering, and landing in KnockedFalling collapses the
        /// player.
        /// </summary>
        private float lockInputTimer;
        /// <summary>
        /// Set by LockInput. While positive, HandleInput returns at once and free-fall steering is
        /// ignored; the steering checks need it below zero.
        /// </summary>
        private float superlockInputTimer;
        private bool spawningProjectile;
        /// <summary>
        /// The ledge just grabbed. GrabLedge refuses to grab it again until Jump, KnockedFall or
        /// RecoveryJump clears it.
        /// </summary>
        private Platform platformLedgeIgnored;
        private Level level;
        /// <summary>
        /// Maximum seconds between the two presses of a two-button combo in IsComboPressed.
        /// </summary>
        private readonly float MAX_TIME_BETWEEN_COMBO_PRESS = 0.12f;

        /// <summary>
        /// Speeds below are per tick, since velocity is changed once per _Update. Example: running
        /// adds 0.25 per tick and so reaches 2.75 after 11 ticks.
        /// </summary>
        private float MAX_RUNNING_VELOCITY = 2.75f;
        /// <summary>
        /// InitOtherData sets this equal to MaxRunningVelocity, so air drift and ground speed share
        /// one cap.
        /// </summary>
        private float MAX_FALL_SIDE_VELOCITY = 2.00f;
        private float RUNNING_INCREMENT = 0.25f;
        private float SKID_SLOWDOWN = 0.10f;
        private float FALLING_SIDE_INCREMENT = 0.2f;
        private float STOPPING_INCREMENT = 0.50f;
        /// <summary>
        /// Gravity per tick; from rest the fall speed reaches MAX_FALL_VELOCITY of 4 after 25
        /// ticks.
        /// </summary>
        private float FALL_INCREMENT = 0.16f;
        private float FALL_FAST_INCREMENT = 0.8f;
        /// <summary>
        /// Jump speed in px per tick; also used by InitOtherData for the animation's jump impulse
        /// and by BreakShield for its pop-up.
        /// </summary>
        private float JUMP_INCREMENT = 5f;
        /// <summary>
        /// Seconds that jumpTimer holds the upward speed: about four ticks at 60 ticks per second.
        /// </summary>
        private float JUMP_MAX_TIME = 0.07f;
        private float MAX_JUMP_VELOCITY = -5;
        private float MAX_FALL_VELOCITY = 4f;
        /// <summary>
        /// Can be replaced by the MaxJumps entry in the character's OtherData.
        /// </summary>
        private int MAX_JUMPS = 2;
        /// <summary>
        /// Given after a hit is applied and again when stunlock ends, so the same attack cannot hit
        /// twice in a row.
        /// </summary>
        private float TIME_INVINCIBLE_AFTER_HIT = 0.2f;
        private float TIME_INVINCIBLE_AFTER_COLLAPSE = 1.5f;
        /// <summary>
        /// Seconds of stunlock per point of damage: a 25-damage hit gives 0.25 s.
        /// </summary>
        private float STUNLOCK_FACTOR = 0.01f;
        /// <summary>
        /// Static because the shieldCounter field initializer reads it, and a field initializer
        /// cannot read instance fields.
        /// </summary>
        private static float SHIELD_COUNTER_MAX = 3;
        private float TIME_ATTACK_GROUND_A = 0.4f;
        private float TIME_ATTACK_GROUND_B = 0.8f;
        private float TIME_ATTACK_GROUND_DOWN_A = 0.6f;
        private float TIME_STANDING_SMASH_UP = 0.7f;
        private float TIME_STANDING_SMASH_SIDE = 0.7f;
        private float TIME_STANDING_SMASH_DOWN = 0.7f;
        private float TIME_ATTACK_GROUND_LR_A = 0.6f;
        private float TIME_ATTACK_RUNNING_SMASH = 0.6f;
        private float TIME_ATTACK_AIR_A = 0.7f;
        private float TIME_SKID = 0.2f;
        private float TIME_AIR_DODGE = 0.5f;
        /// <summary>
        /// Start-up delay in seconds before a shield or air dodge begins to block hits.
        /// </summary>
        private float TIME_DODGE_SHIELD_DELAY = 0.06f;

        /// <summary>
        /// Fixed ground line, screen height minus 10, used only by OnGround.
        /// </summary>
        public float TEMP_GROUND_POS;

        /// <summary>
        /// True while lockInputTimer is still positive.
        /// </summary>
        public bool InputLocked()
        {
            if (lockInputTimer <= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Starts at 0 and is lowered by the tick time in UpdateTimers; EndStunlock and Respawn
        /// reset it. Its negation is therefore the seconds since the last stunlock ended, which
        /// HitLevelBoundry compares with LAST_ATTACK_KO_CREDIT_LIMIT.
        /// </summary>
        public float time_since_last_attacked;
        /// <summary>
        /// Seconds after a stunlock ends during which a fall out of bounds is still credited to the
        /// last attacker.
        /// </summary>
        public float LAST_ATTACK_KO_CREDIT_LIMIT = 10f;
        /// <summary>
        /// Set to this player in Initialize and Respawn, so a knockout with no attacker counts as a
        /// self destruct in GetKnockedOut.
        /// </summary>
        public Player player_last_attacked_by = null;
        public int last_attacked_damage_amount = 0;
        private string lastAttackName = "";
        private int timesRepeatedAttack = 0;

        /// <summary>
        /// Knockback computed in ApplyAttack and held back during stunlock; EndStunlock turns it
        /// into velocity.
        /// </summary>
        private Vector2 savedKnockbackFromAttack = new Vector2(0, 0);
        private Attack.HitParticleType savedParticleFromAttack = Attack.HitParticleType.None;
        /// <summary>
        /// Seconds a player can hang on a ledge before _Update makes them fall off.
        /// </summary>
        public float TIME_HANGING_ON_UNTIL_FALL = 5;
        /// <summary>
        /// Seconds spent in Respawning before _Update brings the player back.
        /// </summary>
        public float RESPAWN_TIME = 2;
        private int selfDestructs = 0;
        /// <summary>
        /// Shield strength in seconds. Holding the shield drains 1 per second and blocked hits
        /// drain more; it refills at 1 per second otherwise, and a value below zero breaks the
        /// shield.
        /// </summary>
        private float shieldCounter = SHIELD_COUNTER_MAX;
        /// <summary>
        /// Set to TIME_DODGE_SHIELD_DELAY when the shield starts; while still positive, _Draw shows
        /// the transition frame of the shield texture.
        /// </summary>
        private float shieldAnimTimer = 0;
        private bool attackerWasFacingRight = false;
        /// <summary>
        /// Every player this one knocked out, one entry per knockout, so repeats count again.
        /// </summary>
        private List<Player> playersKnockedOut = new List<Player>();
        /// <summary>
        /// One entry per time this player was knocked out; self destructs add this player itself.
        /// </summary>
        private List<Player> playersKnockedOutBy = new List<Player>();

        /// <summary>
        /// Copied from the spawn position in Initialize. Respawn places the collider's left edge
        /// and bottom at this point.
        /// </summary>
        public Vector2 respawnPosition;

        /// <summary>
        /// Collision box in sprite-local pixels; GetColliderGlobal offsets it by position, and
        /// every ground, wall and ledge snap is computed against it.
        /// </summary>
        public Rectangle colliderHB = new Rectangle(33, 25, 14, 31);


        private Vector2 DEFAULT_ATTACK_PUSHBACK = new Vector2(0.7f, -0.5f);
        private float DEFAULT_ATTACK_ANGLE = 20;
        private float DEFAULT_RUNNINGATTACK_ANGLE = 45;
        private Vector2 DEFAULT_DOWN_ATTACK_PUSHBACK = new Vector2(0, 1.5f);
        private Vector2 DEFAULT_UP_ATTACK_PUSHBACK = new Vector2(-9999, 9999.5f);
        public float TIME_ATTACK_BEFORE_DEFAULT = 0.033333333f;
        public float TIME_ATTACK_DURING_DEFAULT = 0.08f;
        public float TIME_ATTACK_AFTER_DEFAULT = 999;
        public float TIME_SPECIAL_BEFORE_DEFAULT = 0.25f;

        /// <summary>
        /// Refilled to MAX_JUMPS on landing, standing and EndStunlock; set to 1 when walking off a
        /// ledge, MAX_JUMPS - 1 when grabbing one and 0 by KnockedFall.
        /// </summary>
        public int jumpsLeft;
        private int damage;
        /// <summary>
        /// While true, _Update plays the current attack's start sound on the first tick its hurtbox
        /// is non-empty, then clears the flag.
        /// </summary>
        public bool needsToSoundAttackThisAnimation = false;
        /// <summary>
        /// 1-based index of the next standing melee move; DoAttackForCurrentState advances it and
        /// wraps at numberOfMeleeMoves.
        /// </summary>
        public int meleeComboPosition = 1;
        /// <summary>
        /// Highest N among the "MeleeN" moves found by InitMoves.
        /// </summary>
        public int numberOfMeleeMoves = 1;

        /// <summary>
        /// Percentage in the normal mode, where hits add to it; remaining stamina when hasStamina
        /// is set, where hits subtract from it.
        /// </summary>
        public int Damage
        {
            get { return damage; }
            set { damage = value; }
        }
        public int LivesLeft
        {
            get { return livesLeft; }
            set { livesLeft = value; }
        }
        public int TimesDied
        {
            get { return timesDied; }
            set { timesDied = value; }
        }
        public bool InfiniteLives
        {
            get { return infiniteLives; }
            set { infiniteLives = value; }
        }
        public bool HasStamina
        {
            get { return hasStamina; }
            set { hasStamina = value; }
        }
        public int SelfDestructs
        {
            get { return selfDestructs; }
            set { selfDestructs = value; }
        }
        /// <summary>
        /// Set once stamina has run out; from then on Fall turns into KnockedFall, HandleInput
        /// ignores input and GrabLedge refuses ledges.
        /// </summary>
        public bool HasHadStaminaDepleyed
        {
            get { return hasHadStaminaDepleted; }
            set { hasHadStaminaDepleted = value; }
        }

        private int livesLeft = 0;
        private bool infiniteLives = false;
        private bool hasStamina = false;
        private bool hasHadStaminaDepleted = false;

        /// <summary>
        /// Spent by AirDodge and given back by landing, BraceJump, Respawn and ApplyAttack.
        /// </summary>
        private bool canAirDodge = true;

        /// <summary>
        /// Set from the current attack's noFalling flag. While the state that started the attack
        /// stays unchanged, _Update zeroes velocity every tick.
        /// </summary>
        private bool dontFallInCurrentState = false;
        /// <summary>
        /// The state recorded when the noFalling attack started; any other state clears
        /// dontFallInCurrentState.
        /// </summary>
        private PlayerStates? playerStateWhenFallForbidden = null;

        /// <summary>
        /// Uses left per state for attacks with an air_limit. ResetAirAttacksLeft refills only
        /// states already present as keys, and HasAirAttacksLeft treats a missing key as unlimited.
        /// </summary>
        public Dictionary<PlayerStates, int> airAttacksLeft = new Dictionary<PlayerStates, int>();
        /// <summary>
        /// Damage multiplier per attack name, between MIN_FATIGUE and 1. Landing or repeating an
        /// attack lowers it, and _Update restores 0.0017 per tick.
        /// </summary>
        public Dictionary<string, float> attackFatigues = new Dictionary<string, float>();

        private float MIN_FATIGUE = 0.25f;

        private bool isCPU = false;

        private int timesDied = 0;
        public int playerNumber = 1;
        public Color playerHudColor = Color.White;
        /// <summary>
        /// Projectiles waiting for their spawn delay. Being hit, interrupted, knocked out or
        /// bracing a jump clears this list and cancels them.
        /// </summary>
        private List<ProjectileStarter> projectiles = new List<ProjectileStarter>();
        /// <summary>
        /// Seconds since the last mid-air jump; RecoveryJump shows the double-jump particle only
        /// when it is over 0.2.
        /// </summary>
        public float airJumpParticleTimer = 0;

        /// <summary>
        /// Both constructors pass the sprite data to the base class and then run the same
        /// Initialize.
        /// </summary>
        public Player(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Texture2D hitboxes, Texture2D hurtboxes,
            AnimationController animation, Level level, bool facingRight = true, bool deferLoadingBoxes = false
        ) : base(
            position, velocity, resolution,
            texture, hitboxes, hurtboxes,
            facingRight, deferLoadingBoxes
        )
        {
            Initialize(level);
        }

        public Player(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Texture2D hitboxes, Texture2D hurtboxes,
            Level level, bool facingRight = true, bool deferLoadingBoxes = false
        ) : base(
            position, velocity, resolution,
            texture, hitboxes, hurtboxes,
            facingRight, deferLoadingBoxes
        )
        {
            Initialize(level);
        }

        /// <summary>
        /// Sound played by Land in normal landings; OtherData's Sounds/Land entry can replace it.
        /// </summary>
        private string landSound = "default_land";

        /// <summary>
        /// Puts the player into a fresh falling state and resets timers, counters, platform lists
        /// and grapple links. Level and the shared input are read here, so the level must be passed
        /// in ready for use.
        /// </summary>
        private void Initialize(Level level)
        {
            // Sets the simulation clock from the host's game time, converted from milliseconds to
            // seconds.
            Active.Core.SimTime.time = (float)(Game1.currentGameTime.TotalGameTime.TotalMilliseconds / 1000d);

            respawnPosition = new Vector2(position.X, position.Y);
            TEMP_GROUND_POS = CunnyFightingGame._game.screenHeight - 10;
            state = PlayerStates.Falling;
            this.level = level;
            jumpTimer = 0;
            actionTimer = 0;
            time_since_last_attacked = 0;
            // Starting with this player as last attacker means an early knockout counts as a self
            // destruct.
            player_last_attacked_by = this;
            jumpsLeft = MAX_JUMPS;
            ResetAirAttacksLeft();
            fallingFast = false;
            damage = 0;
            hangingOnTimer = 0;
            comboTimer = 0;
            hasHadStaminaDepleted = false;
            spawningProjectile = false;
            projectiles.Clear();
            needsToSoundAttackThisAnimation = false;
            runningTimer = 0;
            platformsUnder = new List<Platform>();
            lastStoodOnPlatform = null;
            passingThroughPlatforms = new List<Platform>();
            virtualInput = new Input(false, PlayerSlot.P1, true);
            // The shared input is read until SetInput or setCPU chooses a specific source.
            inputSource = CunnyFightingGame._game.omniInput;
            currentAttackPushbackVector = new Vector2();
            currentAttackDamage = 0;
            invincibleTimer = 0;
            stunlockTimer = 0;
            canAirDodge = true;
            closeRangeZoneFactor = new Vector2(4, 1);
            platformLedgeIgnored = null;
            lockInputTimer = 0;
            playerStateWhenFallForbidden = null;
            dontFallInCurrentState = false;
            forcedMotionStart = new Point(0, 0);
            forcedMotionDestination = new Point(0, 0);
            forcedMotionTimerStart = -1;
            forcedMotionTimer = 0;
            last_attacked_damage_amount = 0;
            entityFrozenBy = null;
            grappleFollowing = null;
            lockedFromDying = false;
            stateForGrapple = null;
            overheadTexture = CunnyFightingGame._game.textures["overhead_cpu"];
        }

        public string GetStateString()
        {
            return state.ToString();
        }

        public PlayerStates GetState()
        {
            return state;
        }

        /// <summary>
        /// Checks whether the collider would reach the fixed ground line after this tick's vertical
        /// move. Example: Y 600, height 80 and velocity 5 give 685, which is grounded when the
        /// screen height is 690 or less, since the line sits at screen height - 10.
        /// </summary>
        private bool OnGround()
        {
            if (position.Y + resolution.Y + velocity.Y >= TEMP_GROUND_POS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switches the player to CPU control: the virtual pad becomes the input source and a
        /// CPUBehavior is created with a tutorial flag from the game's event type. _Update then
        /// stops updating the input, so CPUStep must run each tick to feed the pad.
        /// </summary>
        public void setCPU(Level level)
        {
            overheadTexture = CunnyFightingGame._game.textures["overhead_cpu"];

            isCPU = true;
            virtualInput.SetVirtual();
            inputSource = virtualInput;
            cpuBehavior = new CPUBehavior(this, level, CunnyFightingGame._game.eventType == "tutorial");
        }

        /// <summary>
        /// Example: an input in slot P2 gives the overhead texture key "overhead_p2"; a missing key
        /// throws from the dictionary lookup.
        /// </summary>
        public void SetInput(Input input)
        {
            inputSource = input;
            overheadTexture = CunnyFightingGame._game.textures["overhead_" + input.PlayerSlot.ToString().ToLower()];
        }
        public void OverrideOverheadTexture(string pslot)
        {
            overheadTexture = CunnyFightingGame._game.textures["overhead_" + pslot];
        }

        public bool IsCPU()
        {
            return isCPU;
        }

        /// <summary>
        /// Lets CPUBehavior press pad buttons first, then updates the virtual input so its pressed
        /// and just-pressed sets are current before _Update reads them. The log list keeps the last
        /// 120 step strings and removes the oldest once it has more.
        /// </summary>
        public void CPUStep(float delta_time)
        {
            cpuBehavior.logstring = "";
            cpuBehavior.delta_time = delta_time;
            cpuBehavior.Step();
            virtualInput.Update(delta_time);
            cpuBehavior.logstrings.Add(cpuBehavior.logstring);
            if (cpuBehavior.logstrings.Count > 120)
                cpuBehavior.logstrings.RemoveAt(0);

        }

        /// <summary>
        /// Sets only superlockInputTimer, which blocks HandleInput and air steering for the given
        /// seconds.
        /// </summary>
        public void LockInput(float time)
        {
            superlockInputTimer = time;
        }

        /// <summary>
        /// Crops one animation frame to its visible pixels and returns it as a new texture. When
        /// asked, it also builds a same-size shadow texture with opaque pixels in one fixed color.
        /// On an empty frame or any exception it logs an error and returns a 1x1 texture, so a bad
        /// pose never stops loading.
        /// </summary>
        public Texture2D CreateSubTextureForPose(Texture2D sourceTexture, Rectangle sourceRegion, bool copyToShadow=false)
        {
            try
            {
                #region Cropping new sprite along visible parts spritesheet
                // Reads the whole frame region as a flat row-major array of width × height colors.
                Color[] dataSource = new Color[sourceRegion.Width * sourceRegion.Height];
                texture.GetData(0, sourceRegion, dataSource, 0, dataSource.Length);

                var colors = new List<Color>();

                // Sentinels that stay unchanged if no opaque pixel is found, which the check after
                // the scan relies on.
                int leftmostPixel = 999999;
                int topmostPixel = -1;
                int bottommostPixel = -1;
                int rightmostPixel = -1;

                for (int yy = 0; yy < sourceRegion.Height; yy++)
                {
                    for (int xx = 0; xx < sourceRegion.Width; xx++)
                    {
                        // Row-major index: row yy, column xx of a region 80 wide is yy * 80 + xx.
                        int index = yy * sourceRegion.Width + xx;
                        if (dataSource[index].A != 0)
                        {
                            // The first opaque pixel met in scan order fixes the top row, since
                            // rows are scanned top to bottom.
                            if (topmostPixel == -1)
                                topmostPixel = yy;
                            if (xx < leftmostPixel)
                                leftmostPixel = xx;
                            if (xx > rightmostPixel)
                                rightmostPixel = xx;
                        }
                        else if (index != 0 && dataSource[index - 1].A != 0)
                        {
                            // The bottom row is the latest row where a transparent pixel directly
                            // follows an opaque one in scan order, which includes a row's first
                            // pixel following the end of the row above.
                            bottommostPixel = yy;
                        }
                        if (topmostPixel == -1) continue;
                        colors.Add(dataSource[index]);
                    }
                }

                // Any sentinel still unchanged means the scan found no usable bounds, so a 1x1
                // texture is returned instead of a crop.
                if (leftmostPixel == 999999 || topmostPixel == -1 || rightmostPixel == -1 || bottommostPixel == -1)
                {
                    DalnoToMinigame.monitor.Log($"Error in {nameof(CreateSubTextureForPose)}: Failed to load pose for character {charactername}: Frame region at {sourceRegion.X}, {sourceRegion.Y} appears empty.", LogLevel.Error);
                    return new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
                }

                // Bounds are inclusive: leftmost 10 and rightmost 29 give a width of 20.
                int neededWidth = rightmostPixel - leftmostPixel + 1;
                int neededHeight = bottommostPixel - topmostPixel + 1;

                // The bounds are relative to the frame, so the frame's origin is added to address
                // the spritesheet.
                Rectangle croppedSpriteRectangle = new Rectangle(sourceRegion.X + leftmostPixel, sourceRegion.Y + topmostPixel, neededWidth, neededHeight);
                Color[] visibleValues = new Color[neededWidth * neededHeight];

                texture.GetData(0, croppedSpriteRectangle, visibleValues, 0, visibleValues.Length);

                var texture2D = new Texture2D(Game1.graphics.GraphicsDevice, neededWidth, neededHeight);
                texture2D.SetData(visibleValues);
                #endregion

                // The shadow keeps the cropped size and alpha layout: opaque pixels become one
                // fixed color and transparent ones stay fully transparent. It is stored in
                // winningPoseShadowTexture, not returned.
                if(copyToShadow)
                {
                    Color[] shadowValues = new Color[neededWidth * neededHeight];
                    for (int i = 0; i < visibleValues.Length; i++)
                    {
                        if (visibleValues[i].A != 0)
                        {
                            shadowValues[i] = new Color(20, 16, 19);
                        }
                        else
                        {
                            shadowValues[i] = new Color(0, 0, 0, 0);
                        }
                    }
                    winningPoseShadowTexture = new Texture2D(Game1.graphics.GraphicsDevice, neededWidth, neededHeight);
                    winningPoseShadowTexture.SetData(shadowValues);
                }
                return texture2D;
            }
            catch (Exception ex)
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(CreateSubTextureForPose)}: Failed to load pose for character {charactername}:\n{ex}", LogLevel.Error);
                return new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
            }
        }

        /// <summary>
        /// Turns a spritesheet cell into a pixel rectangle. Example: with an 80 × 80 frame, row 2
        /// and column 3 start at (240, 160).
        /// </summary>
        private Texture2D GetPoseTexture(int row, int column, bool copyToShadow = false)
        {
            #region Crop the region from spritesheet

            int startY = row * (int)resolution.Y;
            int startX = column * (int)resolution.X;

            return CreateSubTextureForPose(this.texture, new Rectangle(startX, startY, (int)resolution.X, (int)resolution.Y), copyToShadow);
            #endregion
        }

        public Texture2D winningPoseTexture;
        /// <summary>
        /// Same as <see cref="winningPoseTexture"/> but all non-transparent colors are replaced with (20, 16, 19), all transparent stay (0, 0, 0, 0)
        /// </summary>
        public Texture2D winningPoseShadowTexture;
        public Texture2D losingPoseTexture;

        /// <summary>
        /// Applies the character's OtherData section; any unknown key, or an unknown sound inside
        /// Sounds, throws, so a typo fails the whole load. Pose textures are cropped here, so the
        /// spritesheet texture must already be set.
        /// </summary>
        public void InitOtherData(Dictionary<string, Dictionary<string, string>> otherData)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in otherData)
            {
                switch (pair.Key)
                {
                    case "MaxJumps":
                        // int.Parse and float.Parse throw on malformed values;
                        // initCharacterMoveData catches that and reports the load as failed.
                        MAX_JUMPS = int.Parse(pair.Value["amount"]); break;
                    case "MaxRunningVelocity":
                        MAX_RUNNING_VELOCITY = float.Parse(pair.Value["amount"]);
                        MAX_FALL_SIDE_VELOCITY = MAX_RUNNING_VELOCITY;
                        break;
                    // Accepted so the key does not throw, but no value is read from it.
                    case "Weight":
                        break;
                    case "WinningPose":
                        // Frame numbers in the data are 1-based; the column passed on is frame -
                        // 1. Only the winning pose asks for a shadow copy.
                        winningPoseTexture = GetPoseTexture(int.Parse(pair.Value["row"]), int.Parse(pair.Value["frame"])-1, true);
                        break;
                    case "LosingPose":
                        losingPoseTexture = GetPoseTexture(int.Parse(pair.Value["row"]), int.Parse(pair.Value["frame"]) - 1);
                        break;

                    case "Sounds":
                        // Iterates otherData["Sounds"], which is the same dictionary as pair.Value
                        // in this case.
                        foreach (KeyValuePair<string, string> soundInfo in otherData["Sounds"])
                        {
                            switch (soundInfo.Key){
                                case "Land":
                                    landSound = soundInfo.Value;
                                    break;
                                default:
                                    throw new Exception($"Error in {nameof(InitOtherData)}: Unexpected sound entry '{soundInfo.Key}' for '{pair.Key}'");
                            }
                        }
                        break;
                    default:
                        throw new Exception($"Error in {nameof(InitOtherData)}: Unexpected entry for OtherData: '{pair.Key}'");
                }
            }
            // Registers the jump impulse with the animation controller after all entries are read;
            // with JUMP_INCREMENT at 5 the impulse is (0, -5).
            animation.SetImpulseValue("_IMPULSE_THIS_JUMP", new Vector2(0, JUMP_INCREMENT * -1));
        }

        /// <summary>
        /// cpu_bias values keyed by lower-cased move name, filled by InitMoves.
        /// </summary>
        public Dictionary<string, float> CPUMoveBiases = new Dictionary<string, float>();

        /// <summary>
        /// Builds every projectile definition first and then every Attack, so moves can name
        /// projectiles regardless of order. Each attack is stored under one or more state keys by
        /// its move name. Any unknown field, move name, projectile or mismatch of projectile and
        /// delay counts throws.
        /// </summary>
        public void InitMoves(Dictionary<string, Dictionary<string, string>> moveData, Dictionary<string, Dictionary<string, string>> projectileData)
        {
            var projectiles = new Dictionary<string, Projectile.ProjectileDef>();
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in projectileData)
            {
                var projectileName = pair.Key;
                projectiles[projectileName] = Projectile.GetProjectileDef(projectileName, pair.Value, animationConstants);
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> pair in moveData)
            {
                Attack attack = new Attack();
                var attackName = pair.Key;
                attack.name = attackName;
                foreach (KeyValuePair<string, string> attackData in pair.Value)
                {
                    // Each field updates the local Attack copy; since Attack is a struct, nothing
                    // reaches statesToAttacks until the copy is stored below.
                    if (attackData.Key == "damage")
                        attack.damage = int.Parse(attackData.Value);
                    else if (attackData.Key == "knock_angle")
                        attack.knockAngle = float.Parse(attackData.Value);
                    else if (attackData.Key == "knock_magnitude")
                    {
                        attack.knockMagnitude = float.Parse(attackData.Value);
                    }
                    else if (attackData.Key == "sound")
                    {
                        attack.startSound = attackData.Value;
                    }
                    else if (attackData.Key == "hit_sound")
                    {
                        attack.hitSound = attackData.Value;
                    }
                    else if (attackData.Key == "sound_delay")
                    {
                        attack.startSoundDelay = float.Parse(attackData.Value);
                    }
                    else if (attackData.Key == "cpu_bias")
                    {
                        attack.cpuMoveBias = float.Parse(attackData.Value);
                        CPUMoveBiases[attackName.ToLower()] = float.Parse(attackData.Value);
                    }
                    else if (attackData.Key == "projectile_spawn_delay")
                    {
                        // A comma list of delays, one per projectile. An entry starting with '_'
                        // names an animation constant turned into seconds by the animation
                        // controller; any other entry is parsed as seconds, so "0.1, 0.25" gives
                        // two delays.
                        var delays = attackData.Value.Split(',');
                        foreach (var delay in delays)
                        {
                            if (delay.Trim().StartsWith('_'))
                            {
                                // animationConstants is filled by initCharacterAnimData, so that
                                // must run first for '_' delays to resolve; otherwise the lookup
                                // fails and this throws.
                                if(animationConstants == null || !animationConstants.TryGetValue(delay.Trim().Remove(0, 1), out string constantValue))
                                    throw new Exception($"Error in {nameof(InitMoves)}: constant {delay.Trim()} does not exist.");

                                float timingValue = AnimationController.GetTimingValueFromConstantValue(constantValue);
                                attack.AddProjectileDelay(timingValue);
                            }
                            else
                            {
                                attack.AddProjectileDelay(float.Parse(delay.Trim()));
                            }
                        }
                    }
                    else if (attackData.Key == "time")
                    {
                        // A trailing 'f' counts frames at 60 per second: "12f" gives 12 / 60 = 0.2
                        // s, while "0.5" is read as 0.5 s.
                        if (attackData.Value.Trim().EndsWith('f'))
                        {
                            int frameAmount = int.Parse(attackData.Value.Trim().Remove(attackData.Value.Trim().Length - 1));
                            attack.time = frameAmount * (1 / 60f);
                        }
                        else
                        {
                            attack.time = float.Parse(attackData.Value);
                        }
                    }
                    else if (attackData.Key == "air_limit")
                        attack.airLimit = int.Parse(attackData.Value);
                    else if (attackData.Key == "no_falling")
                    {
                        // Only the exact trimmed text "true" sets the flag; any other value leaves
                        // it false.
                        if (attackData.Value.Trim() == "true")
                            attack.noFalling = true;
                    }
                    else if (attackData.Key == "during_animation")
                    {
                        attack.duringAnimation = attackData.Value.Trim();
                    }
                    else if (attackData.Key == "success_animation")
                    {
                        attack.successAnimation = attackData.Value.Trim();
                    }
                    else if (attackData.Key == "hit_type")
                    {
                        // Values not listed here leave hitParticleType at None without an error.
                        switch (attackData.Value)
                        {
                            case "small":
                                attack.hitParticleType = Attack.HitParticleType.Small;
                                break;
                            case "big":
                                attack.hitParticleType = Attack.HitParticleType.Big;
                                break;
                            case "blow":
                                attack.hitParticleType = Attack.HitParticleType.Blow;
                                break;
                            case "blunt":
                                attack.hitParticleType = Attack.HitParticleType.Blunt;
                                break;
                            case "strike":
                                attack.hitParticleType = Attack.HitParticleType.Strike;
                                break;
                            case "swift":
                                attack.hitParticleType = Attack.HitParticleType.Swift;
                                break;
                            case "impact":
                                attack.hitParticleType = Attack.HitParticleType.Impact;
                                break;
                        }
                    }
                    else if (attackData.Key == "projectiles")
                    {
                        var projs = attackData.Value.Split(',');
                        foreach (var proj in projs)
                        {
                            // Names are trimmed, and each must be a key of the Projectiles section
                            // or the lookup throws.
                            attack.AddProjectile(projectiles[proj.Trim()]);
                        }
                    }
                    else
                        throw new Exception($"Error in {nameof(InitMoves)}: Unexpected entry for Attack '{attackName}': '{attackData.Key}'");

                }
                // Runs only when there are more projectiles than delays. A single delay is copied
                // to every projectile, so 3 projectiles with "0.2" give [0.2, 0.2, 0.2]; zero or
                // several mismatched delays throw. More delays than projectiles pass unchecked.
                if (attack.projectiles != null && (attack.projectileSpawnDelays == null || attack.projectiles.Count > attack.projectileSpawnDelays.Count))
                {
                    if (attack.projectileSpawnDelays != null && attack.projectileSpawnDelays.Count == 1)
                    {
                        // Broadcast first delay to all projectiles
                        var delay = attack.projectileSpawnDelays[0];
                        attack.projectileSpawnDelays = new List<float>();
                        for (int i = 0; i < attack.projectiles.Count; i++)
                            attack.projectileSpawnDelays.Add(delay);
                    }
                    else throw new Exception($"Error in {nameof(InitMoves)}: Amount of projectiles and delays did not match for Attack '{attackName}'");
                }

                // "MeleeN" moves form the standing combo: "Melee2" sets position 2, raises
                // numberOfMeleeMoves if needed and is stored as "StandingAttack2". A bare "Melee"
                // leaves an empty number, which int.Parse rejects by throwing.
                var comboPosition = 1;
                if (attackName.StartsWith("Melee"))
                {
                    comboPosition = int.Parse(attackName.Substring("Melee".Length));
                    if (comboPosition > numberOfMeleeMoves)
                        numberOfMeleeMoves = comboPosition;
                    attackName = "Melee";
                }

                // Maps each move name to the state keys it serves; several moves fill a ground and
                // an air key so the same attack works in both. Moves with an air_limit also seed
                // airAttacksLeft for those states.
                switch (attackName)
                {
                    case "Melee":
                        // Fills in a default start sound only when the data gave none.
                        attack.startSound = attack.startSound == "" ? "default_attack" : attack.startSound;
                        statesToAttacks[PlayerStates.StandingAttack.ToString() + comboPosition.ToString()] = attack;
                        // Every MeleeN entry writes this same key, so the last melee move read
                        // sets the limit.
                        airAttacksLeft[PlayerStates.StandingAttack] = attack.airLimit;
                        break;
                    case "Special":
                        statesToAttacks[PlayerStates.StandingSpecial.ToString()] = attack;
                        statesToAttacks[PlayerStates.AirSpecial.ToString()] = attack;
                        airAttacksLeft[PlayerStates.StandingSpecial] = attack.airLimit;
                        airAttacksLeft[PlayerStates.AirSpecial] = attack.airLimit;
                        break;
                    case "SpecialHit":
                        statesToAttacks[PlayerStates.StandingSpecial.ToString() + "Hit"] = attack;
                        statesToAttacks[PlayerStates.AirSpecial.ToString() + "Hit"] = attack;
                        break;
                    case "JumpAttack":
                        attack.startSound = attack.startSound == "" ? "air_kick" : attack.startSound;
                        statesToAttacks[PlayerStates.AirAttack.ToString()] = attack;
                        airAttacksLeft[PlayerStates.AirAttack] = attack.airLimit;
                        // The behind variant falls back to the plain jump attack unless a
                        // JumpAttackBehind entry already set it; a later JumpAttackBehind entry
                        // overwrites it anyway.
                        if (!statesToAttacks.ContainsKey(PlayerStates.AirAttack.ToString() + "Behind"))
                        {
                            statesToAttacks[PlayerStates.AirAttack.ToString() + "Behind"] = attack;
                        }
                        break;
                    case "JumpAttackBehind":
                        attack.startSound = attack.startSound == "" ? "air_kick" : attack.startSound;
                        statesToAttacks[PlayerStates.AirAttack.ToString() + "Behind"] = attack;
                        airAttacksLeft[PlayerStates.AirAttack] = attack.airLimit;
                        break;
                    case "SmashUp":
                        attack.startSound = attack.startSound == "" ? "default_attack" : attack.startSound;
                        statesToAttacks[PlayerStates.StandingSmashUp.ToString()] = attack;
                        statesToAttacks[PlayerStates.AirSmashUp.ToString()] = attack;
                        airAttacksLeft[PlayerStates.StandingSmashUp] = attack.airLimit;
                        airAttacksLeft[PlayerStates.AirSmashUp] = attack.airLimit;
                        break;
                    case "DuckAttack":
                        attack.startSound = attack.startSound == "" ? "crouch_kick" : attack.startSound;
                        statesToAttacks[PlayerStates.DuckingAttack.ToString()] = attack;
                        airAttacksLeft[PlayerStates.DuckingAttack] = attack.airLimit;
                        break;
                    case "SmashSide":
                        statesToAttacks[PlayerStates.AirSmashLR.ToString()] = attack;
                        statesToAttacks[PlayerStates.StandingSmashSide.ToString()] = attack;
                        airAttacksLeft[PlayerStates.AirSmashLR] = attack.airLimit;
                        airAttacksLeft[PlayerStates.StandingSmashSide] = attack.airLimit;
                        break;
                    case "SmashDown":
                        attack.startSound = attack.startSound == "" ? "default_attack" : attack.startSound;
                        statesToAttacks[PlayerStates.StandingSmashDown.ToString()] = attack;
                        statesToAttacks[PlayerStates.AirSmashDown.ToString()] = attack;
                        airAttacksLeft[PlayerStates.StandingSmashDown] = attack.airLimit;
                        airAttacksLeft[PlayerStates.AirSmashDown] = attack.airLimit;
                        break;
                    case "RunningAttack":
                        attack.startSound = attack.startSound == "" ? "slide_punch" : attack.startSound;
                        statesToAttacks[PlayerStates.RunningAttack.ToString()] = attack;
                        break;
                    case "RecoveryJump":
                        attack.startSound = attack.startSound == "" ? "super_jump2" : attack.startSound;
                        statesToAttacks[PlayerStates.RecoveryJump.ToString()] = attack;
                        airAttacksLeft[PlayerStates.RecoveryJump] = attack.airLimit;
                        break;
                    case "LedgeClimb":
                        attack.startSound = attack.startSound == "" ? "climb" : attack.startSound;
                        statesToAttacks[PlayerStates.GettingUpFromLedge.ToString()] = attack;
                        break;
                    case "GetUp":
                        statesToAttacks[PlayerStates.GetUpAttack.ToString()] = attack;
                        break;
                    case "GrappleAttack":
                        statesToAttacks[PlayerStates.GrappleAttack.ToString()] = attack;
                        airAttacksLeft[PlayerStates.GrappleAttack] = attack.airLimit;
                        break;
                    default:
                        throw new Exception($"Error in {nameof(InitMoves)}: Unexpected entry for Attack: '{attackName}'");
                }
            }
        }

        /// <summary>
        /// Resolves overlap with one platform using current and previous hitboxes, testing ground,
        /// ceiling, left wall and right wall in that order, with the first match winning. Passable
        /// platforms only ever count as ground, and only when approached from above; solid
        /// platforms that match no side send the player back to the previous position.
        /// </summary>
        public void Collide(Platform with, Rectangle thisHitbox, Rectangle withHitbox, Rectangle prevHitbox, Rectangle withPrevHitbox)
        {
            // We filter out position fix calculation from Platform class
            // because we use player states there to determine how the position fix will occur
            // which isn't needed in Platform reps.

            if (passingThroughPlatforms.Contains(with)) return;

            // Ground Collider
            if (
            (with.IsPassable() && prevHitbox.Bottom <= withPrevHitbox.Top || !with.IsPassable())   // Triggers if the platform is passable (used for right and down jump through platform) &&
             // player's prevBottom is equal or less than platform's prevTop
             // OR if the platform isn't passable.

             && thisHitbox.Bottom >= withHitbox.Top // && player's currentBottom is greater than platform's top
             && thisHitbox.Top < withHitbox.Top     // && player's currentTop is less than platform's top.
                                                    // This means player's vertices Top and Bottom "off-ended" the collider on the platform from top
                                                    //  This means the player will be arround at the top area of the collider + around ocillations on top.

             && !(prevHitbox.Bottom > withHitbox.Top))  // prevHitbox.Bottom isn't greater than the platform's top
            { // "give effect" to the ground
                // Only the first contact records the platform as under the player and as the last
                // one stood on.
                if (!platformsUnder.Contains(with))
                {
                    lastStoodOnPlatform = with;
                    platformsUnder.Add(with);
                }
                // A fast knocked-back fall bounces instead of landing: a downward speed of 6 turns
                // into an upward 3. Slower knocked falls and all other states go through Land.
                if (state == PlayerStates.KnockedFalling && Math.Abs(velocity.Y) > 4)
                    velocity.Y = Math.Abs(velocity.Y) / 2 * -1;
                else
                    Land();

                // Puts the collider's bottom exactly on the platform's top, whether the player
                // landed or bounced.
                var colliderBottom = colliderHB.Bottom;
                position.Y = withHitbox.Top - colliderBottom;

            }
            // Ceiling Collider
            else if (
                // Collider isn't passable platform means it isn't just for vertical (platformer) movement -> do checking
                !with.IsPassable()
                // Player's colliderHB.Top is less or equal to odther platform's bottom -> checking
                && thisHitbox.Top <= withHitbox.Bottom
                // Player's previous top wasn't above the other platform's previous bottom -> checking
                && !(prevHitbox.Top < withPrevHitbox.Bottom)
            )
            {
                // Only upward motion is changed: a knocked player bounces back down at the same
                // speed, others get one tick of gravity so they start falling.
                if (velocity.Y < 0)
                    if (state == PlayerStates.KnockedFalling)
                        velocity.Y = Math.Abs(velocity.Y); // Make player bounce off instead of stopping
                    else
                        velocity.Y = FALL_INCREMENT; // this is used to stop player at the ceiling.

                // Places the collider's top one pixel below the ceiling so the next tick does not
                // touch it again.
                position.Y = withHitbox.Bottom - colliderHB.Top + 1;
                // "give effect" to hitting the ceiling 
                if (state == PlayerStates.KnockedFalling)
                {
                    PlaySound("hit_ceiling_hard");
                    KnockedFall();
                } else
                {
                    PlaySound("hit_ceiling");
                    Fall();
                }
            }
            // Left Wall(?) Collider
            else if (
                // Collider isn't passable platform means it isn't just for vertical (platformer) movement -> do checking
                !with.IsPassable()
                // Player's colliderHB.Left is less or equal to other platform's right edge and the platform starts left of the player == Left wall
                && thisHitbox.Left <= withHitbox.Right && withHitbox.Left < thisHitbox.Left 
                // Player's previous left edge wasn't already inside the platform
                && !(prevHitbox.Left < withHitbox.Right)
            )
            {
                // Stops horizontal motion and puts the collider's left edge on the wall's right
                // edge; hitting a wall also ends a grapple pull without a grapple attack.
                velocity.X = 0;
                position.X = withHitbox.Right - colliderHB.Left ;
                if (state == PlayerStates.FollowingGrapple) EndGrapple(grappleFollowing, null);

            }
            // Right Wall(?) Collider
            else if (
                // Collider isn't passable platform means it isn't just for vertical (platformer) movement -> do checking
                !with.IsPassable()
                // Player's colliderHB.Right is greater or equal to other platform's left -> checking
                && thisHitbox.Right >= withHitbox.Left && withHitbox.Right > thisHitbox.Right
                // Player's previous right edge wasn't already inside the platform
                && !(prevHitbox.Right > withHitbox.Left)
            )
            {
                velocity.X = 0;
                position.X = withHitbox.Left - colliderHB.Right;
                if (state == PlayerStates.FollowingGrapple) EndGrapple(grappleFollowing, null);
            }
            // Otherwise stop the player at the previous position.
            else if (
                // Collider isn't passable platform means it isn't just for vertical (platformer) movement -> do checking
                !with.IsPassable()
              )
            {
                // Overlap that matched no side of a solid platform is undone by restoring the last
                // position.
                position = prevposition;
            }
        }



        /// <summary>
        /// Runs on the attacking side when its current attack connects. It plays the attack's hit
        /// sound, or a random sound tier chosen by damage (30 or more strong, 15 or more moderate,
        /// else small). It gives the attacker hit-stop at 0.01 s per damage point, so a 20-damage
        /// hit holds them 0.2 s. A registered "Hit" attack for the current state, such as
        /// StandingSpecialHit, then starts as a follow-up.
        /// </summary>
        public void DidHurting()
        {
            if (currentAttack.hitSound != "")
            {
                PlaySound(currentAttack.hitSound);

            } else
            {
                if (currentAttack.damage >= 30)
                {
                    PlayRandomSound(new string[] { "strong_hit_1", "strong_hit_2", "strong_hit_3" });
                } else if (currentAttack.damage >= 15)
                {
                    PlayRandomSound(new string[] { "moderate_hit_1", "moderate_hit_2", "strong_hit_3" });
                } else
                {
                    PlayRandomSound(new string[] { "small_hit_1", "small_hit_2", "small_hit_3" });
                }
            }
            stunlockTimer = GetAttackDamage() * STUNLOCK_FACTOR;
            if(statesToAttacks.ContainsKey(state.ToString() + "Hit"))
            {
                DoAttackForCurrentState(false, state.ToString() + "Hit");
            }
        }

        /// <summary>
        /// Handles a hit from a projectile. Respawn states and same-team owners are immune, and the
        /// owner is resolved to a Player for KO credit when possible. A grapple projectile does no
        /// damage: it latches onto this player and freezes them. Any other projectile goes through
        /// ApplyAttack and plays its hit sound only when the hit landed.
        /// </summary>
        public bool GetHurtBy(Projectile otherEntity)
        {

            if (state == PlayerStates.Respawning || state == PlayerStates.StayOnRespawnPlatform || state == PlayerStates.ArriveOnRespawnPlatform)
            {
                return false;
            }
            Entity parent = otherEntity.GetParent();
            Player otherPlayer;
            if (parent == null)
            {
                otherPlayer = null;
            }
            else if (parent.Equals(this))
            {
                otherPlayer = this;
            }
            else if (parent.GetType() == typeof(Player))
            {
                otherPlayer = (Player)parent;
                // Assumes the owning player also has a character plate whenever this player has
                // one.
                if (characterPlate != null && characterPlate.teamIndex == otherPlayer.characterPlate.teamIndex)
                    return false;
            }
            else
            {
                otherPlayer = null;
            }

            // Grapples freeze the target until the grapple is destroyed; see GetFrozenBy and the
            // Frozen handling in _Update.
            if (otherEntity.GetProjectileType() == Projectile.ProjectileType.Grapple)
            {
                otherEntity.GrappleEntity(this);
                GetFrozenBy(otherEntity);
                return true;
            }
            bool didApply = ApplyAttack(otherEntity.GetAttackDamage(), otherEntity.GetAttackPushbackVector(), otherPlayer);
            if (didApply) otherEntity.MakeHitSound();
            return didApply;
        }

        /// <summary>
        /// Handles a melee hit from another player, scaling damage and knockback by the attacker's
        /// fatigue for that attack. Example: a 12-damage attack at fatigue 0.9 deals round(10.8) =
        /// 11 and pushes at 90%. Only a landed hit lowers the attacker's fatigue further.
        /// </summary>
        public bool GetHurtBy(Player otherEntity)
        {
            if (state == PlayerStates.Respawning || state == PlayerStates.StayOnRespawnPlatform || state == PlayerStates.ArriveOnRespawnPlatform)
            {
                return false;
            }
            else if (characterPlate != null && characterPlate.teamIndex == otherEntity.characterPlate.teamIndex)
                return false;
            int damage = (int)Math.Round(otherEntity.GetAttackDamage() * otherEntity.GetAttackFatigue());
            Vector2 knockback = otherEntity.GetAttackPushbackVector() * otherEntity.GetAttackFatigue();
            var success = ApplyAttack(damage, knockback, otherEntity, otherEntity.GetAttack().hitParticleType);
            if (success)
            {
                otherEntity.IncreaseAttackFatigueFromLanding();
            }
            return success;
        }

        /// <summary>
        /// NPC hits pass a null opponent, so KO credit stays with whichever player attacked last.
        /// </summary>
        public bool GetHurtBy(NPC otherEntity)
        {
            if (state == PlayerStates.Respawning || state == PlayerStates.StayOnRespawnPlatform || state == PlayerStates.ArriveOnRespawnPlatform)
            {
                return false;
            }
            return ApplyAttack((int)otherEntity.GetAttackDamage(), otherEntity.GetAttackPushbackVector(), null, otherEntity.GetAttackParticle());
        }


        /// <summary>
        /// While this entity exists and is not destroyed, _Update keeps the player Frozen and
        /// returns early each tick.
        /// </summary>
        private Entity entityFrozenBy = null;
        /// <summary>
        /// Grapple projectile this player either launched or is being pulled along by; while it is
        /// alive, _Update holds off the actionTimer state changes.
        /// </summary>
        private Projectile grappleFollowing = null;
        /// <summary>
        /// State that launched the grapple, used to find the attack and its animation. While it is
        /// set, DoAttackForCurrentState does not queue projectiles.
        /// </summary>
        private PlayerStates? stateForGrapple = null;

        /// <summary>
        /// Cancels any action, shows the knockback animation and enters Frozen. Respawn states are
        /// skipped so a respawning player cannot be caught.
        /// </summary>
        public void GetFrozenBy(Entity entity)
        {

            if (state == PlayerStates.Respawning || state == PlayerStates.StayOnRespawnPlatform || state == PlayerStates.ArriveOnRespawnPlatform)
            {
                return;
            }
            InterruptAction();
            entityFrozenBy = entity;
            animation.SetAnimation("Knockback");
            state = PlayerStates.Frozen;
        }

        /// <summary>
        /// Starts being pulled by this player's own grapple. It remembers the current state, looks
        /// up that state's attack to play its during-animation, then enters FollowingGrapple. If no
        /// attack exists for the state, it logs and returns, leaving the state unchanged but the
        /// grapple already recorded.
        /// </summary>
        public void FollowGrapple(Projectile grapple)
        {
            stateForGrapple = state;
            grappleFollowing = grapple;
            if (!statesToAttacks.TryGetValue(stateForGrapple.ToString(), out var attack))
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(FollowGrapple)}: Attack does not exist for current state'{stateForGrapple}' in entity '{debugName}'", LogLevel.Error);
                return;
            }
            if (animation.Contains(attack.duringAnimation))
                animation.SetAnimation(attack.duringAnimation);
            else
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(FollowGrapple)}: Animation '{attack.duringAnimation}' does not exist for entity '{debugName}'", LogLevel.Error);
            }
            state = PlayerStates.FollowingGrapple;

        }

        public void ClearGrapple()
        {
            grappleFollowing = null;
            stateForGrapple = null;
        }

        /// <summary>
        /// Ends a grapple pull. Reaching a different Player starts the GrappleAttack, or a plain
        /// fall if that move is missing. Anything else, including a wall or a lost target, ends in
        /// a plain fall. The grapple projectile is destroyed, and stateForGrapple is cleared only
        /// after GrappleAttack has run, so that attack queues no projectiles.
        /// </summary>
        public void EndGrapple(Projectile grapple, Entity grappledEntity)
        {
            if (grappledEntity != null && grappledEntity.GetType() == typeof(Player) && grappledEntity != this)
            {
                if (!statesToAttacks.TryGetValue("GrappleAttack", out var attack))
                {
                    // error
                    DalnoToMinigame.monitor.Log($"Error in {nameof(EndGrapple)}: Attack does not exist for current state 'GrappleAttack' in entity '{debugName}'", LogLevel.Error);
                    Fall();
                    state = PlayerStates.Falling;
                    animation.SetAnimation("Fall");
                    
                }
                else
                {
                    // stun the opponent in the other.
                    GrappleAttack();
                }

            }
            else
            {
                // fall
                Fall();
                state = PlayerStates.Falling;
                animation.SetAnimation("Fall");
            }

            if (grapple != null)
            {
                grapple.Destroy();
            }
            stateForGrapple = null;
        }


        /// <summary>
        /// Applies a hit and returns whether it landed. Checks run in order: a grappling opponent,
        /// zero or negative damage, stunlock, an active air dodge, invincible states,
        /// invincibleTimer at or above zero, and an active shield. A landed hit sets knockback
        /// animation, hit-stop, damage or stamina loss, KO credit and a stored knockback, then
        /// enters StunLocked. Example: at 40% a 12-damage hit gives 52%, 0.12 s stunlock, and
        /// pushback (2, -1) grows by 1 + 52/75 to about (3.39, -1.69).
        /// </summary>
        public bool ApplyAttack(int damageAmount, Vector2 pushback, Player opponent, Attack.HitParticleType hitParticleType = Attack.HitParticleType.None)
        {
            if (opponent != null && opponent.state == PlayerStates.FollowingGrapple) return false;
            if (damageAmount <= 0)
            {
                return false;
            }
            if (state == PlayerStates.StunLocked) return false;
            else if (state == PlayerStates.AirDodge && actionTimer <= TIME_AIR_DODGE - TIME_DODGE_SHIELD_DELAY)
            {
                // The dodge only blocks once its first 0.06 s have passed: from actionTimer 0.44
                // down to 0, since it starts at 0.5.
                return false;
            }
            else if (INVINCIBLE_STATES.Contains(state))
            {
                return false;
            }
            else if (invincibleTimer >= 0)
            {
                return false;
            }
            else if (state == PlayerStates.Shield && shieldCounter <= SHIELD_COUNTER_MAX - TIME_DODGE_SHIELD_DELAY)
            {
                // A raised shield blocks once its counter has drained below 2.94, i.e. after about
                // 0.06 s when raised full. Each blocked hit drains damage / 30: a 15-damage hit
                // costs 0.5.
                shieldCounter -= damageAmount / 30f;
                return false;
            }
            {
                animation.SetAnimation("Knockback");
                #region Set invincibility and stunlock cooldown
                // A short invincibility so the same attack cannot register twice during this
                // stunlock.
                invincibleTimer = TIME_INVINCIBLE_AFTER_HIT;
                // Hits during an existing stunlock extend it rather than restart it.
                if (stunlockTimer > 0)
                    stunlockTimer += damageAmount * STUNLOCK_FACTOR;
                else
                    stunlockTimer = damageAmount * STUNLOCK_FACTOR;
                #endregion

                // In stamina mode the first hit that empties stamina records the knockout
                // immediately, credited to the opponent or, for hits without one, the last
                // attacker; later hits only keep it at zero.
                if (hasStamina)
                {
                    damage -= damageAmount;
                    if (damage <= 0)
                    {
                        damage = 0;
                        if (!hasHadStaminaDepleted)
                        {
                            if (opponent == null)
                            {
                                GetKnockedOut(player_last_attacked_by);
                                hasHadStaminaDepleted = true;
                            }
                            else
                            {
                                GetKnockedOut(opponent);
                                hasHadStaminaDepleted = true;
                            }
                        }
                        hasHadStaminaDepleted = true;
                    }
                }
                else
                {
                    damage += damageAmount;
                }
                last_attacked_damage_amount = damageAmount;

                if (opponent != null)
                {
                    player_last_attacked_by = opponent;
                }

                spawningProjectile = false;
                projectiles.Clear();

                velocity.X = velocity.Y = 0;

                Vector2 newKnockback;
                newKnockback = new Vector2();
                newKnockback.X = pushback.X * (damage / 100f);
                newKnockback.Y = pushback.Y * (damage / 100f);

                // In the percentage mode knockback grows with accumulated damage: factor 1 +
                // damage / 75, so 75% doubles it. Stamina mode keeps the raw pushback.
                if (!hasStamina) pushback = pushback + (pushback * (damage / 75f));
                savedKnockbackFromAttack = pushback;
                savedParticleFromAttack = hitParticleType;

                // Velocity was zeroed above, so the player freezes in place until EndStunlock
                // releases the stored knockback.
                state = PlayerStates.StunLocked;
                canAirDodge = true;

                StopAllSoundCues();
                PlayRandomSound(new string[] { "default_hit", "moderate_hit_1", "moderate_hit_2" });
                return true;
            }
        }

        /// <summary>
        /// Records one knockout of this player. A null or self opponent counts as a self destruct;
        /// otherwise the opponent is credited. Either way timesDied rises and the level shows a
        /// minus marker for this player.
        /// </summary>
        public void GetKnockedOut(Player opponent)
        {
            StopAllSoundCues();
            needsToSoundAttackThisAnimation = false;
            if (opponent == null)
            {
                selfDestructs++;
                playersKnockedOutBy.Add(this);
            }
            else if (opponent == this)
            {
                selfDestructs++;
                playersKnockedOutBy.Add(this);
            }
            else
            {
                opponent.AddKnockout(this);
                playersKnockedOutBy.Add(opponent);
            }
            timesDied++;
            Level._level.addScorePlusMinusDisplay(this, false);
        }
        /// <summary>
        /// Called on the scorer; shows a plus marker and adds the victim once per knockout.
        /// </summary>
        public void AddKnockout(Player knockedoutPlayer)
        {
            playersKnockedOut.Add(knockedoutPlayer);
            Level._level.addScorePlusMinusDisplay(this, true);
        }

        public int GetKnockoutsMade()
        {
            return playersKnockedOut.Count;
        }

        public int GetTimesKnockedOut()
        {
            return playersKnockedOutBy.Count;
        }

        /// <summary>
        /// Counts knockouts received from anyone but this player itself.
        /// </summary>
        public int GetTimesKnockedOutByAnotherPlayer()
        {
            var i = 0;
            foreach (Player entry in playersKnockedOutBy)
            {
                if (entry != this) i++;
            }
            return i;
        }

        /// <summary>
        /// Knockouts made minus knockouts received, self destructs included: 3 made and 2 received
        /// give 1.
        /// </summary>
        public int GetKOScore()
        {
            return playersKnockedOut.Count - playersKnockedOutBy.Count;
        }

        /// <summary>
        /// Refills only states already present in airAttacksLeft, each to its attack's air_limit or
        /// 999999 when no attack is registered.
        /// </summary>
        public void ResetAirAttacksLeft()
        {
            foreach (KeyValuePair<PlayerStates, int> entry in airAttacksLeft)
            {
                airAttacksLeft[entry.Key] = GetAirAttacksLeftStartingAmount(entry.Key);
            }
        }

        /// <summary>
        /// A state absent from the dictionary always has uses left.
        /// </summary>
        public bool HasAirAttacksLeft(PlayerStates stateToCheck)
        {
            if (airAttacksLeft.ContainsKey(stateToCheck) && airAttacksLeft[stateToCheck] <= 0) return false;
            return true;
        }

        /// <summary>
        /// For StandingAttack the key includes the current combo position, matching how
        /// DoAttackForCurrentState looks attacks up.
        /// </summary>
        public int GetAirAttacksLeftStartingAmount(PlayerStates? stateToCheck = null)
        {
            if (stateToCheck == null) stateToCheck = state;
            string stateName = stateToCheck.ToString();
            if (stateToCheck == PlayerStates.StandingAttack)
            {
                stateName += meleeComboPosition.ToString();
            }
            if (!statesToAttacks.TryGetValue(stateName, out var attack))
            {
                return 999999;
            }
            return attack.airLimit;
        }

        /// <summary>
        /// Ends hit-stop: releases the stored knockback as velocity, starts a knocked fall if the
        /// vertical part is over 1, locks input, restores jumps and air attacks and spawns the hit
        /// particle. It also restarts the KO credit clock and gives TIME_INVINCIBLE_AFTER_HIT.
        /// </summary>
        public void EndStunlock()
        {
            time_since_last_attacked = 0;
            velocity = savedKnockbackFromAttack;
            if (Math.Abs(savedKnockbackFromAttack.Y) > 1f)
            {
                KnockedFall();
            } else
            {
                Fall();
            }
            // Input lock lasts a third of the horizontal knockback in seconds: a knock of 3.6
            // locks for 1.2 s, added to any lock already running.
            float lockTime = Math.Abs(savedKnockbackFromAttack.X) / 3;
            if (lockInputTimer > 0)
                lockInputTimer += lockTime;
            else
                lockInputTimer = lockTime;
            jumpsLeft = MAX_JUMPS;
            ResetAirAttacksLeft();

            // A coin flip picks the particle's facing, except for Swift hits, which follow the
            // knock's direction.
            Random rnd = new Random();
            var particleDirection = true;
            if (rnd.Next(2) == 0) {
                particleDirection = false;
            }

            // Without a particle type from the attack, one is chosen from the knockback: downward
            // Y over 2 gives Swift, else X over 2 Blunt, X over 1 Big, otherwise Small.
            if (savedParticleFromAttack == Attack.HitParticleType.None)
            {
                if (savedKnockbackFromAttack.Y > 2)
                {
                    level.SpawnParticle(this, "HitSwift", 112, 79, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
                }
                else if (savedKnockbackFromAttack.X > 2)
                    level.SpawnParticle(this, "HitBlunt", 64, 44, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
                else if (savedKnockbackFromAttack.X > 1)
                    level.SpawnParticle(this, "HitBig", 32, 32, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
                else
                    level.SpawnParticle(this, "HitSmall", 32, 32, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            } else if (savedParticleFromAttack == Attack.HitParticleType.Big)
            {
                level.SpawnParticle(this, "HitBig", 32, 32, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Blow)
            {
                level.SpawnParticle(this, "HitBlow", 64, 47, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Blunt)
            {
                level.SpawnParticle(this, "HitBlunt", 64, 44, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Impact)
            {
                level.SpawnParticle(this, "HitImpact", 96, 62, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Small)
            {
                level.SpawnParticle(this, "HitSmall", 32, 32, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Strike)
            {
                level.SpawnParticle(this, "HitStrike", 32, 53, GetGlobalHitboxCenterPos().ToPoint(), particleDirection, true);
            }
            else if (savedParticleFromAttack == Attack.HitParticleType.Swift)
            {
                if(savedKnockbackFromAttack.X >= 0)
                {
                    level.SpawnParticle(this, "HitSwift", 112, 79, GetGlobalHitboxCenterPos().ToPoint(), true, true);
                } else
                {
                    level.SpawnParticle(this, "HitSwift", 112, 79, GetGlobalHitboxCenterPos().ToPoint(), false, true);
                }
                
            }

            // Reset so a later hit without a particle type does not reuse this one.
            savedParticleFromAttack = Attack.HitParticleType.None;

            invincibleTimer = TIME_INVINCIBLE_AFTER_HIT;

        }

        public void LandAttack()
        {
            PlaySound("default_land");
            if (state == PlayerStates.RunningAttack)
            {
                velocity.X = 0;
            }
        }

        /// <summary>
        /// Reacts to losing the ground. Grounded states fall with a single jump left; a standing
        /// special carries on as an air special. A stamina-depleted player falls knocked back. A
        /// ground-roll is pushed back inside the last platform's edges. Stunned or frozen players
        /// are left as they are.
        /// </summary>
        public void FallIfNeeded()
        {
            if (stunlockTimer > 0 || FROZEN_STATES.Contains(state)) return;
            if (GROUNDED_STATES.Contains(state))
            {
                velocity.Y = 0;
                // Walking off an edge keeps one jump instead of the full MAX_JUMPS.
                jumpsLeft = 1;
                fallingFast = false;
                if(state == PlayerStates.StandingSpecial)
                {
                    state = PlayerStates.AirSpecial;
                }
                else
                {
                    InterruptAction();
                    animation.SetAnimation("Fall");
                    state = PlayerStates.Falling;
                    if(hasStamina && damage <= 0)
                    {
                        animation.SetAnimation("Knockback");
                        state = PlayerStates.KnockedFalling;
                    }
                }
            }
            else if (state == PlayerStates.GetUpRoll)
            {
                // Moves the collider just past the platform edge it rolled beyond, one pixel back
                // onto the platform side.
                var platformHB = lastStoodOnPlatform.GetHitboxGlobal();
                var col = GetColliderGlobal();
                if (col.Left >= platformHB.Right) position.X -= (col.Left - platformHB.Right + 1);
                else if (col.Right <= platformHB.Left) position.X += (platformHB.Left - col.Right + 1);
            }

            platformsUnder.Clear();
        }

        /// <summary>
        /// Carries a grounded player by each platform's movement since its previous position and
        /// snaps the collider bottom one pixel below that platform's sprite top. Players not in a
        /// grounded state lose their platform list instead.
        /// </summary>
        public void MoveWithPlatformIfNeeded()
        {
            if (GROUNDED_STATES.Contains(state))
            {
                foreach (Platform platform in platformsUnder)
                {
                    if (platform.position == platform.prevposition) continue;
                    var offset = platform.position - platform.prevposition;
                    position += offset;

                    var colliderBottom = colliderHB.Bottom;
                    var platHitHB = DalnoToMinigame.GetSpriteHitboxGlobal(platform);
                    var platformTop = platHitHB.Top;
                    position.Y = platformTop - colliderBottom + 1;
                }
            }
            else
            {
                platformsUnder.Clear();
            }
        }

        /// <summary>
        /// Handles touching ground. Horizontal speed, jumps, air attacks, air dodge and fast fall
        /// are reset first. A knocked player with input still locked, or a stamina-depleted one,
        /// collapses with a hard-impact particle and 1.5 s invincibility. An air attack carries on
        /// as its ground counterpart without restarting; other states stand and cancel their
        /// action. The chosen land sound plays last.
        /// </summary>
        public void Land()
        {
            velocity.X = 0;
            jumpsLeft = MAX_JUMPS;
            ResetAirAttacksLeft();
            canAirDodge = true;
            fallingFast = false;
            // Releases the CPU pad's Up so a held jump press does not carry over into the next
            // ground state.
            virtualInput.virtualPad[MinigameButtons.Up] = false;
            string landSoundToPlay = landSound;
            if (state == PlayerStates.KnockedFalling && lockInputTimer > 0 || hasHadStaminaDepleted)
            {
                landSoundToPlay = "hit_floor_hard";
                velocity.X = 0;
                velocity.Y = 0;
                state = PlayerStates.Collapsed;
                animation.SetAnimation("Collapsed");
                invincibleTimer = TIME_INVINCIBLE_AFTER_COLLAPSE;

                // The particle sits at the hitbox's bottom center, raised 9 px.
                var point = new Point(GetHitboxGlobal().Center.X, GetHitboxGlobal().Bottom);
                point.Y -= 9;

                level.SpawnParticle(this, "HardImpact", 80, 17, point, true);
            }
            else if (state == PlayerStates.AirSpecial || state == PlayerStates.StandingSpecial)
            {
                // The attack's actionTimer keeps running from the air, so its remaining time
                // finishes on the ground.
                velocity.Y = 0;
                state = PlayerStates.StandingSpecial;
            }
            else if (state == PlayerStates.AirAttack)
            {
                velocity.Y = 0;
                state = PlayerStates.StandingAttack;
            }
            else if (state == PlayerStates.AirSmashDown)
            {
                velocity.Y = 0;
                state = PlayerStates.StandingSmashDown;
            }
            else if (state == PlayerStates.AirSmashUp)
            {
                velocity.Y = 0;
                state = PlayerStates.StandingSmashUp;
            }
            else if (state == PlayerStates.AirSmashLR)
            {
                velocity.Y = 0;
                state = PlayerStates.StandingSmashSide;
            }
            else if (state == PlayerStates.GrappleAttack)
            {
                velocity.Y = 0;
                state = PlayerStates.GrappleAttack;
            }
            else if (state == PlayerStates.Collapsed || state == PlayerStates.GettingUpFromLedge)
            {

            }
            else
            {
                // Standing first, then InterruptAction stops sounds and queued projectiles from
                // any air action that was in progress.
                Stand();
                InterruptAction();
            }
            this.PlaySound(landSoundToPlay);
        }

        /// <summary>
        /// Enters Standing with full jumps and the idle animation, then finds what is underfoot
        /// with a one-pixel-high strip just below the collider. Example: a collider at (133, 75,
        /// 14, 31) ends at Y 106, so the strip is (133, 107, 14, 1).
        /// </summary>
        private void Stand()
        {
            if (hasStamina && hasHadStaminaDepleted) KnockedFall();
            velocity.Y = 0;
            jumpsLeft = MAX_JUMPS;
            ResetAirAttacksLeft();
            fallingFast = false;
            state = PlayerStates.Standing;
            animation.SetAnimation("Idle");

            Rectangle col = GetColliderGlobal();
            col.Y = col.Bottom + 1;
            col.Height = 1;
            foreach (Platform platform in Level._level.GetPlatforms())
            {
                if (platform.GetHitboxGlobal().Intersects(col)) {
                    lastStoodOnPlatform = platform;
                    if(!platformsUnder.Contains(platform))
                        platformsUnder.Add(platform);
                }
            }
        }

        /// <summary>
        /// Returns colliding global hitbox for this character.
        /// </summary>
        /// <returns></returns>
        public Rectangle GetColliderGlobal()
        {
            // Adds colliderHB to the rounded position: position (100, 50) gives (133, 75, 14, 31).
            return new Rectangle((int)Math.Round(position.X + colliderHB.Left), (int)Math.Round(position.Y + colliderHB.Top), colliderHB.Width, colliderHB.Height);
        }

        /// <summary>
        /// Same box at the previous position; Collide compares both to tell from which side the
        /// player arrived.
        /// </summary>
        public Rectangle GetColliderGlobalPrev()
        {
            return new Rectangle((int)Math.Round(prevposition.X + colliderHB.Left), (int)Math.Round(prevposition.Y + colliderHB.Top), colliderHB.Width, colliderHB.Height);
        }

        #region Respawn handling 

        /// <summary>
        /// Marks the player as arriving on the respawn platform and re-enables knockouts, which
        /// HitLevelBoundry blocked after the last one.
        /// </summary>
        private void ArriveOnRespawnPlatform()
        {
            animation.SetAnimation("Idle");

            var y = -colliderHB.Bottom + 20;
            var x = -colliderHB.Center.X + 16;

            playerOffsetFromRestartPlatform = new Vector2(x, y);

            state = PlayerStates.ArriveOnRespawnPlatform;
            lockedFromDying = false;
        }

        /// <summary>
        /// Lets the player act from the platform: zeroes the action and input-lock timers, stops
        /// forced motion on its next tick, and enters StayOnRespawnPlatform, which HandleInput
        /// handles.
        /// </summary>
        private void StayOnRespawnPlatform()
        {

            actionTimer = 0;
            forcedMotionTimer = 0;
            lockInputTimer = 0;
            state = PlayerStates.StayOnRespawnPlatform;
        }

        /// <summary>
        /// Drops the reference so _Update stops pinning the player and RespawnPlatform.Update stops
        /// being called.
        /// </summary>
        private void FallFromRespawnPlatform()
        {
            Fall();
            respawnPlatform = null;
        }

        private Vector2 playerOffsetFromRestartPlatform = new Vector2();
        private RespawnPlatform respawnPlatform = null;

        /// <summary>
        /// Restores a knocked-out player: clears actions, damage, grapple and attacker records,
        /// places the collider at respawnPosition and creates a new RespawnPlatform, which also
        /// grants 4 s of invincibility. Callers then set the state and offset; see _Update's
        /// Respawning case and MoveToRespawnForSuddenDeath.
        /// </summary>
        private void Respawn()
        {
            InterruptAction();
            // The HUD digits restart 30 px lower with no sideways offset; UpdateHudNumberPositions
            // slides them back.
            number1Offset.X = number2Offset.X = number3Offset.X = number4Offset.X = 0;
            number1Offset.Y = number2Offset.Y = number3Offset.Y = number4Offset.Y = 30;
            Fall();
            lastStoodOnPlatform = null;
            visible = true;
            enabled = true;
            // Puts the collider's left edge at respawnPosition.X and its bottom at
            // respawnPosition.Y.
            position.X = respawnPosition.X - colliderHB.Left;
            position.Y = respawnPosition.Y - colliderHB.Bottom;
            dontFallInCurrentState = false;
            velocity.X = 0;
            canAirDodge = true;
            velocity.Y = 0;
            damage = 0;
            entityFrozenBy = null;
            grappleFollowing = null;
            lastAttackName = "";
            playerStateWhenFallForbidden = null;
            last_attacked_damage_amount = 0;
            time_since_last_attacked = 0;
            player_last_attacked_by = this;
            stateForGrapple = null;
            respawnPlatform = new RespawnPlatform(this, respawnPosition);
            runningTimer = 0;
            hangingOnTimer = 0;
            lockInputTimer = 0;
            superlockInputTimer = 0;
        }

        /// <summary>
        /// Cancels the current action: stops sound cues, zeroes actionTimer and drops any
        /// projectiles still waiting to spawn.
        /// </summary>
        public void InterruptAction()
        {
            StopAllSoundCues();
            actionTimer = 0;
            spawningProjectile = false;
            needsToSoundAttackThisAnimation = false;
            projectiles.Clear();
        }

        private bool lockedFromDying = false;

        /// <summary>
        /// Handles leaving the death bounds once per life: spawns an elimination effect at the
        /// screen edge nearest the player, records the knockout with credit rules, takes a life and
        /// enters Respawning for RESPAWN_TIME seconds. Respawn states and a player already handled
        /// since the last arrival are ignored.
        /// </summary>
        public void HitLevelBoundry()
        {
            if (lockedFromDying) return;
            if (state == PlayerStates.Respawning || state == PlayerStates.StayOnRespawnPlatform || state == PlayerStates.ArriveOnRespawnPlatform)
            {
                return;
            }
            // Pixel size of the elimination particle.
            var width = 240;
            var height = 514;
            var pos = level.GetOffscreenIndicatorPosition(GetGlobalHitboxCenterPos(), 32, out int dir);
            Point particleCenterPoint = new Point();
            Vector2 newCenterPos = GetGlobalHitboxCenterPos();
            // Clamps the center to the visible screen so the effect is drawn at an edge even when
            // the player is far outside.
            if (newCenterPos.X > CunnyFightingGame._game.GetScreenBounds().Right)
                newCenterPos.X = CunnyFightingGame._game.GetScreenBounds().Right;
            else if (newCenterPos.X < CunnyFightingGame._game.GetScreenBounds().Left)
                newCenterPos.X = CunnyFightingGame._game.GetScreenBounds().Left;
            if (newCenterPos.Y > CunnyFightingGame._game.GetScreenBounds().Bottom)
                newCenterPos.Y = CunnyFightingGame._game.GetScreenBounds().Bottom;
            else if (newCenterPos.Y < CunnyFightingGame._game.GetScreenBounds().Top)
                newCenterPos.Y = CunnyFightingGame._game.GetScreenBounds().Top;
            // The direction code from the level picks which screen edge to use and how far to
            // rotate the effect: codes 1-2 the right edge rotated -90°, 6-7 the left edge rotated
            // 90°, 3-5 the bottom unrotated, and any other code the bottom rotated 180°.
            if (dir >= 1 && dir <= 2)
            {
                particleCenterPoint = new Point(CunnyFightingGame._game.GetScreenBounds().Right, (int)(newCenterPos.Y - height / 2));
                Vector2 fixedOffset = new Vector2(630, 390);
                level.SpawnParticle(this, "EliminatedBelow", width, height, particleCenterPoint, facingRight, true, null, false, MathHelper.ToRadians(-90), fixedOffset);
            }
            else if (dir >= 6 && dir <= 7)
            {
                particleCenterPoint = new Point(CunnyFightingGame._game.GetScreenBounds().Left, (int)(newCenterPos.Y - height / 2));
                Vector2 fixedOffset = new Vector2(-395, 625);
                level.SpawnParticle(this, "EliminatedBelow", width, height, particleCenterPoint, facingRight, true, null, false, MathHelper.ToRadians(90), fixedOffset);
            }
            else if (dir >= 3 && dir <= 5)
            {
                particleCenterPoint = new Point((int)newCenterPos.X, (int)Math.Round(CunnyFightingGame._game.GetScreenPosition().Y + CunnyFightingGame._game.screenHeight) - height / 2);
                level.SpawnParticle(this, "EliminatedBelow", width, height, particleCenterPoint, facingRight, true);
            }
            else
            {
                particleCenterPoint = new Point((int)newCenterPos.X, (int)Math.Round(CunnyFightingGame._game.GetScreenPosition().Y + CunnyFightingGame._game.screenHeight) - height / 2);
                Vector2 fixedOffset = new Vector2(238, 760);
                level.SpawnParticle(this, "EliminatedBelow", width, height, particleCenterPoint, facingRight, true, null, false, MathHelper.ToRadians(180), fixedOffset);
            }

            var centerPos = GetGlobalHitboxCenterPos();
            // In stamina mode damage is remaining stamina and is zeroed here. If stamina already
            // ran out, ApplyAttack recorded the knockout then, so none is recorded again.
            if (hasStamina)
            {
                damage = 0;
                // Knockouts within the credit window go to the last attacker; otherwise they count
                // as a self destruct. A player whose stamina already ran out was counted by
                // ApplyAttack then.
                if (!hasHadStaminaDepleted)
                {
                    // Example: stunlock ended 3 s ago, so time_since_last_attacked is -3 and 3 <
                    // 10 credits the last attacker; after 12 s it counts as a self destruct.
                    if (-time_since_last_attacked < LAST_ATTACK_KO_CREDIT_LIMIT && player_last_attacked_by != null) // knockouts within the credit limit are credited to the last attacker.
                    {
                        GetKnockedOut(player_last_attacked_by);
                    }
                    else
                    {
                        GetKnockedOut(this);
                    }
                }
                hasHadStaminaDepleted = true;
            } else
            {
                if (-time_since_last_attacked < LAST_ATTACK_KO_CREDIT_LIMIT && player_last_attacked_by != null) // knockouts within the credit limit are credited to the last attacker.
                {
                    GetKnockedOut(player_last_attacked_by);
                }
                else
                {
                    GetKnockedOut(this);
                }
            }
            // Stays set until ArriveOnRespawnPlatform, so the player cannot be knocked out again
            // while outside the bounds.
            lockedFromDying = true;
            visible = false;
            // Can go below zero; the Respawning case in _Update respawns only with infinite lives
            // or lives above zero.
            livesLeft--;
            actionTimer = RESPAWN_TIME;
            projectiles.Clear();
            spawningProjectile = false;
            needsToSoundAttackThisAnimation = false;
            velocity = Vector2.Zero;
            state = PlayerStates.Respawning;

            Audio.PlaySound("ko", 1, true);
        }

        #endregion


        /// <summary>
        /// Switches to stamina mode, where damage counts down from the given amount.
        /// </summary>
        public void SetStamina(int amount)
        {
            damage = amount;
            hasStamina = true;
        }

        public void SetDamage(int damageamount, float knockangle, float knockmagnitude)
        {
            Vector2 knockVector = DalnoToMinigame.AngleToVector(knockangle, knockmagnitude);
            SetDamage(damageamount, knockVector);
        }

        /// <summary>
        /// Stores the attack's damage and knock vector for the next hit, mirroring X when facing
        /// left: a knock of (2, -1) becomes (-2, -1).
        /// </summary>
        public void SetDamage(int damage, Vector2 knockVector)
        {
            // Reflect knockback if !facingRight
            if(!facingRight)
                knockVector.X *= -1;
            currentAttackPushbackVector = knockVector;
            currentAttackDamage = damage;
        }

        private Vector2 currentAttackPushbackVector;
        private int currentAttackDamage;
        private Attack currentAttack;

        public Vector2 GetAttackPushbackVector()
        {
            return currentAttackPushbackVector;
        }

        /// <summary>
        /// Wears down an attack that just landed. The first landing only creates the entry at 1;
        /// later landings subtract 0.15 for names containing special, running or recovery and 0.025
        /// otherwise, with a floor of 0.25. Example: a normal attack landed 10 times in quick
        /// succession ends near 1 - 9 × 0.025 = 0.775, before the regain in _Update.
        /// </summary>
        public void IncreaseAttackFatigueFromLanding()
        {
            if (!attackFatigues.TryGetValue(currentAttack.name, out float fatigue))
            {
                fatigue = 1f;
            }
            else
            {
                if (currentAttack.name.ToLower().Contains("special") || currentAttack.name.ToLower().Contains("running") || currentAttack.name.ToLower().Contains("recovery"))
                    fatigue -= 0.15f; // heavy attacks decrease faster
                else
                    fatigue -= 0.025f;
            }
            if (fatigue < MIN_FATIGUE)
                fatigue = MIN_FATIGUE;
            attackFatigues[currentAttack.name] = fatigue;

        }

        /// <summary>
        /// Same rules as a landing but 0.015 per repeat for normal attacks; DoAttackForCurrentState
        /// calls it when the same attack is started twice in a row.
        /// </summary>
        public void IncreaseAttackFatigueFromRepeatAttack()
        {
            if (!attackFatigues.TryGetValue(currentAttack.name, out float fatigue))
            {
                fatigue = 1f;
            }
            else
            {
                if (currentAttack.name.ToLower().Contains("special") || currentAttack.name.ToLower().Contains("running") || currentAttack.name.ToLower().Contains("recovery"))
                    fatigue -= 0.15f; // heavy attacks decrease faster
                else
                    fatigue -= 0.015f;
            }
            if (fatigue < MIN_FATIGUE)
                fatigue = MIN_FATIGUE;
            attackFatigues[currentAttack.name] = fatigue;

        }

        /// <summary>
        /// An attack with no entry yet counts as fully fresh at 1.
        /// </summary>
        public float GetAttackFatigue()
        {
            bool foundFatigue = attackFatigues.TryGetValue(currentAttack.name, out float fatigue);
            if (!foundFatigue)
            {
                fatigue = 1f;
            }
            return fatigue;
        }

        public int GetAttackDamage()
        {
            return currentAttackDamage;
        }

        public int GetDamage()
        {
            return damage;
        }
        public Attack GetAttack()
        {
            return currentAttack;
        }

        /// <summary>
        /// The state must be set before DoAttackForCurrentState, which looks the attack up by the
        /// state's name.
        /// </summary>
        public void AttackSmashUp()
        {
            state = PlayerStates.StandingSmashUp;
            animation.SetAnimation("Uppercut");
            DoAttackForCurrentState();
        }

        public void AttackSmashSide(bool right)
        {
            state = PlayerStates.StandingSmashSide;
            animation.SetAnimation("Kick");
            DoAttackForCurrentState();
        }

        public void AttackSmashDown()
        {
        }

        /// <summary>
        /// Crouches for 0.1 s before leaving the ground. When actionTimer runs out, _Update
        /// performs a RecoveryJump if B is held and a normal Jump otherwise. Bracing also refills
        /// jumps and the air dodge and cancels queued projectiles.
        /// </summary>
        public void BraceJump()
        {
            velocity.X = 0;
            spawningProjectile = false;
            needsToSoundAttackThisAnimation = false;
            projectiles.Clear();
            actionTimer = 0.1f;

            jumpsLeft = MAX_JUMPS;
            state = PlayerStates.BraceJump;
            animation.SetAnimation("Crouch");
            canAirDodge = true;

            StopAllSoundCues();
        }

        /// <summary>
        /// Starts a jump: in the air it shows a double-jump particle, on the ground two dust puffs,
        /// one hitbox width out on each side. It then uses one jump and holds upward speed for
        /// JUMP_MAX_TIME. The caller checks jumpsLeft, and a grabbed ledge may be grabbed again
        /// after this.
        /// </summary>
        public void Jump()
        {
            if (FREEFALL_STATES.Contains(state))
            {
                var point = new Point(GetHitboxGlobal().Center.X, GetHitboxGlobal().Bottom);
                point.Y -= 18;

                level.SpawnParticle(this, "DoubleJump", 64, 48, point, facingRight);
                airJumpParticleTimer = 0;
            }
            else
            {
                var pointLeft = new Point(GetHitboxGlobal().Left - GetHitboxGlobal().Width, GetHitboxGlobal().Bottom);
                pointLeft.Y -= 8;

                var pointRight = new Point(GetHitboxGlobal().Right + GetHitboxGlobal().Width, GetHitboxGlobal().Bottom);
                pointRight.Y -= 8;

                level.SpawnParticle(this, "JumpSmall", 32, 16, pointLeft, true);
                level.SpawnParticle(this, "JumpSmall", 32, 16, pointRight, false);
            }
            platformLedgeIgnored = null;
            fallingFast = false;
            jumpsLeft--;
            jumpTimer = JUMP_MAX_TIME;
            state = PlayerStates.Jumping;
            animation.SetAnimation("Jump");
        }
        /// <summary>
        /// Stops horizontal motion; the shield itself blocks only after its counter drains past the
        /// start-up delay in ApplyAttack.
        /// </summary>
        public void Shield()
        {
            velocity.X = 0;
            state = PlayerStates.Shield;
            shieldAnimTimer = TIME_DODGE_SHIELD_DELAY;
            animation.SetAnimation("Shield");
            PlaySound("shield");
        }

        /// <summary>
        /// Only one dodge per airtime; landing, BraceJump, Respawn and a landed hit re-enable it.
        /// Dodging lasts 0.5 s of actionTimer and blocks hits after the first 0.06 s.
        /// </summary>
        public void AirDodge()
        {
            if (!canAirDodge) return;
            state = PlayerStates.AirDodge;
            animation.SetAnimation("AirDodge");
            actionTimer = TIME_AIR_DODGE;
            canAirDodge = false;
            PlaySound("dodge");
        }

        /// <summary>
        /// With passThroughPlatform, every passable platform underfoot is added to
        /// passingThroughPlatforms so Collide ignores it, and the player falls through. With no
        /// passable platform underfoot, or without the flag, the player just crouches.
        /// </summary>
        public void Duck(bool passThroughPlatform = false)
        {
            if (passThroughPlatform)
            {
                // Add passable platform to list to ignore.
                foreach (Platform platform in platformsUnder)
                {
                    if (platform.IsPassable())
                        passingThroughPlatforms.Add(platform);
                }
                if (passingThroughPlatforms.Count > 0)
                {
                    Fall();
                }
                else
                {
                    state = PlayerStates.Ducking;
                    animation.SetAnimation("Crouch");
                }
            }
            else
            {
                state = PlayerStates.Ducking;
                animation.SetAnimation("Crouch");
            }
        }

        /// <summary>
        /// DoAttackForCurrentState runs before the animation is chosen because it advances
        /// meleeComboPosition, and the animation name "MeleeN" uses the new value. comboTimer is
        /// re-armed to 0.4 s afterwards for the next press.
        /// </summary>
        public void AttackStanding()
        {
            velocity.X = 0;
            state = PlayerStates.StandingAttack;
            DoAttackForCurrentState();
            animation.SetAnimation("Melee" + meleeComboPosition.ToString());
            comboTimer = 0.4f;
        }

        public void GrappleAttack()
        {
            state = PlayerStates.GrappleAttack;
            DoAttackForCurrentState();
            animation.SetAnimation("GrappleAttack");
        }

        /// <summary>
        /// Breaking the shield knocks the player into a fall with a 4-second input lock and an
        /// upward speed of 2.5.
        /// </summary>
        public void BreakShield()
        {
            animation.SetAnimation("Knockback");
            KnockedFall();
            lockInputTimer = 4;
            velocity.Y = JUMP_INCREMENT / 2 * -1;
        }

        /// <summary>
        /// Fires a queued projectile once its delay has passed.
        /// </summary>
        private void SpawnProjectile(ProjectileStarter projectile, float damageMultiplier)
        {
            SpawnProjectile(projectile.projectile, damageMultiplier);
        }
        /// <summary>
        /// Spawns a projectile centered on the hitbox center plus its offset; facing left mirrors
        /// the X offset, velocity and knockback. Damage and knockback are scaled by the fatigue
        /// captured when the attack started: 10 damage at 0.775 becomes round(7.75) = 8.
        /// </summary>
        private void SpawnProjectile(Projectile.ProjectileDef projectile, float damageMultiplier)
        {
            Vector2 position;
            Vector2 velocity = projectile.velocity;
            Vector2 knockback = DalnoToMinigame.AngleToVector(projectile.knockAngle, projectile.knockMagnitude);
            if (facingRight)
            {
                position = GetGlobalHitboxCenterPos();
                position.Y += -projectile.resolution.Y / 2 + projectile.offset.Y;
                position.X += -projectile.resolution.X / 2 + projectile.offset.X;
            }
            else
            {
                position = GetGlobalHitboxCenterPos();
                position.Y += -projectile.resolution.Y / 2 + projectile.offset.Y;
                position.X += -projectile.resolution.X / 2 - projectile.offset.X;
                knockback.X *= -1;
                velocity.X *= -1;
            }

            int damage = (int)Math.Round(damageMultiplier * projectile.damage);
            knockback *= damageMultiplier;

            var spawnedProj = new Projectile(position, velocity, projectile.resolution,
                projectile.texture, projectile.trailingTexture,
                projectile.hurtboxes,
                projectile.lifetime, projectile.projectileType,
                damage, knockback, this.facingRight,
                this,
                projectile.destroyOnImpact, projectile.impactParticle,
                projectile.offset, projectile.soundName, projectile.soundDelay, projectile.hitSoundName
            );
            spawnedProj.animation.AddAnimation("Default", projectile.animation);
            spawnedProj.animation.SetAnimation("Default");

            // A grapple is tracked so _Update holds the attack state until the grapple is
            // destroyed.
            if (spawnedProj.GetProjectileType() == Projectile.ProjectileType.Grapple) grappleFollowing = spawnedProj;

            Level._level.AddEntity(spawnedProj);
        }

        /// <summary>
        /// True while any projectile is still waiting for its spawn delay.
        /// </summary>
        public bool IsAboutToSpawnHurtingChild()
        {
            return projectiles.Count > 0;
        }

        /// <summary>
        /// Unlike ApplyAttack, which also blocks at exactly zero, this reports invincibility only
        /// for a positive timer.
        /// </summary>
        public bool IsInvincible()
        {
            if (invincibleTimer > 0)
                return true;
            return false;
        }

        /// <summary>
        /// One pending projectile: counts its delay down in Update and asks the owner to spawn it
        /// once the delay reaches zero. UpdateProjectiles then removes it from the owner's list.
        /// </summary>
        class ProjectileStarter
        {
            public Projectile.ProjectileDef projectile;
            private float damageMultiplier = 1;
            public float timer;
            private Player owner;
            public bool awaitingSpawn = true;
            public ProjectileStarter(Projectile.ProjectileDef projectile, float timer, Player owner, float damageMultiplier)
            {
                this.damageMultiplier = damageMultiplier;
                this.projectile = projectile;
                this.timer = timer;
                this.owner = owner;
            }

            /// <summary>
            /// A delay of zero or less spawns on the first update.
            /// </summary>
            public void Update(float delta_time)
            {
                timer -= delta_time;
                if (timer <= 0)
                {
                    owner.SpawnProjectile(this, damageMultiplier);
                    awaitingSpawn = false;
                }
            }
        }

        /// <summary>
        /// Value type: copies of an Attack share its projectile and delay lists but not its other
        /// fields. InitMoves therefore finishes each copy before storing it, and changing a stored
        /// copy later does not update the dictionary entry.
        /// </summary>
        public struct Attack
        {
            /// <summary>
            /// Determines which hit particle is spawned on the target.
            /// </summary>
            public enum HitParticleType
            {
                None,
                Small,
                Big,
                Blow,
                Blunt,
                Impact,
                Strike,
                Swift,
            }
            public HitParticleType hitParticleType;
            public string name;
            public bool noFalling;
            public int damage;
            public float knockAngle;
            public float knockMagnitude;
            public float time;
            public int airLimit;
            public List<float> projectileSpawnDelays;
            public List<Projectile.ProjectileDef> projectiles;

            public string duringAnimation;
            public string successAnimation;

            public string startSound;
            public string hitSound;
            public float startSoundDelay;

            public float cpuMoveBias;

            /// <summary>
            /// Defaults used by InitMoves: 90° knock with magnitude 1, air_limit 999999 as no
            /// limit, no sounds, and a start sound delay of -1, which makes DoAttackForCurrentState
            /// play the start sound when the hurtbox first appears.
            /// </summary>
            public Attack()
            {
                hitParticleType = HitParticleType.None;
                name = "";
                damage = 0;
                knockAngle = 90;
                knockMagnitude = 1;
                time = 0;
                projectileSpawnDelays = new List<float>();
                projectiles = new List<Projectile.ProjectileDef>();
                duringAnimation = "";
                successAnimation = "";
                noFalling = false;
                airLimit = 999999;
                startSound = "";
                hitSound = "";
                startSoundDelay = -1;
                cpuMoveBias = 1;
            }

            public Attack(string name, int damage, float time, float knockAngle, int comboAmount = 1, float knockMagnitude = 1, List<float> projectileSpawnDelays = null, List<Projectile.ProjectileDef> projectiles = null, HitParticleType hitParticleType = HitParticleType.None, bool noFalling = false, int airLimit = 999999, float cpuMoveBias = 1)
            {
                this.cpuMoveBias = cpuMoveBias;
                this.hitParticleType = hitParticleType;
                this.name = name;
                this.damage = damage;
                this.time = time;
                this.knockAngle = knockAngle;
                this.knockMagnitude = knockMagnitude;
                // The delay list may stay null here; AddProjectileDelay and InitMoves check for
                // that.
                this.projectileSpawnDelays = projectileSpawnDelays;
                if (projectiles == null)
                    this.projectiles = new List<Projectile.ProjectileDef>();
                else
                    this.projectiles = projectiles;
                this.duringAnimation = "";
                this.successAnimation = "";
                this.noFalling = noFalling;
                this.airLimit = airLimit;
                startSound = "";
                hitSound = "";
                startSoundDelay = -1;
            }

            public Attack(string name, int damage, float time, float knockAngle, string duringAnimation = "", string successAnimation = "", int comboAmount = 1, float knockMagnitude = 1, List<float> projectileSpawnDelays = null, List<Projectile.ProjectileDef> projectiles = null, HitParticleType hitParticleType = HitParticleType.None, bool noFalling = false, int airLimit = 999999, string startSoundName = "", float startSoundDelay = -1, string hitSoundName = "", float cpuMoveBias = 1)
            {
                this.cpuMoveBias = cpuMoveBias;
                this.hitParticleType = hitParticleType;
                this.name = name;
                this.damage = damage;
                this.time = time;
                this.knockAngle = knockAngle;
                this.knockMagnitude = knockMagnitude;
                this.projectileSpawnDelays = projectileSpawnDelays;
                if (projectiles == null)
                    this.projectiles = new List<Projectile.ProjectileDef>();
                else
                    this.projectiles = projectiles;
                this.duringAnimation = duringAnimation;
                this.successAnimation = successAnimation;
                this.noFalling = noFalling;
                this.airLimit = airLimit;
                startSound = startSoundName;
                hitSound = hitSoundName;
                this.startSoundDelay = startSoundDelay;
            }

            /// <summary>
            /// Creates the list on first use, since a default struct value has none.
            /// </summary>
            public void AddProjectile(Projectile.ProjectileDef projectile)
            {
                if (projectiles == null)
                    projectiles = new List<Projectile.ProjectileDef>();
                projectiles.Add(projectile);
            }

            public void AddProjectileDelay(float delay)
            {
                if (projectileSpawnDelays == null)
                    projectileSpawnDelays = new List<float>();
                projectileSpawnDelays.Add(delay);
            }
        }
        /// <summary>
        /// Named timing constants from the animation data. initCharacterAnimData replaces this
        /// dictionary, and InitMoves reads it for '_'-prefixed projectile delays.
        /// </summary>
        private Dictionary<string, string> animationConstants = new Dictionary<string, string>();

        /// <summary>
        /// Loads the MoveData, Projectiles and OtherData sections of the character's JSON asset,
        /// using the lower-cased character name in the path. Any missing section or exception from
        /// parsing is logged and reported as false; moves already stored before the failure remain.
        /// </summary>
        public bool initCharacterMoveData(string name)
        {
            string path = "assets/characterdata/" + name.ToLower() + ".json";
            try
            {
                var allMoveData = DalnoToMinigame.LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(path);

                var moveData = allMoveData["MoveData"];
                var projectileData = allMoveData["Projectiles"];
                var otherData = allMoveData["OtherData"];

                // Moves come before OtherData, and both need the animation constants and
                // spritesheet, so initCharacterAnimData must have run first.
                InitMoves(moveData, projectileData);
                InitOtherData(otherData);

            }
            catch (Exception ex)
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(initCharacterMoveData)}: Failed to load move data for character '{name}':\n{ex}", LogLevel.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the AnimationData section from the asset named exactly as given, with no
        /// lower-casing. Constants are read first so any animation can use them, and each other
        /// entry is registered as an animation. The start animation is the first entry unless a
        /// StartAnimation entry names one; a failing entry logs and returns false with earlier
        /// animations kept.
        /// </summary>
        public bool initCharacterAnimData(string name)
        {
            string path = "assets/characterdata/" + name + ".json";
            Dictionary<string, Dictionary<string, string>> animationData;
            Dictionary<string, Dictionary<string, Dictionary<string, string>>> allAnimationData;
        
            try {
                allAnimationData = DalnoToMinigame.LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(path);
                animationData = allAnimationData["AnimationData"];
            }
            catch (Exception ex)
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(initCharacterAnimData)}: Failed to load animation data at '{path}':\n{ex}", LogLevel.Error);
                return false;
            }

            string firstStateName = "";
            animationConstants = new Dictionary<string, string>();
            if (animationData.ContainsKey("Constants"))
            {
                foreach (var customStateEntry in animationData["Constants"])
                {
                    animationConstants[customStateEntry.Key] = customStateEntry.Value;
                }
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> pair in animationData)
            {
                // Fixed on the first loop pass, even when that key is Constants or StartAnimation.
                if (firstStateName == "")
                {
                    firstStateName = pair.Key;
                }

                if (pair.Key == "StartAnimation")
                {
                    // Overrides the first-entry default; the entry itself is not an animation.
                    firstStateName = pair.Value["name"];
                    continue;
                }
                else if (pair.Key == "Constants")
                {
                    // Skip as we use this before the loop.
                    continue;
                }

                try
                {
                    AnimationController.AnimationState state = AnimationController.getAnimationState(pair.Value, animationConstants, pair.Key);

                    animation.AddAnimation(pair.Key, state);
                } catch(Exception ex)
                {
                    DalnoToMinigame.monitor.Log($"Error in {nameof(initCharacterAnimData)}: Failed to load animation data at {path}, Entry {pair.Key}:\n{ex}", LogLevel.Error);
                    return false;
                }
            }
            animation.SetAnimation(firstStateName);
            return true;
        }

        private float totalTime = 0;
        private float totalTicks = 0;


        /// <summary>
        /// Starts the attack registered for the current state. It advances the melee combo, builds
        /// the lookup key, tracks repeats for fatigue, sets actionTimer from the attack's time,
        /// records damage and knock vector for hits, queues projectiles and spends one air use.
        /// reverseKnockbackAngle selects the "Behind" air attack; forceAttackName replaces the key
        /// and also sets the animation of that name.
        /// </summary>
        public void DoAttackForCurrentState(bool reverseKnockbackAngle = false, string forceAttackName = null)
        {

            string stateName = state.ToString();
            // Check if the time to combo has passed or not and increment the attack combo accordingly
            if (comboTimer <= 0)
            {
                // The combo advances whenever comboTimer is still positive, whatever attack
                // starts. With three melee moves and presses within 0.4 s of each other, positions
                // run 1, 2, 3, 1.
                meleeComboPosition = 1;
            }
            else
            {
                meleeComboPosition += 1;
                if (meleeComboPosition > numberOfMeleeMoves)
                    meleeComboPosition = 1;
            }
            if (state == PlayerStates.StandingAttack)
            {
                stateName += meleeComboPosition.ToString();
            }
            if (state == PlayerStates.AirAttack & reverseKnockbackAngle)
            {
                stateName += "Behind";
            }
            if (forceAttackName != null)
            {
                stateName = forceAttackName;
                this.animation.SetAnimation(forceAttackName);
            }

            // A missing key logs an error and returns before anything about the current attack
            // changes.
            if (!statesToAttacks.TryGetValue(stateName, out var attack))
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(DoAttackForCurrentState)}: Attack does not exist for current state'{state.ToString()}'", LogLevel.Error);
                return; // Attack does not exist for this state
            }


            // Only back-to-back starts of the same attack count as repeats and cost fatigue.
            if (attack.name == lastAttackName)
            {
                IncreaseAttackFatigueFromRepeatAttack();
                timesRepeatedAttack += 1;
            } else
            {
                timesRepeatedAttack = 0;
            }
            lastAttackName = attack.name;


            // in seconds
            if (attack.time > 0)
            {
                // An attack with time 0 keeps the previous actionTimer, so its state ends when
                // that timer does.
                actionTimer = attack.time;
            }

            // figure out knockback angle
            float knockbackAngle = attack.knockAngle;
            if (reverseKnockbackAngle) knockbackAngle = 180 - knockbackAngle;

            if (timesRepeatedAttack > 3)
                timesRepeatedAttack = 3;

            int damage = attack.damage;

            float knockMagnitude = attack.knockMagnitude;


            // The knock vector comes from the attack's own angle and magnitude and is mirrored
            // when facing left.
            SetDamage(damage, attack.knockAngle, knockMagnitude);

            currentAttack = attack;

            dontFallInCurrentState = attack.noFalling;
            // Remembers the state the attack began in; _Update keeps the player still only while
            // the state is unchanged.
            playerStateWhenFallForbidden = state;

            if (attack.projectiles.Count() > 0 && stateForGrapple == null)
            {
                for (int i = 0; i < attack.projectiles.Count(); i++)
                {
                    // Each projectile takes its delay by index and the current fatigue as damage
                    // multiplier; InitMoves makes sure there are at least as many delays as
                    // projectiles.
                    projectiles.Add(new ProjectileStarter(attack.projectiles[i], attack.projectileSpawnDelays[i], this, GetAttackFatigue()));
                }
                spawningProjectile = true;

            }


            // The count may go negative; HasAirAttacksLeft only asks whether it is at or below
            // zero.
            if (airAttacksLeft.ContainsKey(state))
                airAttacksLeft[state] -= 1; // no need to check for negatives here, the count is only compared later.
            // Attacks with a start sound delay of zero or more do not set the sound flag here.
            if (attack.startSoundDelay < 0)
            {
                needsToSoundAttackThisAnimation = true;
            } else { needsToSoundAttackThisAnimation = false;  }
        }

        public void AttackSpecialStanding()
        {
            state = PlayerStates.StandingSpecial;
            velocity.X = 0;
            animation.SetAnimation("Special");
            DoAttackForCurrentState();
        }

        /// <summary>
        /// Returns without doing anything once the air special's air_limit is used up. A
        /// SpecialJump animation is preferred when the character has one.
        /// </summary>
        public void AttackSpecialAir(bool forceSpecialJumpAnimation = false)
        {
            if (!HasAirAttacksLeft(PlayerStates.AirSpecial)) return;
            state = PlayerStates.AirSpecial;
            if (animation.Contains("SpecialJump"))
                animation.SetAnimation("SpecialJump");
            else
                animation.SetAnimation("Special");
            DoAttackForCurrentState();
        }

        public void AttackAir()
        {
            state = PlayerStates.AirAttack;
            animation.SetAnimation("JumpAttack");
            DoAttackForCurrentState();
        }

        public void AirAttackDown()
        {
            animation.SetAnimation("JumpAttackDown");
            state = PlayerStates.AirSmashDown;
            DoAttackForCurrentState();
        }

        public void AirAttackUp()
        {
            animation.SetAnimation("Uppercut");
            state = PlayerStates.AirSmashUp;
            DoAttackForCurrentState();
        }

        /// <summary>
        /// Pressing away from the facing direction uses the behind attack and its animation; toward
        /// the facing direction gives the normal air attack.
        /// </summary>
        public void AttackAirLR(bool right)
        {
            state = PlayerStates.AirAttack;
            if (right == facingRight)
            {
                animation.SetAnimation("JumpAttack");
                DoAttackForCurrentState();
            }
            else
            {
                animation.SetAnimation("JumpAttackBehind");
                DoAttackForCurrentState(true);
            }
        }

        public void AttackAirSmashUp()
        {
            state = PlayerStates.AirSmashUp;
            DoAttackForCurrentState();
        }

        /// <summary>
        /// Launches forward at 115% of the running cap in the current direction of motion: 2.75 ×
        /// 1.15 = 3.1625. _Update then slows it by 0.2 per tick, so it stops after 16 ticks; a
        /// player not moving gets no launch.
        /// </summary>
        public void AttackRunning()
        {
            velocity.X = ((MAX_RUNNING_VELOCITY + MAX_RUNNING_VELOCITY * 0.15f) * Math.Sign(velocity.X));
            state = PlayerStates.RunningAttack;
            animation.SetAnimation("RunningAttack");
            DoAttackForCurrentState();
        }

        public void Skid()
        {

            // The particle sits at the leading edge of the hitbox, 7 px above its bottom.
            var point = new Point(GetHitboxGlobal().Right, GetHitboxGlobal().Bottom);
            point.Y -= 7;
            if (!facingRight)
                point.X = GetHitboxGlobal().Left;
            level.SpawnParticle(this, "SlideHardStop", 32, 16, point, facingRight, true);

            state = PlayerStates.Skidding;
            // Skidding lasts 0.2 s; then _Update runs again in a held direction or stands.
            actionTimer = TIME_SKID;
            animation.SetAnimation("Skid");
        }

        public void AttackDucking()
        {
            velocity.X = 0;
            state = PlayerStates.DuckingAttack;
            animation.SetAnimation("CrouchKick");
            DoAttackForCurrentState();
        }

        /// <summary>
        /// Walking moves at a fixed half running increment, 0.125 per tick, in _Update.
        /// </summary>
        public void Walk(bool right)
        {
            facingRight = right;
            state = PlayerStates.Walking;
            animation.SetAnimation("Run");
        }

        /// <summary>
        /// Resets runningTimer, which decides between stopping and skidding when the direction
        /// changes.
        /// </summary>
        public void Run(bool right)
        {
            runningTimer = 0;
            facingRight = right;
            state = PlayerStates.Running;
            animation.SetAnimation("Run");
        }

        /// <summary>
        /// Resets the jump hold and switches to Falling unless an attack is in progress. A
        /// stamina-depleted player is turned into a knocked fall instead.
        /// </summary>
        public void Fall()
        {
            jumpTimer = 0;
            if (state != PlayerStates.AirSpecial && !ATTACKING_STATES.Contains(state))
            {
                state = PlayerStates.Falling;
                animation.SetAnimation("Fall");
            }

            if(hasHadStaminaDepleted && hasStamina)
            {
                KnockedFall();
            }
        }

        public void RecoveryFall()
        {
            state = PlayerStates.RecoveryFall;
            animation.SetAnimation("Fall");
        }
        /// <summary>
        /// Knocked players keep no jumps and may grab the last ledge again.
        /// </summary>
        public void KnockedFall()
        {
            platformLedgeIgnored = null;
            jumpsLeft = 0;
            state = PlayerStates.KnockedFalling;
            animation.SetAnimation("Knockback");
        }

        /// <summary>
        /// Same crouch as BraceJump; the state change makes _Update always do a RecoveryJump when
        /// the crouch ends.
        /// </summary>
        public void BraceRecoveryJump()
        {
            BraceJump();
            state = PlayerStates.BraceRecoveryJump;
        }

        /// <summary>
        /// Launches the recovery attack: a large dust puff from the brace, or a double-jump
        /// particle when in the air and no mid-air jump happened in the last 0.2 s. The attack
        /// starts before the animation is set, and velocity becomes twice the attack's knock
        /// vector.
        /// </summary>
        public void RecoveryJump()
        {

            if (state == PlayerStates.BraceRecoveryJump && facingRight)
            {
                var point = new Point(GetHitboxGlobal().Left - GetHitboxGlobal().Width, GetHitboxGlobal().Bottom);
                point.Y -= 12;
                level.SpawnParticle(this, "JumpLarge", 48, 25, point, true);
            }
            else if (state == PlayerStates.BraceRecoveryJump && !facingRight)
            {
                var point = new Point(GetHitboxGlobal().Right + GetHitboxGlobal().Width, GetHitboxGlobal().Bottom);
                point.Y -= 12;
                level.SpawnParticle(this, "JumpLarge", 48, 25, point, false);
            }
            else if (airJumpParticleTimer > 0.2f)
            {
                var point = new Point(GetHitboxGlobal().Center.X, GetHitboxGlobal().Bottom);
                point.Y -= 18;
                level.SpawnParticle(this, "DoubleJump", 64, 48, point, facingRight);
            }
            platformLedgeIgnored = null;

            state = PlayerStates.RecoveryJump;
            if (facingRight)
            {
                DoAttackForCurrentState();
            }
            else
            {
                DoAttackForCurrentState(true);
            }
            animation.SetAnimation("RecoveryJump");
            // The knock vector was just mirrored for facing left, so the launch follows the facing
            // direction.
            velocity = currentAttackPushbackVector * 2;
        }

        /// <summary>
        /// Respawns without resetting damage, which in stamina mode is the remaining stamina, and
        /// clears the stamina-depleted flag so the player can act again.
        /// </summary>
        public void MoveToRespawnForSuddenDeath()
        {
            hasHadStaminaDepleted = false;
            var savedDamage = damage;
            Respawn();
            damage = savedDamage;
        }

        /// <summary>
        /// The action lasts the full length of the get-up animation; _Update then drops the player
        /// into Falling.
        /// </summary>
        public void GetUp()
        {
            state = PlayerStates.GetUp;
            animation.SetAnimation("GetUp", true, 0, 1f, false);
            actionTimer = animation.GetCurrentAnimationAllFramesTime();
        }

        public void GetUpRoll(bool right)
        {
            facingRight = right;
            state = PlayerStates.GetUpRoll;
            animation.SetAnimation("GetUpRoll", true, 0, 1f, false);
            actionTimer = animation.GetCurrentAnimationAllFramesTime();
        }

        public void GetUpAttack()
        {
            state = PlayerStates.GetUpAttack;
            animation.SetAnimation("GetUpAttack", true, 0, 1f, false);
            actionTimer = animation.GetCurrentAnimationAllFramesTime();
            DoAttackForCurrentState();
        }

        /// <summary>
        /// Catches a ledge while falling or descending. It moves the player to hang from the
        /// platform edge through forced motion, keeps MAX_JUMPS - 1 jumps and starts the hang
        /// timer. The same ledge cannot be grabbed twice in a row, and stamina-depleted players
        /// cannot grab.
        /// </summary>
        public void GrabLedge(Platform platform, bool leftSide)
        {
            if (platformLedgeIgnored != null && platform.Equals(platformLedgeIgnored))
            {
                return;
            }
            if (hasStamina && hasHadStaminaDepleted) return;
            if (velocity.Y >= 0 &&
                (state == PlayerStates.Falling || state == PlayerStates.KnockedFalling || state == PlayerStates.RecoveryFall)
            )
            {
                jumpsLeft = MAX_JUMPS - 1;
                state = PlayerStates.GrabbingLedge;
                animation.SetAnimation("GrabbingLedge");

                // Puts the collider's top level with the platform sprite's top; the X puts the
                // collider just outside the chosen edge.
                int destY = DalnoToMinigame.GetSpriteHitboxGlobal(platform).Y - colliderHB.Y;
                int destX;

                if (leftSide)
                {
                    destX = DalnoToMinigame.GetSpriteHitboxGlobal(platform).Left - 1 - colliderHB.Right;
                    level.SpawnParticle(this, "ParticleGrabLedge", 48, 48, new Point(DalnoToMinigame.GetSpriteHitboxGlobal(platform).Left, DalnoToMinigame.GetSpriteHitboxGlobal(platform).Top), true, true, playerHudColor);
                }
                else
                {
                    destX = DalnoToMinigame.GetSpriteHitboxGlobal(platform).Right - colliderHB.Left;
                    level.SpawnParticle(this, "ParticleGrabLedge", 48, 48, new Point(DalnoToMinigame.GetSpriteHitboxGlobal(platform).Right, DalnoToMinigame.GetSpriteHitboxGlobal(platform).Top), true, true, playerHudColor);
                }
                // The move runs from the current rounded position to the hang point; see the
                // forced motion handling in _Update.
                forcedMotionStart.X = (int)Math.Round(position.X);
                forcedMotionStart.Y = (int)Math.Round(position.Y);
                forcedMotionDestination.X = destX;
                forcedMotionDestination.Y = destY;

                // The move takes as long as the current animation frame has left.
                forcedMotionTimerStart = forcedMotionTimer = animation.currentFrameTimeLeft;

                platformLedgeIgnored = platform;
                hangingOnTimer = TIME_HANGING_ON_UNTIL_FALL;
                PlaySound("ledge_grab");
            }
        }

        /// <summary>
        /// Climbing is an attack, so the LedgeClimb move's damage and sound apply; the state lasts
        /// the whole climbing animation.
        /// </summary>
        public void GetUpFromLedge()
        {
            state = PlayerStates.GettingUpFromLedge;
            animation.SetAnimation("GettingUpFromLedge", true, 0, 1f, false);
            actionTimer = animation.GetCurrentAnimationAllFramesTime();
            DoAttackForCurrentState();
        }
        #region Forced motion
        /// <summary>
        /// While forcedMotionTimerStart is not -1, _Update moves the player along the line from
        /// start to destination and HandleInput ignores input.
        /// </summary>
        private Point forcedMotionStart;
        private Point forcedMotionDestination;
        private float forcedMotionTimerStart = -1;
        private float forcedMotionTimer = 0;
        #endregion
        #region Functions you can get and use

        /// <summary>
        /// Check if two buttons are pressed in either order within <see cref="MAX_TIME_BETWEEN_COMBO_PRESS"/> seconds.
        /// </summary>
        /// <param name="button1">First button used in the combo move.</param>
        /// <param name="button2">Second button used in the combo move.</param>
        /// <returns></returns>
        private bool IsComboPressed(MinigameButtons button1, MinigameButtons button2)
        {
            // The first button must have a timePressed value under 0.12 and the second must have
            // been pressed this tick; the second test allows the reverse order.
            if (inputSource.timePressed.ContainsKey(button1) && inputSource.timePressed[button1] < MAX_TIME_BETWEEN_COMBO_PRESS && inputSource.justPressed.Contains(button2))
            {
                return true;
            }
            else if (inputSource.timePressed.ContainsKey(button2) && inputSource.timePressed[button2] < MAX_TIME_BETWEEN_COMBO_PRESS && inputSource.justPressed.Contains(button1))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps input to actions per state; the first matching branch wins, so combos are tested
        /// before single presses. All input is ignored during forced motion, after stamina runs out
        /// and while superlockInputTimer is positive.
        /// </summary>
        private void HandleInput(float time)
        {
            if (forcedMotionTimerStart != -1 || hasStamina && hasHadStaminaDepleted || superlockInputTimer > 0) return;
           
            switch (state.ToString())
            {
                case "StayOnRespawnPlatform":

                    // actionTimer is 5 here until the respawn platform settles, so input starts
                    // only then.
                    if (actionTimer > 0) return;
                    // The platform is dropped before the checks so any action leaves it; with no
                    // input, it is restored at the end.
                    var platformSaved = respawnPlatform;
                    respawnPlatform = null;

                    // Start jump
                    if (IsComboPressed(MinigameButtons.Up, MinigameButtons.A))
                    {
                        AttackSmashUp();
                    }
                    else if (IsComboPressed(MinigameButtons.Up, MinigameButtons.B))
                    {
                        BraceRecoveryJump();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        BraceJump();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.A))
                    {
                        AttackAir();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.B))
                    {
                        AttackSpecialAir(true);
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Left))
                    {
                        Fall();
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Right))
                    {
                        Fall();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Down))
                    {
                        Fall();
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Down))
                    {
                        Fall();
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Z))
                    {
                        Fall();
                    }
                    else
                    {
                        respawnPlatform = platformSaved;
                    }
                    break;
                case "Standing":
                    // Down+A, Right+A and Left+A have empty branches: they take priority over a
                    // plain A press, so those combos start nothing instead of a standing attack.
                    if (actionTimer > 0) return;
                    // Start jump
                    if (IsComboPressed(MinigameButtons.Up, MinigameButtons.A))
                    {
                        AttackSmashUp();
                    }
                    else if (IsComboPressed(MinigameButtons.Up, MinigameButtons.B))
                    {
                        BraceRecoveryJump();
                    }
                    else if (IsComboPressed(MinigameButtons.Down, MinigameButtons.A))
                    {
                    }
                    else if (IsComboPressed(MinigameButtons.Right, MinigameButtons.A))
                    {
                    }
                    else if (IsComboPressed(MinigameButtons.Left, MinigameButtons.A))
                    {
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        BraceJump();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.A))
                    {
                        AttackStanding();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.B))
                    {
                        AttackSpecialStanding();
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Left))
                    {
                        Run(false);
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Right))
                    {
                        Run(true);
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Down))
                    {
                        Duck(true);
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Down))
                    {
                        Duck(false);
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Z))
                    {
                        Shield();
                    }

                    break;
                case "StandingSpecial":
                    // A special can be turned into a recovery jump only on its first animation
                    // frame.
                    if (animation.frame == 0)
                    {
                        if (IsComboPressed(MinigameButtons.Up, MinigameButtons.B))
                        {
                            BraceRecoveryJump();
                        }
                    }
                    break;
                case "Shield":
                    // Releasing the shield button stands; one direction alone, held with the
                    // shield, rolls that way.
                    if (!inputSource.pressed.Contains(MinigameButtons.Z)) Stand();
                    else if (inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right))
                    {
                        GetUpRoll(false);
                    } else if(inputSource.pressed.Contains(MinigameButtons.Right) && !inputSource.pressed.Contains(MinigameButtons.Left))
                    {
                        GetUpRoll(true);
                    }
                    break;
                case "StandingAttack":
                    // On the first frame of a melee move, a combo with Up or Down replaces it with
                    // an uppercut or a crouch kick.
                    if (animation.frame == 0)
                    {
                        if (IsComboPressed(MinigameButtons.A, MinigameButtons.Up))
                        {
                            AttackSmashUp();
                        }
                        else if (IsComboPressed(MinigameButtons.A, MinigameButtons.Down))
                        {
                            AttackDucking();
                        }
                    }
                    break;
                case "Ducking":
                    // In the Ducking case, direction presses only turn the player around, and
                    // releasing Down stands.
                    if (actionTimer > 0) return;
                    // Start jump
                    if (inputSource.justPressed.Contains(MinigameButtons.A))
                    {
                        AttackDucking();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        BraceJump();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Left) && facingRight)
                    {
                        facingRight = false;
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Right) && !facingRight)
                    {
                        facingRight = true;
                    }
                    else if (!inputSource.pressed.Contains(MinigameButtons.Down))
                    {
                        Stand();
                    }
                    break;
                case "Walking":
                    if (actionTimer > 0) return;
                    // Walking ends on releasing either direction.
                    if (inputSource.justReleased.Contains(MinigameButtons.Left) || inputSource.justReleased.Contains(MinigameButtons.Right))
                    {
                        Stand();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        BraceJump();
                    }
                    break;
                case "Running":
                    if (actionTimer > 0) return;
                    if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        BraceJump();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.A))
                    {
                        AttackRunning();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.B))
                    {
                        AttackSpecialStanding();
                    }
                    else if (inputSource.justReleased.Contains(MinigameButtons.Left) || inputSource.justReleased.Contains(MinigameButtons.Right) || inputSource.justPressed.Contains(MinigameButtons.Left) || inputSource.justPressed.Contains(MinigameButtons.Right))
                    {

                        // A direction press or release stops a run shorter than 0.3 s outright,
                        // otherwise it starts a skid.
                        if (runningTimer < 0.3f)
                            Stand();
                        else
                            Skid();
                    }
                    else if (!inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right))
                    {
                        if (runningTimer < 0.3f)
                            Stand();
                        else
                            Skid();
                    }
                    break;
                case "BraceJump":
                    // While crouching for a jump, an Up combo can still turn it into an uppercut
                    // or recovery jump.
                    if (actionTimer > 0) return;
                    if (IsComboPressed(MinigameButtons.Up, MinigameButtons.A))
                    {
                        AttackSmashUp();
                    }
                    else if (IsComboPressed(MinigameButtons.Up, MinigameButtons.B))
                    {
                        BraceRecoveryJump();
                    }
                    break;
                case "Jumping":
                case "Falling":
                case "KnockedFalling":
                    // In air states combos come first, then A with a held direction.
                    // KnockedFalling only reaches this case once its input lock is over.
                    if (actionTimer > 0) return;
                    if (IsComboPressed(MinigameButtons.Up, MinigameButtons.B))
                    {
                        BraceRecoveryJump();
                    }
                    else if (IsComboPressed(MinigameButtons.Left, MinigameButtons.A))
                    {
                        AttackAirLR(false);
                    }
                    else if (IsComboPressed(MinigameButtons.Right, MinigameButtons.A))
                    {
                        AttackAirLR(true);
                    }
                    else if (IsComboPressed(MinigameButtons.Down, MinigameButtons.A))
                    {
                        AirAttackDown();
                    }
                    else if (IsComboPressed(MinigameButtons.Up, MinigameButtons.A))
                    {
                        AirAttackUp();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.A))
                    {
                        if (inputSource.pressed.Contains(MinigameButtons.Left))
                        {
                            AttackAirLR(false);
                        }
                        else if (inputSource.pressed.Contains(MinigameButtons.Right))
                        {
                            AttackAirLR(true);
                        }
                        else if (inputSource.pressed.Contains(MinigameButtons.Up))
                        {
                            AirAttackUp();
                        }
                        else if (inputSource.pressed.Contains(MinigameButtons.Down))
                        {
                            AirAttackDown();
                        }
                        else
                        {
                            AttackAir();
                        }
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.B))
                    {
                        AttackSpecialAir();
                    }
                    else if (jumpsLeft > 0 && inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        Jump();
                    }
                    else if (state == PlayerStates.Falling && inputSource.justPressed.Contains(MinigameButtons.Down) && velocity.Y >= 0)
                    {
                        // Fast falling starts only in plain Falling and only while moving down or
                        // at rest vertically.
                        animation.SetAnimation("FallFast");
                        fallingFast = true;
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Z))
                    {
                        AirDodge();
                    }
                    break;
                case "Collapsed":
                    // Any of these actions ends a collapse; the state it leads to grants no
                    // invincibility after its action ends.
                    if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        GetUp();
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Left))
                    {
                        GetUpRoll(false);
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.Right))
                    {
                        GetUpRoll(true);
                    }
                    else if (inputSource.justPressed.Contains(MinigameButtons.A) || inputSource.justPressed.Contains(MinigameButtons.B))
                    {
                        GetUpAttack();
                    }
                    break;
                case "Skidding":
                    // A quick reversal during a skid, when the run lasted under 0.3 s, starts a
                    // run the other way.
                    if (inputSource.justPressed.Contains(MinigameButtons.Up))
                    {
                        InterruptAction();
                        BraceJump();
                    }
                    else if (facingRight && inputSource.pressed.Contains(MinigameButtons.Left) && runningTimer < 0.3f)
                    {
                        Run(false);
                    }
                    else if (!facingRight && inputSource.pressed.Contains(MinigameButtons.Right) && runningTimer < 0.3f)
                    {
                        Run(true);
                    }
                    break;
                case "GrabbingLedge":
                    // Climbing is Up, A, B or the direction the player faces; Down drops fast and
                    // the opposite direction lets go.
                    if (inputSource.JustPressedOneOfThese(MinigameButtons.Up, MinigameButtons.A, MinigameButtons.B) || (FacingRight() && inputSource.JustPressedOneOfThese(MinigameButtons.Right)) || (FacingLeft() && inputSource.JustPressedOneOfThese(MinigameButtons.Left)))
                    {
                        GetUpFromLedge();
                    }
                    else if (inputSource.JustPressedOneOfThese(MinigameButtons.Down))
                    {
                        Fall();
                        animation.SetAnimation("FallFast");
                        fallingFast = true;
                    }
                    else if ((FacingRight() && inputSource.JustPressedOneOfThese(MinigameButtons.Left)) || (FacingLeft() && inputSource.JustPressedOneOfThese(MinigameButtons.Right)))
                    {
                        Fall();
                        animation.SetAnimation("Fall");
                    }
                    break;
            }
        }



        public Input GetInputSource()
        {
            return inputSource;
        }

        public bool IsPausing()
        {
            return inputSource.JustPressedOneOfThese(MinigameButtons.Start);
        }
        /// <summary>
        /// Puts the collider's bottom 20 px below the platform's top-left Y and centers the
        /// collider on the main platform texture: with a 32-pixel-wide texture, the collider center
        /// sits 16 px right of the platform's X.
        /// </summary>
        private void MovePositionToTopOfRespawnPlatform(RespawnPlatform platform)
        {
            position.Y = platform.position.Y + 20 - colliderHB.Bottom;
            position.X = platform.position.X - colliderHB.Center.X + RespawnPlatform.TexMainPart.Width / 2;
        }

        public bool ShouldHitLevelBoundry()
        {
            var centerPos = GetGlobalHitboxCenterPos();
            // Out of bounds means past the left, right or bottom death lines, at or above Y 0, or
            // above the top death line while knocked back.
            if (centerPos.X < level.death_left || centerPos.X > level.death_right || (centerPos.Y < level.death_top && state == PlayerStates.KnockedFalling) || centerPos.Y > level.death_bottom || centerPos.Y <= 0)
            {
                return true;
            }
            return false;
        }

        #endregion


        /// <summary>
        /// Pixel offsets of the four HUD digits; they scatter while respawning or at zero stamina
        /// and slide back afterwards.
        /// </summary>
        public Point number1Offset = Point.Zero, number2Offset = Point.Zero, number3Offset = Point.Zero, number4Offset = Point.Zero;
        private Vector2 HUDnumber1Vel = Vector2.Zero, HUDnumber2Vel = Vector2.Zero, HUDnumber3Vel = Vector2.Zero, HUDnumber4Vel = Vector2.Zero;

        /// <summary>
        /// Animates the HUD digits. On entering a knocked-out or empty-stamina state each digit
        /// gets a random launch, then falls with 0.5 gravity per tick until digit one's X offset
        /// reaches 1000. Once back in play, the Y offsets shrink by half each tick, at least 1: 30,
        /// 15, 8, 4, 2, 1, 0, then everything resets.
        /// </summary>
        private void UpdateHudNumberPositions(float delta_time)
        {
            // The shield animation timer also counts down here, once per _Update.
            shieldAnimTimer -= delta_time;
            if (HUDnumber1Vel == Vector2.Zero && number4Offset == Point.Zero && (state == PlayerStates.Respawning || (hasStamina && damage <= 0)))
            {
                System.Random rand = new System.Random();
                {
                    // Random.Next excludes its upper bound: X speed is -5 to 4 and Y speed -4 or
                    // -3, so digits pop upward.
                    HUDnumber1Vel = new Vector2(rand.Next(-5, 5), rand.Next(-4, -2));
                    HUDnumber2Vel = new Vector2(rand.Next(-5, 5), rand.Next(-4, -2));
                    HUDnumber3Vel = new Vector2(rand.Next(-5, 5), rand.Next(-4, -2));
                    HUDnumber4Vel = new Vector2(rand.Next(-5, 5), rand.Next(-4, -2));
                }
            }
            else if (state == PlayerStates.Respawning || (hasStamina && damage <= 0))
            {
                float gravity = 0.5f;
                if (number1Offset.X < 1000)
                {
                    number1Offset.X += (int)Math.Round(HUDnumber1Vel.X);
                    number1Offset.Y += (int)Math.Round(HUDnumber1Vel.Y);
                    number2Offset.X += (int)Math.Round(HUDnumber2Vel.X);
                    number2Offset.Y += (int)Math.Round(HUDnumber2Vel.Y);
                    number3Offset.X += (int)Math.Round(HUDnumber3Vel.X);
                    number3Offset.Y += (int)Math.Round(HUDnumber3Vel.Y);
                    number4Offset.X += (int)Math.Round(HUDnumber4Vel.X);
                    number4Offset.Y += (int)Math.Round(HUDnumber4Vel.Y);
                    HUDnumber1Vel.Y += gravity;
                    HUDnumber2Vel.Y += gravity;
                    HUDnumber3Vel.Y += gravity;
                    HUDnumber4Vel.Y += gravity;
                }
            }
            else if (number1Offset.Y > 0)
            {
                int movementSpeed = number1Offset.Y / 2;
                if (movementSpeed == 0) movementSpeed = 1;
                number1Offset.Y -= movementSpeed;
                number2Offset.Y -= movementSpeed;
                number3Offset.Y -= movementSpeed;
                number4Offset.Y -= movementSpeed;
                if (number1Offset.Y <= 0)
                {
                    number1Offset = Point.Zero;
                    number2Offset = Point.Zero;
                    number3Offset = Point.Zero;
                    number4Offset = Point.Zero;
                    HUDnumber1Vel = Vector2.Zero;
                    HUDnumber2Vel = Vector2.Zero;
                    HUDnumber3Vel = Vector2.Zero;
                    HUDnumber4Vel = Vector2.Zero;
                }
            }
        }

        /// <summary>
        /// Counts every timer by the tick length: some up, most down. The down-counting ones go
        /// below zero, and the checks that use them test for &lt;= 0 or &lt; 0 rather than for
        /// exactly zero.
        /// </summary>
        private void UpdateTimers(float time)
        {
            totalTicks += 1;
            time_since_last_attacked -= time;
            actionTimer -= time;
            runningTimer += time;
            invincibleTimer -= time;
            hangingOnTimer -= time;
            lockInputTimer -= time;
            superlockInputTimer -= time;
            comboTimer -= time;
            airJumpParticleTimer += time;
            totalTime += time;
        }

        /// <summary>
        /// Spawned starters are collected first and removed afterwards, because a List cannot be
        /// changed while being enumerated.
        /// </summary>
        private void UpdateProjectiles(float time)
        {
            List<ProjectileStarter> spawned = new List<ProjectileStarter>();
            foreach (var projectile in projectiles)
            {
                projectile.Update(time);
                if (!projectile.awaitingSpawn)
                    spawned.Add(projectile);
            }
            foreach (var projectile in spawned)
                projectiles.Remove(projectile);
        }

        /// <summary>
        /// Applies vertical speed in the air: pinned upward while jumpTimer lasts, a fixed
        /// fast-fall speed when falling fast and descending, otherwise gravity up to the normal
        /// cap.
        /// </summary>
        private void HandleVerticleVelocityInAir()
        {
            if (jumpTimer > 0)
            {
                velocity.Y = JUMP_INCREMENT * -1;
            }
            else if (fallingFast && velocity.Y > 0)
            {
                // Fast fall is 4 + round(4 × 0.25) = 5 per tick.
                velocity.Y = MAX_FALL_VELOCITY + (int)Math.Round(MAX_FALL_VELOCITY * 0.25);
            }
            else
            {
                velocity.Y += FALL_INCREMENT;
                if (velocity.Y > MAX_FALL_VELOCITY) velocity.Y = MAX_FALL_VELOCITY;
            }
        }
        /// <summary>
        /// Runs one tick for this fighter. Stunlock and freezing stop the tick early. When
        /// actionTimer has run out and no grapple is alive, the state moves on. Then come input
        /// (skipped for a knocked player with input still locked), velocity for the state, grapple
        /// pulls, forced motion and the noFalling freeze. Pending projectiles update, and the base
        /// update runs. Last, the platforms underfoot are found again.
        /// </summary>
        protected override void _Update(float time)
        {
            // CPU players already updated their virtual input in CPUStep.
            if(!IsCPU())
                inputSource.Update(time);

            UpdateTimers(time);

            // Each attack regains 0.0017 fatigue per tick up to 1, so from the 0.25 floor it takes
            // about 441 ticks to recover.
            foreach(KeyValuePair<string, float> entry in attackFatigues)
            {
                attackFatigues[entry.Key] += 0.0017f;
                if (attackFatigues[entry.Key] > 1)
                    attackFatigues[entry.Key] = 1;
            }

            // Pinned to the platform top while the platform lives; on its last tick it has already
            // made the player fall.
            if(respawnPlatform != null && !respawnPlatform.Update(time))
                MovePositionToTopOfRespawnPlatform(respawnPlatform);

            #region Check if hit level boundry
            if (ShouldHitLevelBoundry())
            {
                HitLevelBoundry();
            }
            #endregion

            #region Play sound because should've just use it.
            // Attacks marked to sound on their animation wait until the hurtbox first becomes
            // non-empty.
            if (needsToSoundAttackThisAnimation && !getHurtbox().IsEmpty)
            {
                if (currentAttack.startSound != "")
                    PlaySound(currentAttack.startSound);
                needsToSoundAttackThisAnimation = false;
            }
            #endregion

            UpdateHudNumberPositions(time);

            #region Check if still get destroyed and use that time
            // Stunlock ends on the tick its timer crosses zero, before it is decremented, so
            // EndStunlock runs exactly once per stunlock.
            if (state == PlayerStates.StunLocked && stunlockTimer > 0 && stunlockTimer - time <= 0)
            {
                EndStunlock();
            }
            stunlockTimer -= time;
            // While stunlocked the rest of the tick, including base._Update, is skipped.
            if (stunlockTimer > 0) return;

            #region Get Unfrozen
            // Frozen lasts until the freezing entity is gone or destroyed, and until then the tick
            // stops here.
            if (state == PlayerStates.Frozen)
            {
                if (entityFrozenBy == null || entityFrozenBy.IsDestroyed())
                {
                    state = PlayerStates.Falling;
                    Fall();
                    animation.SetAnimation("Knockback");
                }
                else return;
            }

            #endregion

            #region Shield
            // Holding the shield drains 1 per second and breaks it below zero; otherwise it
            // refills at the same rate up to 3.
            if (state == PlayerStates.Shield)
            {
                shieldCounter -= time;
                if (shieldCounter < 0)
                {
                    BreakShield();
                }
            } else
            {
                shieldCounter += time;
                if (shieldCounter > SHIELD_COUNTER_MAX) shieldCounter = SHIELD_COUNTER_MAX;
            }
            #endregion
            #endregion


            // State changes that happen when actionTimer reaches zero; all of them wait while a
            // grapple from this player is alive.
            if (actionTimer <= 0 && (grappleFollowing == null || grappleFollowing.IsDestroyed()))
            {
                switch (state)
                {
                    case PlayerStates.BraceJump:
                        // A direction held during the crouch turns the player before the jump
                        // leaves the ground.
                        if (inputSource.pressed.Contains(MinigameButtons.Left) && facingRight) facingRight = false;
                        else if (inputSource.pressed.Contains(MinigameButtons.Right) && facingLeft) facingRight = true;
                        if (inputSource.pressed.Contains(MinigameButtons.B)) RecoveryJump(); else Jump();
                        break;
                    case PlayerStates.BraceRecoveryJump:
                        if (inputSource.pressed.Contains(MinigameButtons.Left) && facingRight) facingRight = false;
                        else if (inputSource.pressed.Contains(MinigameButtons.Right) && facingLeft) facingRight = true;
                        RecoveryJump();
                        break;
                    case PlayerStates.StandingAttack:
                    case PlayerStates.StandingSmashSide:
                    case PlayerStates.StandingSmashUp:
                    case PlayerStates.StandingSmashDown:
                    case PlayerStates.StandingSpecial:
                    case PlayerStates.WalkingAttack:
                    case PlayerStates.RunningAttack:
                        Stand();
                        break;
                    case PlayerStates.Skidding:
                        if (inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right))
                        {
                            velocity.X = MAX_RUNNING_VELOCITY * -1;
                            Run(false);
                        }
                        else if (inputSource.pressed.Contains(MinigameButtons.Right) && !inputSource.pressed.Contains(MinigameButtons.Left))
                        {
                            velocity.X = MAX_RUNNING_VELOCITY;
                            Run(true);
                        }
                        else
                        {
                            Stand();
                        }
                        break;
                    case PlayerStates.DuckingAttack:
                        Duck(false);
                        break;
                    case PlayerStates.AirAttack:
                    case PlayerStates.AirSpecial:
                    case PlayerStates.AirSmashLR:
                    case PlayerStates.AirSmashUp:
                    case PlayerStates.AirSmashDown:
                    case PlayerStates.GrappleAttack:
                        state = PlayerStates.Falling;
                        Fall();
                        animation.SetAnimation("Fall");
                        break;
                    case PlayerStates.RecoveryJump:
                        RecoveryFall();
                        break;
                    // Stamina mode never respawns here; otherwise one remaining life or infinite
                    // lives is needed. The player starts 200 px above the respawn point, level
                    // with the new platform's starting height.
                    case PlayerStates.Respawning:
                        if (!hasStamina && (infiniteLives || livesLeft > 0))
                        {
                            Respawn();
                            position.Y -= 200;
                            ArriveOnRespawnPlatform();
                        }
                        break;
                    // Holds input for up to 5 s; the platform reaching rest calls
                    // StayOnRespawnPlatform, which zeroes the timer sooner.
                    case PlayerStates.ArriveOnRespawnPlatform:
                        state = PlayerStates.StayOnRespawnPlatform;
                        actionTimer = 5;
                        break;
                    case PlayerStates.GettingUpFromLedge:
                        invincibleTimer = 0;
                        Stand();
                        break;
                    case PlayerStates.GetUp:
                        invincibleTimer = 0;
                        Fall();
                        state = PlayerStates.Falling;
                        break;
                    case PlayerStates.GetUpAttack:
                        Fall();
                        invincibleTimer = 0;
                        state = PlayerStates.Falling;
                        break;
                    // Unlike the same push in FallIfNeeded, this also lifts the collider above the
                    // platform top when it ended inside it.
                    case PlayerStates.GetUpRoll:
                        if (lastStoodOnPlatform != null)
                        {
                            var platformHB = lastStoodOnPlatform.GetHitboxGlobal();
                            var rollCol = GetColliderGlobal();
                            if (rollCol.Left >= platformHB.Right) position.X -= (rollCol.Left - platformHB.Right + 1);
                            else if (rollCol.Right <= platformHB.Left) position.X += (platformHB.Left - rollCol.Right + 1);
                            if (rollCol.Bottom >= platformHB.Top) position.Y -= (rollCol.Bottom - platformHB.Top + 1);
                        }
                        Fall();
                        invincibleTimer = 0;
                        state = PlayerStates.Falling;
                        break;
                    case PlayerStates.AirDodge:
                        Fall();
                        invincibleTimer = 0;
                        state = PlayerStates.Falling;
                        break;
                }
            }
            // Hanging longer than TIME_HANGING_ON_UNTIL_FALL drops the player with a knockback
            // animation.
            if (state == PlayerStates.GrabbingLedge && hangingOnTimer <= 0)
            {
                Fall();
                PlaySound("fall_off_ledge");
                animation.SetAnimation("Knockback");

            }

            // A jump turns into a fall at its peak, when velocity starts pointing down.
            if (state == PlayerStates.Jumping && velocity.Y > 0)
            {
                Fall();
            }
            jumpTimer -= time;
            // this is for air dodge and land where the character didn't specifically fall and hasn't started from jump.
            if (state != PlayerStates.Jumping && animation.GetCurrentAnimationName() == "Jump" && velocity.Y >= 0)
            {
                // Fixes the animation after a state change that left the Jump animation playing
                // once the player starts to descend.
                if (fallingFast)
                {
                    animation.SetAnimation("FallFast");
                }
                else
                {
                    animation.SetAnimation("Fall");
                }
            }

            // Input control
            if (state != PlayerStates.KnockedFalling || !(lockInputTimer > 0)) HandleInput(time);


            // The recovery jump keeps its launch and only gains gravity, with no steering.
            if (state == PlayerStates.RecoveryJump)
            {
                velocity.Y += FALL_INCREMENT;
                if (velocity.Y > MAX_FALL_VELOCITY) velocity.Y = MAX_FALL_VELOCITY;
            }

            if (state == PlayerStates.Standing)
            {
                velocity.X = 0;
            }
            else if (state == PlayerStates.Running)
            {
                // Running speeds up by 0.25 per tick to the cap and stays on the ground.
                if (facingRight) velocity.X += RUNNING_INCREMENT;
                else velocity.X -= RUNNING_INCREMENT;
                if (Math.Abs(velocity.X) > MAX_RUNNING_VELOCITY) velocity.X = MAX_RUNNING_VELOCITY * Math.Sign(velocity.X);
                velocity.Y = 0;
            }

            else if (state == PlayerStates.Walking)
            {
                // Walking moves at a constant 0.125 per tick.
                if (facingRight) velocity.X = RUNNING_INCREMENT / 2;
                else velocity.X = RUNNING_INCREMENT / 2 * -1;
                velocity.Y = 0;
            }

            else if (FREEFALL_STATES.Contains(state))
            {
                // Steering adds 0.2 per tick up to the side cap, only when one direction is held
                // and no superlock is running.
                if (inputSource.pressed.Contains(MinigameButtons.Right) && !inputSource.pressed.Contains(MinigameButtons.Left) && superlockInputTimer < 0 && velocity.X < MAX_FALL_SIDE_VELOCITY)
                {

                    velocity.X += FALLING_SIDE_INCREMENT;
                }
                else if (inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right) && superlockInputTimer < 0 && velocity.X > MAX_FALL_SIDE_VELOCITY * -1)
                {

                    velocity.X -= FALLING_SIDE_INCREMENT;
                }
                // Speed beyond the side cap, such as from knockback, bleeds off by 0.2 per tick
                // instead of being clamped.
                if (velocity.X > MAX_FALL_SIDE_VELOCITY)
                {
                    velocity.X -= FALLING_SIDE_INCREMENT;
                }
                else if (velocity.X < MAX_FALL_SIDE_VELOCITY * -1)
                {
                    velocity.X += FALLING_SIDE_INCREMENT;
                }
                HandleVerticleVelocityInAir();
            }
            else if (LIMITED_FALL_STATES.Contains(state))
            {
                // Limited fall steers like free fall but clamps side speed straight to the cap.
                if (inputSource.pressed.Contains(MinigameButtons.Right) && !inputSource.pressed.Contains(MinigameButtons.Left))
                {

                    velocity.X += FALLING_SIDE_INCREMENT;
                }
                else if (inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right))
                {

                    velocity.X -= FALLING_SIDE_INCREMENT;
                }
                if (Math.Abs(velocity.X) > MAX_FALL_SIDE_VELOCITY)
                    velocity.X = Math.Sign(velocity.X) * MAX_FALL_SIDE_VELOCITY;

                velocity.Y += FALL_INCREMENT;
                if (velocity.Y > MAX_FALL_VELOCITY) velocity.Y = MAX_FALL_VELOCITY;
            }

            else if (state == PlayerStates.AirSpecial)
            {
                // An air special cannot be steered; only its side speed is clamped.
                if (Math.Abs(velocity.X) > MAX_FALL_SIDE_VELOCITY)
                    velocity.X = Math.Sign(velocity.X) * MAX_FALL_SIDE_VELOCITY;
                HandleVerticleVelocityInAir();
            }

            #region Movement speedcaps
            // A running attack slows by 0.2 per tick toward zero.
            if (state == PlayerStates.RunningAttack)
            {
                // Slow down player
                if (velocity.X > 0)
                {
                    velocity.X -= SKID_SLOWDOWN * 2;
                    if (velocity.X < 0) velocity.X = 0;
                }
                else
                {
                    velocity.X += SKID_SLOWDOWN * 2;
                    if (velocity.X > 0) velocity.X = 0;
                }
            }
            // Skids and crouches slow by 0.1 per tick, stopping at zero.
            if (state == PlayerStates.Skidding || state == PlayerStates.Ducking || state == PlayerStates.DuckingAttack)
            {
                if (!facingRight)
                {
                    velocity.X += SKID_SLOWDOWN;
                    if (velocity.X > 0) velocity.X = 0;
                }
                else
                {
                    velocity.X -= SKID_SLOWDOWN;
                    if (velocity.X < 0) velocity.X = 0;
                }


            }
            // A knocked player can steer once both input locks are over; before that, side speed
            // above three times the cap, 6, bleeds off by 0.05 per tick.
            if (state == PlayerStates.KnockedFalling)
            {
                if (lockInputTimer < 0 && superlockInputTimer < 0)
                {
                    if (inputSource.pressed.Contains(MinigameButtons.Right) && !inputSource.pressed.Contains(MinigameButtons.Left))
                    {

                        velocity.X += FALLING_SIDE_INCREMENT;
                    }
                    else if (inputSource.pressed.Contains(MinigameButtons.Left) && !inputSource.pressed.Contains(MinigameButtons.Right))
                    {

                        velocity.X -= FALLING_SIDE_INCREMENT;
                    }
                    if (Math.Abs(velocity.X) > MAX_FALL_SIDE_VELOCITY)
                        velocity.X = Math.Sign(velocity.X) * MAX_FALL_SIDE_VELOCITY;
                } else
                {
                    if (Math.Abs(velocity.X) > MAX_FALL_SIDE_VELOCITY * 3)
                        velocity.X -= Math.Sign(velocity.X) * FALLING_SIDE_INCREMENT/4;
                }

                velocity.Y += FALL_INCREMENT;
                if (velocity.Y > MAX_FALL_VELOCITY) velocity.Y = MAX_FALL_VELOCITY;
            }

            #endregion


            #region Grabbing by grapple move logic
            // Pulls the player along the grapple. The pull keeps the grapple's speed, aims it the
            // way the player faces, and turns it upward when the player is below the grapple. It
            // ends with a grapple attack when the player reaches or passes the grappled entity,
            // and with a fall when the grapple or its target is gone or has stopped.
            if (state == PlayerStates.FollowingGrapple)
            {
                if (grappleFollowing == null || grappleFollowing.IsDestroyed() || grappleFollowing.GetGrappledEntity() == null || grappleFollowing.GetGrappledEntity().IsDestroyed())
                {
                    EndGrapple(grappleFollowing, null);
                }
                else
                {
                    var moveVec = grappleFollowing.velocity;
                    if (!facingRight)
                    {
                        moveVec.X = Math.Abs(moveVec.X) * -1;
                    }
                    else
                    {
                        moveVec.X = Math.Abs(moveVec.X);
                    }
                    if (moveVec.Y > 0 && GetColliderGlobal().Center.Y > grappleFollowing.GetHitboxGlobal().Center.Y)
                        moveVec.Y *= -1;
                    if (moveVec.X == 0 && moveVec.Y == 0)
                    {
                        Fall();
                        state = PlayerStates.Falling;
                        animation.SetAnimation("Fall");
                    }
                    velocity = moveVec;

                    if (GetHurtboxGlobal().Intersects(grappleFollowing.GetGrappledEntity().GetHitboxGlobal()))
                    {
                        EndGrapple(grappleFollowing, grappleFollowing.GetGrappledEntity());
                    }
                    else if (moveVec.X > 0 && GetColliderGlobal().Center.X > grappleFollowing.GetHitboxGlobal().Center.X)
                    {
                        // Hard to detect if conditions stand in centers of hitboxes, so instead we use left/right positions.
                        EndGrapple(grappleFollowing, grappleFollowing.GetGrappledEntity());
                    }
                    else if (moveVec.X < 0 && GetColliderGlobal().Center.X < grappleFollowing.GetHitboxGlobal().Center.X)
                    {
                        EndGrapple(grappleFollowing, grappleFollowing.GetGrappledEntity());
                    }

                }
            }
            #endregion

            #region DebugInfo
            // Debug lines are added every tick for the debug display.
            debugInfo.Add("=========== " + debugName + " === Player #" + playerNumber.ToString() + " ===========");
            if (IsCPU())
            {
                string buttonString = "";
                foreach (MinigameButtons b in virtualInput.pressed)
                {
                    buttonString += b.ToString();
                }
                var target = cpuBehavior.GetTarget();
                if (target == null)
                {
                    debugInfo.Add("Target: (NONE)");
                }
                else
                {
                    debugInfo.Add($"Target: ({target.debugName}, #{target.playerNumber})");
                }
                debugInfo.Add($"Virtual Buttons: (" + buttonString + ")");
                debugInfo.Add("BT: (" + cpuBehavior.logstring + ")");
            }
            debugInfo.Add($"position: ({position.X}, {position.Y})");
            debugInfo.Add($"visible: ({visible})");
            debugInfo.Add($"velocity: ({velocity.X}, {velocity.Y})");
            debugInfo.Add($"PlayerState: ({state})");
            debugInfo.Add($"ActionTimer: ({actionTimer})");
            debugInfo.Add($"JumpTimer: ({jumpTimer})");
            debugInfo.Add($"JumpsLeft: ({jumpsLeft})");
            debugInfo.Add($"Damage: ({damage})");
            debugInfo.Add($"KOs given: ({GetKnockoutsMade()})");
            debugInfo.Add($"KOs recieved: ({GetTimesKnockedOut()})");
            debugInfo.Add("======================================");
            debugInfo.Add("                                      ");

            #endregion

            #region Forced motion 
            // Moves linearly from start to destination as the timer runs down. Example: start
            // (100, 200), destination (140, 180), halfway through gives (120, 190); once the timer
            // is below zero the destination is reached and forced motion ends.
            if (forcedMotionTimerStart != -1)
            {
                velocity.X = velocity.Y = 0;

                forcedMotionTimer -= time;
                float completedPerc = 0;
                if (forcedMotionTimer < 0)
                {
                    completedPerc = 1;
                    forcedMotionTimerStart = -1;
                }

                else if (forcedMotionTimerStart != 0 && forcedMotionTimer != 0) completedPerc = (forcedMotionTimerStart - forcedMotionTimer) / forcedMotionTimerStart;
                float actualDiffX = (forcedMotionDestination.X - forcedMotionStart.X) * completedPerc;
                float actualDiffY = (forcedMotionDestination.Y - forcedMotionStart.Y) * completedPerc;
                Vector2 movTo = new Vector2(forcedMotionStart.X, forcedMotionStart.Y) + new Vector2(actualDiffX, actualDiffY);
                position.X = movTo.X;
                position.Y = movTo.Y;
            }
            #endregion
            #region Check if yup? this is here because we need to check the position.
            // A noFalling attack holds the player still only while the state that started it
            // lasts.
            if (playerStateWhenFallForbidden == null || !state.Equals(playerStateWhenFallForbidden)) dontFallInCurrentState = false;
            else if (dontFallInCurrentState)
            {
                velocity.X = velocity.Y = 0;
            }
            #endregion
            UpdateProjectiles(time);

            // The base update runs after velocity is final.
            base._Update(time);

            #region Update floors
            // Finds the platforms underfoot from the final position, the same way Stand does.
            platformsUnder.Clear();
            Rectangle col = GetColliderGlobal();
            col.Y = col.Bottom + 1;
            col.Height = 1;
            foreach (Platform platform in Level._level.GetPlatforms())
            {
                if (platform.GetHitboxGlobal().Intersects(col))
                {
                    lastStoodOnPlatform = platform;
                    if(!platformsUnder.Contains(platform))
                        platformsUnder.Add(platform);
                }
            }
            #endregion
        }
    

        /// <summary>
        /// Always reports on screen; off-screen players are shown through Draw's indicator instead.
        /// </summary>
        public override bool IsOnScreen()
        {
            return true;
        }

        /// <summary>
        /// True when the sprite hitbox lies fully outside the screen by more than slack pixels;
        /// respawn states never show the indicator.
        /// </summary>
        public bool ShouldDrawOffscreenIndicator(float slack = 0)
        {
            if (state == PlayerStates.Respawning || state == PlayerStates.ArriveOnRespawnPlatform || state == PlayerStates.StayOnRespawnPlatform) return false;
            Rectangle objectRect = DalnoToMinigame.GetSpriteHitboxGlobal(this);
            Rectangle screenRect = CunnyFightingGame._game.GetScreenBounds();
            if (
               objectRect.Right + slack < screenRect.Left ||
               objectRect.Left - slack > screenRect.Right ||
               objectRect.Bottom + slack < screenRect.Top ||
               objectRect.Top - slack > screenRect.Bottom)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// On screen, draws normally. Off screen, draws an arrow at the indicator position chosen
        /// by the level, using a straight, diagonal or side texture with flips for each of the
        /// eight direction codes. It then draws the player sprite at 75% over that spot.
        /// </summary>
        public override void Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null)
        {
            if (!ShouldDrawOffscreenIndicator(16))
            {
                base.Draw(b, centeredAtPosition, color);
                return;
            }
            if (!_destroyed && visible && enabled)
            {
                var pos = level.GetOffscreenIndicatorPosition(GetGlobalHitboxCenterPos(), 32, out int dir);
                Vector2 centeredAtPosition2 = new Vector2();
                centeredAtPosition2.X = pos.X;
                centeredAtPosition2.Y = pos.Y;
                // The direction textures are drawn from their top-left corner, so half their size
                // is subtracted to center them.
                pos.X -= CunnyFightingGame._game.textures["offscreen"].Width / 2;
                pos.Y -= CunnyFightingGame._game.textures["offscreen"].Height / 2;

                switch (dir)
                {
                    case 0:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen"], pos, playerHudColor);
                        break;
                    case 1:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_d"], pos, playerHudColor);
                        break;
                    case 2:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_s"], pos, playerHudColor, true);
                        break;
                    case 3:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_d"], pos, playerHudColor, false, true);
                        break;
                    
                    case 4:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen"], pos, playerHudColor, false, true);
                        break;
                    case 5:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_d"], pos, playerHudColor, true, true);
                        break;
                    case 6:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_s"], pos, playerHudColor);
                        break;
                    case 7:
                        DrawTexture(b, CunnyFightingGame._game.textures["offscreen_d"], pos, playerHudColor, true);
                        break;
                }
                _Draw(b, centeredAtPosition2, Color.White * 0.75f);
            }
        }
        public float GetShieldCounter() { return shieldCounter; }
        /// <summary>
        /// Draws, back to front: the respawn glow, the player with a flicker while hit-proof, the
        /// shield over the player, then the respawn platform's main and tinted parts. The debug
        /// close-range zone is drawn first for human players.
        /// </summary>
        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {
            if(DalnoToMinigame._game.debug && !isCPU)
            {
                DalnoToMinigame._game.drawRectangle(b, GetGlobalCloseRangeZone(), Vector2.Zero, Color.DarkViolet);
            }

            if(respawnPlatform != null)
            {
                DrawTexture(b, RespawnPlatform.TexGlowPart, respawnPlatform.position);
            }

            // Flickers while invincible, dodging or shielding past its start-up, unless the caller
            // gave a color: 4 ticks at 80% brightness, then 4 at full.
            if((invincibleTimer > 0 || (state == PlayerStates.AirDodge && actionTimer <= TIME_AIR_DODGE - TIME_DODGE_SHIELD_DELAY || state == PlayerStates.Shield && shieldCounter <= SHIELD_COUNTER_MAX - TIME_DODGE_SHIELD_DELAY)) && color == null)
            {
                if(totalTicks % 8 >= 4)
                {
                    color = Color.White;
                    color *= 0.8f;
                } else
                {
                    color = (Color.White * 1f);
                }
            }
            base._Draw(b, centeredAtPosition, color);

            if(state == PlayerStates.Shield)
            {
                int shieldFrame = 1;
                if (shieldAnimTimer <= 0) shieldFrame = 0;
                var texture = CunnyFightingGame._game.textures["shield"];
                // Each shield frame is half the texture's width, so the X offset is a quarter of
                // it: a 64-pixel-wide texture gives 32-pixel frames offset by 16.
                float x = GetGlobalHitboxCenterPos().X - DalnoToMinigame._game.GetScreenPosition().X - texture.Width / 2 / 2;
                float y = GetGlobalHitboxCenterPos().Y - DalnoToMinigame._game.GetScreenPosition().Y - texture.Height / 2;

                // The shield texture holds two frames side by side: normal + transition
                Rectangle destination = new Rectangle((int)Math.Round(x), (int)Math.Round(y), texture.Width / 2, texture.Height);
                // The source picks frame 0 or 1 from the left or right half of the texture.
                Rectangle source = new Rectangle(texture.Width / 2 * shieldFrame, 0, texture.Width / 2, texture.Height);

                // Shield transparency follows the remaining shield counter.
                b.Draw(texture, destination, source, playerHudColor * (shieldCounter / SHIELD_COUNTER_MAX));
            }

            if (respawnPlatform != null)
            {
                DrawTexture(b, RespawnPlatform.TexMainPart, respawnPlatform.position);
                DrawTexture(b, RespawnPlatform.TexColoredPart, respawnPlatform.position, playerHudColor);
            }
        }
    }
}
