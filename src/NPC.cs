  /*
   * Loads NPC definitions from a four-level string dictionary asset and runs each spawned NPC as a
   * state machine on top of the animated sprite base. InitNPCDefinition turns the asset into
   * NPCDef objects. Each NPCDef holds template states that carry movement behaviors and template
   * triggers. The constructor deep-copies the starting state, and every later transition
   * deep-copies a template again, so each live state has its own runtime, trigger timers and
   * owner. Each frame _Update checks level bounds, asks the current state's triggers for a
   * transition, then lets the state set velocity before the base class moves and animates. Hits
   * from players and projectiles pass through ApplyAttack, which forces the _Attacked or
   * _OutOfHealth state, while LastNearbyPlayer is shared by states and triggers to pick, follow
   * and forget a target.
   */
  using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using System.Text.RegularExpressions;
using xTile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StardewValley.Tools;
using StardewModdingAPI.Utilities;

namespace ObsaRel
{   
    /// <summary>
    /// NPC extends the sprite base, which supplies velocity, facing, animation, hitbox positions
    /// and destruction; this class adds health, the current state, damage rules and the data loader
    /// that builds definitions.
    /// </summary>
    class NPC : AnimatedSprite
    {
        //Debug things
        public static bool DEBUG_YAPPY = false;
        public static Logger monitor = DalnoToMinigame.monitor;


        /*****CLASS FIELDS******/
        //In-game fields
        private int health;
        /// <summary>
        /// Source of every state this NPC enters; states are looked up here by name and always
        /// copied before they are used.
        /// </summary>
        private NPCDef def;
        /// <summary>
        /// The live state copy; only this copy is updated, and its triggers carry countdowns tied
        /// to this NPC.
        /// </summary>
        private State state;
        private State previousState;
        public Level _level; //Intentionally not private so States have access
        /// <summary>
        /// Seconds of hit immunity. DeepCopy sets it from the entered state's InvincibleTimer,
        /// _Update lowers it each frame, and ApplyAttack accepts hits only once it is below zero.
        /// </summary>
        private float invincibleTimer = 0f;
        private Entity entityFrozenBy = null;
        /// <summary>
        /// Current target, kept across state changes: set by the PlayerNear trigger or random
        /// targeting, cleared by the ForgetTarget command or when the target is respawning.
        /// </summary>
        public Player LastNearbyPlayer = null;

        //Constructor
        public NPC(NPCDef def, Level level) : 
            base(def.spawnLocation, Vector2.Zero, def.resolution, def.texture, def.hitboxes, def.hurtboxes, def.facingRight, false)
        {
            
            _level = level;
            this.def = def;
            // The animation data must be in place before the starting state is copied, because
            // State.DeepCopy starts the state's animation on this object.
            animation = CunnyFightingGame.InitAnimData(def.animationData);
            // _Destroyed is the animation used by the _Destroy state that InitNPCDefinition adds
            // to every NPC.
            animation.AddAnimation("_Destroyed", 0, 1, 1 / 60f); //Create a generic destroy state after 1 frame.
                
            // Copying with this as owner resets the runtime, initialises the triggers, starts the
            // animation, runs the OnStart commands and sets invincibleTimer.
            state = def.states[def.startingState].DeepCopy(this);
            previousState = null;

            
            // def.health is set by InitNPCDefinition from the OtherData Health entry, or to 1 when
            // that entry is absent.
            health = def.health;
            
        }

        /// <summary>
        /// Records the hit player on the live state; TriggerSecondsAfterPlayerHurt watches this
        /// value to start its countdown. The next state copy takes the template's value, not this
        /// one.
        /// </summary>
        public void RegisterAttackedPlayer(Player player)
        {
            if (DEBUG_YAPPY) DebugYap("Attacked player " + player.debugName, LogLevel.Trace);
            state.LastAttackedPlayerInThisState = player;
        }
        
        /// <summary>
        /// Damage comes from the current state, so the NPC only hurts with the value configured for
        /// whatever state it is in; states loaded without Damage give 0.
        /// </summary>
        public float GetAttackDamage()
        {
            return state.Damage;
        }
        
        /// <summary>
        /// Direction and power of pushback vector from attacks.
        /// </summary>
        /// <returns></returns>
        public Vector2 GetAttackPushbackVector()
        {
            Vector2 ret = DalnoToMinigame.AngleToVector(state.KnockAngle, state.KnockMagnitude);
            // The configured angle describes a right-facing NPC; when it faces left the X
            // component is mirrored, so (3, -2) becomes (-3, -2).
            if (facingRight) return ret;

            ret.X *= -1;
            return ret;
        }

        /// <summary>
        /// Reports only the state's InvincibleDuring flag; the invincibleTimer and def.canGetHurt
        /// checks in ApplyAttack are separate from it.
        /// </summary>
        public bool IsInvincible()
        {
            return state.InvincibleDuring;
        }

        public Player.Attack.HitParticleType GetAttackParticle()
        {
            return state.HitType;
        }

        /*****METHODS******/

        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {
            // Rotation and rotateAround are dropped, so NPCs are always drawn unrotated at the
            // given position and color.
            base._Draw(b, centeredAtPosition, color, null, null);
        }

        private void DebugYap(string message, LogLevel level = LogLevel.Trace ) {
            if (DEBUG_YAPPY) monitor.Log(message, level);
        }

        /// <summary>
        /// Player hits pass the player's damage, pushback and hit particle type on to ApplyAttack;
        /// def.canGetHurt is checked here before those getters run, and again inside ApplyAttack.
        /// </summary>
        public bool GetHurtBy(Player player)
        {
            if (!def.canGetHurt)
            {
                DebugYap("Ignored attack by player: " + player.debugName + ", invincible.");
                return false;
            }

            return ApplyAttack(player.GetAttackDamage(), player.GetAttackPushbackVector(), player, player.GetAttack().hitParticleType);
        }
        
        public bool GetHurtBy(Projectile otherEntity)
        {
            // Only projectiles whose parent's runtime type is exactly Player can hurt; GetType is
            // compared, so a subclass of Player is also ignored.
            if (otherEntity.GetParent() == null || otherEntity.GetParent().GetType() != typeof(Player))
            {
                if (otherEntity.GetParent() == null) DebugYap($"Ignored {otherEntity.debugName}, no parent.");
                if(otherEntity.GetParent() != null) DebugYap($"Ignored {otherEntity.debugName}, parent not {nameof(Player)}.");
                return false;
            }
            else if (otherEntity.GetProjectileType() == Projectile.ProjectileType.Grapple && otherEntity.GetParent() != null)
            {
                DebugYap($"Got grappled by by {otherEntity.debugName}, parent '{otherEntity.GetParent().debugName}'" +
                    $"Health now {health}");
                return true;
            }

            // The cast holds because the first branch returned for any other parent type. No
            // particle type is passed, so the default None leads to the HitBlunt particle.
            bool ret = ApplyAttack(otherEntity.GetAttackDamage(), otherEntity.GetAttackPushbackVector(), ((Player)otherEntity.GetParent()));
            // The projectile's hit sound plays only when ApplyAttack accepted the hit.
            if (ret) otherEntity.MakeHitSound();
            return ret;
        }

        /// <summary>
        /// Stores the freezing entity and switches straight to a copy of the _Grappled state,
        /// bypassing triggers; that state must be defined in the NPC's data or the dictionary
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public void GetFrozenBy(Entity entity)
        {
            entityFrozenBy = entity;
            state = def.states[State.AutoTriggeredStates._Grappled.ToString()].DeepCopy(this);
        }

        /// <summary>
        /// The guards run in order and each returns false before health changes, so only a hit that
        /// passes all of them costs health. Any accepted hit returns true, whether or not it was
        /// fatal.
        /// </summary>
        public bool ApplyAttack(int damageAmount, Vector2 pushback, Player opponent, Player.Attack.HitParticleType hitParticleType = Player.Attack.HitParticleType.None)
        {
            // Hits from a player who is following their own grapple are ignored entirely.
            if (opponent != null && opponent.GetState() == Player.PlayerStates.FollowingGrapple)
            {
                return false;
            }

            // Zero or negative damage counts as no hit.
            if (damageAmount <= 0) return false;

            // The timer starts at the entered state's InvincibleTimer; with 0.5 and updates of
            // 1/60 second it takes about thirty updates before this check stops rejecting hits.
            if (invincibleTimer >= 0) {
                DebugYap($"Ignored attack by {opponent.debugName}, invincible timer at {invincibleTimer}.");
                return false;
            }

            if (state.InvincibleDuring)
            {
                DebugYap($"Ignored attack by {opponent.debugName}, invincible during state {state.Name}.");
                return false;
            }

            if (!def.canGetHurt)
            {
                DebugYap("Ignored attack by " + opponent.debugName + ", invincible.");
                return false;
            }
            
            health -= damageAmount;
            // Any accepted hit stops the NPC's current motion; the next state update sets a new
            // velocity.
            velocity.X = velocity.Y = 0;
            
            if (health > 0)
            {
                // The particle is drawn mirrored or unmirrored with even odds.
                bool flip = true;
                
                if (Helper.random.Next(2) == 0)
                {
                    flip = false;
                }
                
                //Create hit particle effect
                
                if (hitParticleType == Player.Attack.HitParticleType.None)
                    _level.SpawnParticle(this, "HitBlunt", -1, -1, GetGlobalHitboxCenterPos().ToPoint(), flip);
                else
                    _level.SpawnParticle(this, "Hit" + hitParticleType.ToString(), -1, -1, GetGlobalHitboxCenterPos().ToPoint(), flip);
                
                // A surviving NPC is forced into a fresh copy of _Attacked. For example, health 3
                // hit for 2 leaves 1 and enters _Attacked, and a second hit for 2 leaves -1 and
                // enters _OutOfHealth. Both states must exist in the data, since only _Destroy is
                // added automatically.
                state = def.states[State.AutoTriggeredStates._Attacked.ToString()].DeepCopy(this);
            }
            else
            {
                state = def.states[State.AutoTriggeredStates._OutOfHealth.ToString()].DeepCopy(this);
                return true;
            }

            return true;
        }
        public bool OutsideLevelBounds()
        {
            // The hitbox centre decides, so the NPC counts as outside only once its centre passes
            // one of the level's death edges; a centre exactly on an edge is still inside.
            Vector2 npcPos = GetGlobalHitboxCenterPos();
            if (npcPos.X < _level.death_left
                || npcPos.X > _level.death_right
                || npcPos.Y < _level.death_top
                || npcPos.Y > _level.death_bottom)
            {
                if (DEBUG_YAPPY) DebugYap("Outside level bounds.");
                return true;
            }

            return false;
        }
        

        protected override void _Update(float time)
        {
            // Destroy is requested before the IsDestroyed check, so an NPC that leaves the level
            // or enters the _Destroy state stops updating in that same frame.
            if (OutsideLevelBounds()) Destroy();
            if (state.Name == State.AutoTriggeredStates._Destroy.ToString()) Destroy();

            if (IsDestroyed()) return;
         
            // Counted down before the transition check; a transition then overwrites it with the
            // new state's InvincibleTimer.
            invincibleTimer -= time;
            
            //Animation and state-dependent movement updating.
            State nextState;
            
            // Transitions are checked before the state updates, so a newly entered state gets its
            // first Update in the same frame with runtime 0.
            if (state.TryGetNextState(out nextState))
            {
                // TryGetNextState hands back the shared template from the definition; copying it
                // gives this NPC its own runtime and trigger timers.
                state = nextState.DeepCopy(this);
            }
            
            // Sets velocity and facing for this frame; the base update then applies that velocity
            // and advances the animation.
            state.Update(time);
            
            base._Update(time); // move, animate.
        }

        /// <summary>
        /// Keys are lowercase and dot-joined, so TextureKey("Forest", "Slime") gives
        /// "forest.slime"; the hitbox and hurtbox keys append a suffix to that same form.
        /// </summary>
        public static string TextureKey (string mapName, string npcName)
        {
            return mapName.ToLower() + '.' + npcName.ToLower();
        }

        public static string HitboxKey(string mapName, string npcName)
        {
            return mapName.ToLower() + '.' + npcName.ToLower() + ".hitbox";
        }

        public static string HurtboxKey(string mapName, string npcName)
        {
            return mapName.ToLower() + '.' + npcName.ToLower() + ".hurtbox";
        }

        /// <summary>
        /// Loads all NPC definitions of a map from the data asset at the given path.
        /// </summary>
        /// <returns>The definitions by NPC name, or null if the asset could not be loaded.</returns>
        public static Dictionary<string, NPCDef> InitNPCDefinition(string path, string mapName)
        {
            Dictionary<string, NPCDef> ret = new Dictionary<string, NPCDef>();
            // Nested shape: NPC name, then data type name matching DatumTypes, then entry name,
            // then field name mapped to its string value.
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> data;

            try
            {
                // Only load failures are caught and reported as null; format errors found later
                // are thrown to the caller as FormatException or KeyNotFoundException.
                data = DalnoToMinigame.LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>>(path);
            }
            catch (Exception e)
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(InitNPCDefinition)}: Failed to load data for NPC at '{path}':\n{e}", LogLevel.Error);
                return null;
            }

            // Reused across entries. As a struct it is copied when stored, and every field is
            // reassigned for each entry, so no values carry over from one behavior to the next.
            MovementBehavior behavior = default;

            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> npcData in data)
            {
                NPCDef npcDef = new NPCDef();
                npcDef.name = npcData.Key;
                // All three textures must already be in the game's texture table under the
                // lowercase keys, or the indexer throws KeyNotFoundException.
                npcDef.texture = CunnyFightingGame._game.textures[TextureKey(mapName, npcDef.name)];
                npcDef.hitboxes = CunnyFightingGame._game.textures[HitboxKey(mapName, npcDef.name)];
                npcDef.hurtboxes = CunnyFightingGame._game.textures[HurtboxKey(mapName, npcDef.name)];

                //Every NPC gets a generic destroy state.
                string destroyStateName = State.AutoTriggeredStates._Destroy.ToString();
                // The built-in _Destroy state stands still, uses the one-frame _Destroyed
                // animation, is invincible throughout and has no OnStart commands; _Update
                // destroys any NPC that enters it.
                MovementBehavior destroyBehavior = default;
                destroyBehavior.Motion = MovementBehavior.Motions.Linear;
                destroyBehavior.YVelocity = 0f;
                destroyBehavior.XVelocity = 0f;
                destroyBehavior.WaveFrequency = 0f;
                destroyBehavior.target = MovementBehavior.Targets.None;
                destroyBehavior.Name = destroyStateName;
                npcDef.states[destroyStateName] = new State(destroyStateName, "_Destroyed", 0f, 0f, 0f, true, 0f, Player.Attack.HitParticleType.None, destroyBehavior, new Dictionary<State.OnStartCommands, string[]>());

                //Movement behaviors
                foreach (KeyValuePair<string, Dictionary<string, string>> behaviorData in npcData.Value[DatumTypes.MovementBehavior.ToString()])
                {
                    // Reading npcData.Value by the MovementBehavior key requires that table to
                    // exist. Behaviors are loaded before states because each state looks up its
                    // behavior by name.
                    behavior.Name = behaviorData.Key;
                    // Every behavior field is optional: Motion defaults to Linear, the velocities
                    // and wave frequency to 0, and Direction to None.
                    if (!Helper.GetEnumFromDatum(MovementBehavior.Fields.Motion.ToString(), behaviorData.Value, out behavior.Motion)) behavior.Motion = MovementBehavior.Motions.Linear;
                    if (!Helper.GetFloatFromDatum(MovementBehavior.Fields.XVelocity, behaviorData.Value, out behavior.XVelocity, float.MinValue, float.MaxValue)) behavior.XVelocity = 0f;
                    if (!Helper.GetFloatFromDatum(MovementBehavior.Fields.YVelocity, behaviorData.Value, out behavior.YVelocity, float.MinValue, float.MaxValue)) behavior.YVelocity = 0f;
                    if (!Helper.GetFloatFromDatum(MovementBehavior.Fields.WaveFrequency, behaviorData.Value, out behavior.WaveFrequency, float.MinValue, float.MaxValue)) behavior.WaveFrequency = 0f;
                    if (!Helper.GetEnumFromDatum(MovementBehavior.Fields.Direction.ToString(), behaviorData.Value, out behavior.direction)) behavior.direction = MovementBehavior.Directions.None;

                    MovementBehavior.Targets target = MovementBehavior.Targets.None;
                    string targetText;
                    // Target is optional, but a present value that does not parse throws, listing
                    // the allowed names.
                    if (Helper.GetStringFromDatum(MovementBehavior.Fields.Target, behaviorData.Value, out targetText))
                    {
                        if (!Enum.TryParse(targetText, out target))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Field {MovementBehavior.Fields.Target}: ({targetText}) is not a valid Target Type. (MovementBehavior {behavior.Name} for NPC {npcDef.name}).\n" +
                                $"Acceptable values are {DalnoToMinigame.GetEnumList<MovementBehavior.Targets>()}.");
                    }
                    behavior.target = target;

                    npcDef.movementBehaviors[behavior.Name] = behavior;
                }

                //States
                foreach (KeyValuePair<string, Dictionary<string, string>> stateData in npcData.Value[DatumTypes.States.ToString()])
                {
                    string stateName = stateData.Key;

                    string animationName;
                    // Animation and MovementBehavior are required state fields; the rest fall back
                    // to zero, false or None.
                    if (!stateData.Value.TryGetValue(State.Fields.Animation.ToString(), out animationName))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}: State {stateName} missing field {State.Fields.Animation} for NPC {npcDef.name}.");

                    string behaviorName;
                    if (!stateData.Value.TryGetValue(State.Fields.MovementBehavior.ToString(), out behaviorName))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}: State {stateName} missing field {State.Fields.MovementBehavior} for NPC {npcDef.name}.");

                    float invincibleTimer;
                    if (!Helper.GetFloatFromDatum(State.Fields.InvincibleTimer, stateData.Value, out invincibleTimer, float.MinValue, float.MaxValue))
                        invincibleTimer = 0f;

                    bool invincibleDuring;
                    if (!Helper.GetBoolFromDatum(State.Fields.InvincibleDuring, stateData.Value, out invincibleDuring))
                        invincibleDuring = false;

                    float damage = 0f;
                    string damageText;
                    // Damage, knockback and hit type throw only when the field is present but does
                    // not parse; an absent field keeps its default.
                    if (stateData.Value.TryGetValue(State.Fields.Damage.ToString(), out damageText) && !float.TryParse(damageText, out damage))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}:  Field {State.Fields.Damage}: ({damageText}) is not a valid number. (State {stateName} for NPC {npcDef.name}).");

                    float knockMagnitude = 0f;
                    string knockMagnitudeText;
                    if (stateData.Value.TryGetValue(State.Fields.KnockMagnitude.ToString(), out knockMagnitudeText) && !float.TryParse(knockMagnitudeText, out knockMagnitude))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}:  Field {State.Fields.KnockMagnitude}: ({knockMagnitudeText}) is not a valid number. (State {stateName} for NPC {npcDef.name}).");

                    float knockAngle = 0f;
                    string knockAngleText;
                    if (stateData.Value.TryGetValue(State.Fields.KnockAngle.ToString(), out knockAngleText) && !float.TryParse(knockAngleText, out knockAngle))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}:  Field {State.Fields.KnockAngle}: ({knockAngleText}) is not a valid number. (State {stateName} for NPC {npcDef.name}).");

                    Player.Attack.HitParticleType hitType = Player.Attack.HitParticleType.None;
                    string hitTypeText;
                    if (stateData.Value.TryGetValue(State.Fields.HitType.ToString(), out hitTypeText) && !Enum.TryParse(hitTypeText, out hitType))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Field {State.Fields.HitType}: ({hitTypeText}) is not a valid HitType. (State {stateName} for NPC {npcDef.name}).\n" +
                            $"Acceptable values are {DalnoToMinigame.GetEnumList<Player.Attack.HitParticleType>()}.");

                    Dictionary<State.OnStartCommands, string[]> onStart = new Dictionary<State.OnStartCommands, string[]>();
                    string onStartText;
                    // OnStart is a comma-separated list such as "ForgetTarget,
                    // SpawnParticle(Dust)". Each item becomes an enum key, and the text between
                    // its first parentheses becomes its single parameter, here "Dust".
                    if (stateData.Value.TryGetValue(State.Fields.OnStart.ToString(), out onStartText))
                    {
                        foreach (string command in onStartText.Trim().Split(',', StringSplitOptions.TrimEntries))
                        {
                            // Empty items, for example from a trailing comma, are skipped.
                            if (command.Trim() == "") continue;

                            string commandName = command;
                            List<string> parameters = new List<string>();

                            //Commands may carry a parameter, e.g. SpawnParticle(name)
                            if (command.Trim().Contains('(') && command.Trim().Contains(')'))
                            {
                                try
                                {
                                    string parameter = command.Trim().Split('(')[1].Split(')')[0].Trim();
                                    commandName = command.Trim().Split('(')[0].Trim();
                                    parameters.Add(parameter);
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Field {State.Fields.OnStart}: ({command})'s parameters are not valid. (State {stateName} for NPC {npcDef.name}).\n");
                                }
                            }

                            State.OnStartCommands onStartCommand;
                            if (!Enum.TryParse(commandName, out onStartCommand))
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Field {State.Fields.OnStart}: ({command}) is not a valid {nameof(State.OnStartCommands)}. (State {stateName} for NPC {npcDef.name}).\n" +
                                    $"Acceptable values are {DalnoToMinigame.GetEnumList<State.OnStartCommands>()}.");

                            // A repeated command replaces the earlier entry, so only its last
                            // parameter list is kept.
                            onStart[onStartCommand] = parameters.ToArray();
                        }
                    }

                    // The behavior name must match a loaded MovementBehavior entry, or the indexer
                    // throws KeyNotFoundException; each state stores its own copy of the struct.
                    npcDef.states[stateName] = new State(stateName, animationName, damage, knockMagnitude, knockAngle, invincibleDuring, invincibleTimer, hitType, npcDef.movementBehaviors[behaviorName], onStart);
                }

                //Remaining data types
                foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, string>>> datum in npcData.Value)
                {
                    DatumTypes datumType;
                    // This pass also visits the States and MovementBehavior tables; their names
                    // parse and then fall through without action. Any other key outside DatumTypes
                    // throws. OtherData and Triggers are handled here, after all states exist,
                    // because both refer to states by name.
                    if (!Enum.TryParse(datum.Key, out datumType))
                        throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid Data Type {datum.Key} for NPC {npcDef.name}");

                    if (datumType == DatumTypes.AnimationData)
                    {
                        npcDef.animationData = datum.Value;
                        // The return value is discarded; the constructor calls InitAnimData again
                        // on the stored data.
                        CunnyFightingGame.InitAnimData(npcDef.animationData);
                    }
                    else if (datumType == DatumTypes.OtherData)
                    {
                        Dictionary<string, string> widthData;
                        // Each OtherData entry is a small table whose "value" field holds the
                        // text. Width and Height are required here and parsed at the end.
                        if (!datum.Value.TryGetValue(OtherDataFields.Width.ToString(), out widthData))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Missing {OtherDataFields.Width} in {datumType} for NPC {npcDef.name}");

                        Dictionary<string, string> heightData;
                        if (!datum.Value.TryGetValue(OtherDataFields.Height.ToString(), out heightData))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Missing {OtherDataFields.Height} in {datumType} for NPC {npcDef.name}");

                        Dictionary<string, string> lifetimeData;
                        if (datum.Value.TryGetValue(OtherDataFields.Lifetime.ToString(), out lifetimeData))
                        {
                            if (!float.TryParse(lifetimeData["value"], out npcDef.lifetime))
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid {OtherDataFields.Lifetime} number '{lifetimeData["value"]}' in {datumType} for NPC {npcDef.name}");
                        }
                        else npcDef.lifetime = float.MaxValue;

                        Dictionary<string, string> healthData;
                        if (datum.Value.TryGetValue(OtherDataFields.Health.ToString(), out healthData))
                        {
                            if (!int.TryParse(healthData["value"], out npcDef.health))
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid {OtherDataFields.Health} integer '{healthData["value"]}' in {datumType} for NPC {npcDef.name}");
                        }
                        else npcDef.health = 1;

                        Dictionary<string, string> canGetHurtData;
                        if (datum.Value.TryGetValue(OtherDataFields.CanGetHurt.ToString(), out canGetHurtData))
                        {
                            if (!bool.TryParse(canGetHurtData["value"], out npcDef.canGetHurt))
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid {OtherDataFields.CanGetHurt} bool '{canGetHurtData["value"]}' in {datumType} for NPC {npcDef.name}");
                        }
                        else npcDef.canGetHurt = false;

                        Dictionary<string, string> canGetGrappledData;
                        if (datum.Value.TryGetValue(OtherDataFields.CanGetGrappled.ToString(), out canGetGrappledData))
                        {
                            // When CanGetGrappled is absent the field keeps its class default of
                            // false, and a value that does not parse also ends up false instead of
                            // throwing.
                            if (!Helper.GetBoolFromDatum("value", canGetGrappledData, out npcDef.canGetGrappledAndThrown))
                                npcDef.canGetGrappledAndThrown = false;
                        }

                        Dictionary<string, string> movementTypeData;
                        if (datum.Value.TryGetValue(OtherDataFields.MovementType.ToString(), out movementTypeData))
                        {
                            // MovementType is optional and stays NoCollision when absent;
                            // NoCollision is the only type that lets State.Update steer toward a
                            // target.
                            if (!Enum.TryParse(movementTypeData["value"], out npcDef.movementType))
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid MovementType '{movementTypeData["value"]}' in {datumType} for NPC {npcDef.name}\n" +
                                    $"Acceptable values are {DalnoToMinigame.GetEnumList<MovementTypes>()}.");
                        }

                        Dictionary<string, string> startingStateData;
                        if (!datum.Value.TryGetValue(OtherDataFields.StartingState.ToString(), out startingStateData))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Missing {OtherDataFields.StartingState} value in {datumType} for NPC {npcDef.name}.");

                        // The starting state must name a state already built for this NPC,
                        // including the built-in _Destroy, and this is checked right away.
                        npcDef.startingState = startingStateData["value"];
                        if (!npcDef.states.ContainsKey(npcDef.startingState))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Given {OtherDataFields.StartingState} value {npcDef.startingState} is not an existing state. (In {datumType} for NPC {npcDef.name}.)");

                        int width;
                        if (!int.TryParse(widthData["value"], out width))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid Width {widthData["value"]} in {datumType} for NPC {npcDef.name}.");

                        int height;
                        if (!int.TryParse(heightData["value"], out height))
                            throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid Height {heightData["value"]} in {datumType} for NPC {npcDef.name}.");

                        // The resolution becomes (Width, Height), parsed as whole numbers.
                        npcDef.resolution = new Vector2(width, height);
                    }
                    else if (datumType == DatumTypes.Triggers)
                    {
                        foreach (KeyValuePair<string, Dictionary<string, string>> triggerData in datum.Value)
                        {
                            // A trigger key names a source and a target state, such as
                            // "Idle->Chase"; a key without exactly one arrow throws.
                            string[] stateNames = triggerData.Key.Trim().Split("->");
                            if (stateNames.Length != 2)
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: Invalid Trigger name {triggerData.Key} in {datumType} for NPC {npcDef.name}. \n " +
                                    $"Trigger name should be formatted as 'AStateName->AnotherStateName'. Wildcards may be used for state matching as well.");

                            string fromStateName = stateNames[0].Trim();
                            string toStateName = stateNames[1].Trim();

                            List<string> fromStates = new List<string>();
                            if (!fromStateName.Contains('*'))
                            {
                                fromStates.Add(fromStateName);
                            }
                            else
                            {
                                // A '*' in the source matches any run of characters: "Attack*"
                                // becomes ^Attack.*$, which matches "Attack" and "AttackHigh" but
                                // not "JumpAttack". The target name takes no wildcard.
                                string regexPattern = "^" + Regex.Escape(fromStateName).Replace("\\*", ".*") + "$";
                                fromStates = npcDef.states.Keys.Where(key => Regex.IsMatch(key, regexPattern)).ToList();
                            }

                            // A missing target state throws KeyNotFoundException here, before any
                            // check on the source matches.
                            State toState = npcDef.states[toStateName];

                            // Only wildcard patterns that match nothing reach this; a plain source
                            // name that does not exist fails with KeyNotFoundException, and only
                            // when some condition adds a trigger to it.
                            if (fromStates.Count == 0)
                                throw new FormatException($"Error in {nameof(InitNPCDefinition)}: States in Trigger name {triggerData.Key} not found. (In {datumType} for NPC {npcDef.name})");

                            float minimumTime;
                            // MinimumTimeInState is shared by every trigger this entry creates.
                            if (!Helper.GetFloatFromDatum(Trigger.Fields.MinimumTimeInState, triggerData.Value, out minimumTime, 0f, float.MaxValue)) minimumTime = 0f;

                            float nearX;
                            float nearY;
                            // -1 marks an absent distance, since the range passed to the helper
                            // starts at 0.
                            if (!Helper.GetFloatFromDatum(Trigger.Fields.PlayerNearX, triggerData.Value, out nearX, 0f, float.MaxValue)) nearX = -1f;
                            if (!Helper.GetFloatFromDatum(Trigger.Fields.PlayerNearY, triggerData.Value, out nearY, 0f, float.MaxValue)) nearY = -1f;

                            // One entry can add several triggers. Each present condition adds its
                            // own trigger to every matched source state, in the order PlayerNear,
                            // RandomDelay, AfterTime, SecondsAfterPlayerHurt,
                            // SecondsAfterNoTarget, and TryGetNextState tests them in the order
                            // they were added.
                            if (nearX != -1f)
                            {
                                // When only PlayerNearX is given, Y defaults to 0.
                                if (nearY == -1f) nearY = 0f;
                                foreach (string fromState in fromStates)
                                    npcDef.states[fromState].AddTrigger(new TriggerPlayerNear(toState, minimumTime, nearX, nearY));
                            }

                            float randomStart;
                            float randomEnd;
                            if (!Helper.GetFloatFromDatum(Trigger.Fields.RandomDelayStart, triggerData.Value, out randomStart, 0f, float.MaxValue)) randomStart = -1f;
                            if (!Helper.GetFloatFromDatum(Trigger.Fields.RandomDelayEnd, triggerData.Value, out randomEnd, 0f, float.MaxValue)) randomEnd = -1f;

                            // RandomDelay needs both bounds and a start strictly below the end;
                            // otherwise no trigger is added and no error is raised.
                            if (randomStart != -1f && randomEnd != -1f && randomStart < randomEnd)
                            {
                                foreach (string fromState in fromStates)
                                    npcDef.states[fromState].AddTrigger(new TriggerRandomDelay(toState, minimumTime, randomStart, randomEnd));
                            }

                            float afterTime;
                            if (Helper.GetFloatFromDatum(Trigger.Fields.AfterTimeElapsed, triggerData.Value, out afterTime, 0f, float.MaxValue))
                            {
                                foreach (string fromState in fromStates)
                                    npcDef.states[fromState].AddTrigger(new TriggerAfterTime(toState, minimumTime, afterTime));
                            }

                            float secondsAfterPlayerHurt;
                            if (Helper.GetFloatFromDatum(Trigger.Fields.SecondsAfterPlayerHurt, triggerData.Value, out secondsAfterPlayerHurt, 0f, float.MaxValue))
                            {
                                foreach (string fromState in fromStates)
                                    npcDef.states[fromState].AddTrigger(new TriggerSecondsAfterPlayerHurt(toState, minimumTime, secondsAfterPlayerHurt));
                            }

                            float secondsAfterNoTarget;
                            if (Helper.GetFloatFromDatum(Trigger.Fields.SecondsAfterNoTarget, triggerData.Value, out secondsAfterNoTarget, 0f, float.MaxValue))
                            {
                                foreach (string fromState in fromStates)
                                    npcDef.states[fromState].AddTrigger(new TriggerSecondsAfterNoTarget(toState, minimumTime, secondsAfterNoTarget));
                            }
                        }
                    }
                }

                // Definitions are keyed by the data's NPC name, the same name used to build the
                // texture keys.
                ret[npcDef.name] = npcDef;
            }

            return ret;
        }

        public enum MovementTypes {Grounded, Flying, NoCollision};
        /// <summary>
        /// Each name must match a top-level key of the NPC's data exactly, since Enum.TryParse is
        /// case-sensitive in this form.
        /// </summary>
        enum DatumTypes {AnimationData, States, MovementBehavior, Triggers, OtherData}

        public class NPCDef
        {
            public float randomSpawnMin;
            public float randomSpawnMax;

            public NPCDef Copy()
            {
                // MemberwiseClone makes a shallow copy: the textures and the states, behavior and
                // animation dictionaries are shared with the original, while spawnLocation,
                // resolution and the other value fields are copied.
                NPCDef ret = (NPCDef)this.MemberwiseClone();
                return ret;
            }
            public string name = "";
            public MovementTypes movementType = MovementTypes.NoCollision;
            public int startingHealth = 15;
            public bool canBeDamaged = true;
            public Vector2 spawnLocation;
            public Vector2 resolution;
            public float lifetime = 10f; //In seconds, 0 for endless
            public int health = 1;
            public bool canGetHurt = false;
            public bool canGetGrappledAndThrown = false;
            public Texture2D texture = null;
            public Texture2D hitboxes = null;
            public Texture2D hurtboxes = null;
            public Dictionary<string, Dictionary<string, string>> animationData = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, MovementBehavior> movementBehaviors = new Dictionary<string, MovementBehavior>();
            /// <summary>
            /// State templates by name, including the built-in _Destroy; their triggers have no NPC
            /// until they are copied.
            /// </summary>
            public Dictionary<string, State> states = new Dictionary<string, State>();
            public bool facingRight = true;
            public bool offscreenWarning = false;
   
            public string startingState = "";
        }

        /// <summary>
        /// Entry names inside OtherData; each entry holds its text under "value".
        /// </summary>
        private enum OtherDataFields { Width, Height, Lifetime, MovementType, StartingState, CanGetGrappled, CanGetHurt, Health }

        /// <summary>
        /// A struct, so it is copied by value into each State, and later changes to the dictionary
        /// entry do not reach states already built.
        /// </summary>
        public struct MovementBehavior
        {
            public string Name;
            public enum Motions { Linear, Wave}
            public enum Targets { LastNearbyPlayer, RandomPlayer, None }
            public float WaveFrequency;
            public enum Directions { None, FacingDirection, NotFacingDirection, Random }
            public Directions direction;
            public Motions Motion;
            public Targets target;
            public float XVelocity;
            public float YVelocity;
            public enum Fields { Motion, Target, XVelocity, YVelocity, WaveFrequency, Direction }
        }

        /// <summary>
        /// What should happen once the Trigger's conditions are met?
        /// </summary>
        internal class Trigger
        {
            /// <summary>
            /// Null on templates. DeepCopy sets it, and ShouldTrigger in this base class reads
            /// Npc.state, so only copies may be tested.
            /// </summary>
            public NPC Npc;
            public string Name;

            protected State ToState { get; }
            private float MinimumTimeInCurrentState { get; }
            public enum Fields { PlayerNearX, PlayerNearY, RandomDelayStart, RandomDelayEnd, AfterTimeElapsed, TriggerFrom, MinimumTimeInState, SecondsAfterPlayerHurt, SecondsAfterNoTarget}

            public Trigger(State toState, float minimumTimeInCurrentState)
            {
                ToState = toState;
                Npc = null;
                MinimumTimeInCurrentState = minimumTimeInCurrentState;
                Name = "Generic Trigger";
            }
            public virtual void Init() { }
            public virtual void Update(float delta_time) { }
            /// <summary>
            /// The base rule is true once the owner's current state has run at least
            /// MinimumTimeInCurrentState seconds; with 0.5, a runtime of 0.48 gives false and 0.52
            /// gives true.
            /// </summary>
            public virtual bool ShouldTrigger()
            {
                if (Name == State.AutoTriggeredStates._Destroy.ToString()) return false;
                return Npc.state.GetRuntime() >= MinimumTimeInCurrentState;
            }
            public State GetNextState()
            {
                return ToState;
            }

            /// <summary>
            /// MemberwiseClone copies the timers and settings, and only the owner is replaced;
            /// State.DeepCopy calls Init on the copy afterwards.
            /// </summary>
            public virtual Trigger DeepCopy(NPC newOwner)
            {
                Trigger ret = (Trigger)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        /// <summary>
        /// Given coordinate conditions and the minimum time in current state, should the state change?
        /// </summary>
        internal class TriggerPlayerNear : Trigger
        {
            /// <summary>
            /// Half-extent distances measured from the NPC's hitbox centre.
            /// </summary>
            private float X;
            private float Y;
            /// <summary>
            /// Snapshot of the level's players, taken by Init when the state is entered.
            /// </summary>
            private Player[] Players;

            //Default/constructor
            public TriggerPlayerNear(State toState, float minimumTimeInCurrentState, float x = 0f, float y = 0f) : base(toState, minimumTimeInCurrentState)
            {
                X = x;
                Y = y;
                Name = "PlayerNear";
            }

            public override bool ShouldTrigger()
            {
                //Check every player; if any are within bounds X from current X, and Y from current Y, TRUE
                Vector2 npcCenterPos = Npc.GetGlobalHitboxCenterPos();
                
                // The first player inside the box becomes LastNearbyPlayer even if the minimum
                // time has not passed, and later players are not examined.
                foreach (Player p in Players)
                {
                    Vector2 pCenterPos = p.GetGlobalHitboxCenterPos();

                    float xDiff = Math.Abs(pCenterPos.X - npcCenterPos.X);
                    float yDiff = Math.Abs(pCenterPos.Y - npcCenterPos.Y);

                    // Both axes use strict comparison: with X 64 and Y 32, a player 50 across and
                    // 10 down matches, but one exactly 64 across does not.
                    if (xDiff < X && yDiff < Y)
                    {
                        Npc.LastNearbyPlayer = p;
                        if(DEBUG_YAPPY) Npc.DebugYap($"Triggred by player {p.debugName} XY diff: {xDiff},{yDiff} ; XY min:{X},{Y}");
                        return base.ShouldTrigger();
                    }
                }
                return false;
            }

            public override void Init()
            {
                Players = Npc._level.GetAllPlayers();
            }

            public override Trigger DeepCopy(NPC newOwner)
            {
                TriggerPlayerNear ret = (TriggerPlayerNear)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        internal class TriggerRandomDelay : Trigger
        {
            private float RandomStart;
            private float RandomEnd;
            private float TimeLeft;

            public TriggerRandomDelay(State toState, float minimumTimeInCurrentState, float randomStart, float randomEnd) : base(toState, minimumTimeInCurrentState)
            {
                RandomStart = randomStart;
                RandomEnd = randomEnd;
                Name = "RandomDelay";
            }

            public override void Init()
            {
                // A new delay between RandomStart and RandomEnd is drawn each time the state is
                // entered.
                TimeLeft = Helper.RandomFloat(RandomStart, RandomEnd);
            }

            public override void Update(float delta_time)
            {
                TimeLeft -= delta_time;
            }

            public override bool ShouldTrigger()
            {
                // Fires once the countdown reaches zero, without the base minimum-time check.
                if (TimeLeft <= 0)
                    return true;
                return false;
            }

            public override Trigger DeepCopy(NPC newOwner)
            {
                TriggerRandomDelay ret = (TriggerRandomDelay)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        internal class TriggerAfterTime : Trigger
        {
            private float TimeStart;
            private float TimeLeft;

            public TriggerAfterTime(State toState, float minimumTimeInCurrentState, float timeStart) : base(toState, minimumTimeInCurrentState)
            {
                TimeStart = timeStart;
                Name = "AfterTime";
            }

            public override void Init()
            {
                // The countdown restarts from TimeStart on each entry into the state, because Init
                // runs on every fresh copy; TimeStart 2 at 60 updates per second fires after about
                // 120 updates.
                TimeLeft = TimeStart;
            }

            public override void Update(float delta_time)
            {
                TimeLeft -= delta_time;
            }

            public override bool ShouldTrigger()
            {
                if (TimeLeft <= 0)
                    return true;
                return false;
            }

            public override Trigger DeepCopy(NPC newOwner)
            {
                Trigger ret = (Trigger)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        internal class TriggerSecondsAfterNoTarget : Trigger
        {
            private float TimeStart;
            private float TimeLeft;
            private bool timerStarted = false;

            public TriggerSecondsAfterNoTarget(State toState, float minimumTimeInCurrentState, float timeStart) : base(toState, minimumTimeInCurrentState)
            {
                TimeStart = timeStart;
                Name = "SecondsAfterNoTarget";
            }

            public override void Init()
            {
                TimeLeft = TimeStart;
            }

            public override void Update(float delta_time)
            {
                // The countdown starts on the first update after the target is lost and then keeps
                // running even if a new target is found; TimeStart 3 fires about three seconds
                // after LastNearbyPlayer became null.
                if (Npc.LastNearbyPlayer == null && !timerStarted)
                {
                    timerStarted = true;
                    TimeLeft = TimeStart;
                }

                if (timerStarted)
                    TimeLeft -= delta_time;
            }

            public override bool ShouldTrigger()
            {
                if (timerStarted && TimeLeft <= 0)
                    return true;
                return false;
            }

            public override Trigger DeepCopy(NPC newOwner)
            {
                Trigger ret = (Trigger)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        internal class TriggerSecondsAfterPlayerHurt : Trigger
        {
            private float TimeStart;
            private float TimeLeft;
            private bool timerStarted = false;

            public TriggerSecondsAfterPlayerHurt(State toState, float minimumTimeInCurrentState, float timeStart) : base(toState, minimumTimeInCurrentState)
            {
                TimeStart = timeStart;
                Name = "SecondsAfterPlayerHurt";
            }

            public override void Init()
            {
                TimeLeft = TimeStart;
            }

            public override void Update(float delta_time)
            {
                // Counting starts once this state has hit a player through RegisterAttackedPlayer,
                // and then runs to zero regardless of further hits.
                if (Npc.state.LastAttackedPlayerInThisState != null && !timerStarted)
                {
                    timerStarted = true;
                    TimeLeft = TimeStart;
                }

                if (timerStarted)
                    TimeLeft -= delta_time;
            }

            public override bool ShouldTrigger()
            {
                if (timerStarted && TimeLeft <= 0)
                    return true;
                return false;
            }

            public override Trigger DeepCopy(NPC newOwner)
            {
                Trigger ret = (Trigger)this.MemberwiseClone();
                ret.Npc = newOwner;
                return ret;
            }
        }

        /// <summary>
        /// Contains the team's vision on behavior relation to another Entity or player.
        /// </summary>
        internal class State
        {
            /// <summary>
            /// These commands run in DeepCopy whenever a state is entered.
            /// </summary>
            public enum OnStartCommands {ForgetTarget, SpawnParticle}
            /// <summary>
            /// If a state has the same name as one in this list, then we create that state automatically when necessary.
            /// </summary>
            public enum AutoTriggeredStates { _Grappled, _GrappleThrow, _GrappleFreed, _Attacked, _OutOfHealth, _Destroy}

            /// <summary>
            /// Field names inside each state's data table.
            /// </summary>
            public enum Fields { Animation, MovementBehavior, Damage, KnockMagnitude, KnockAngle, HitType, OnStart, InvincibleDuring, InvincibleTimer}

            /// <summary>
            /// How long has this state been active for?
            /// </summary>
            protected float Runtime;

            public string Name { get; }
            public string AnimationName { get; }
            public float Damage { get; }
            public float KnockMagnitude { get; }
            public bool InvincibleDuring { get; }
            public float InvincibleTimer { get; }

            public float KnockAngle { get; }
            public Dictionary<OnStartCommands, string[]> OnStart { get; }

            public Player.Attack.HitParticleType HitType { get; }

            public MovementBehavior MovementBehavior { get; }

            /// <summary>
            /// Templates receive triggers through AddTrigger while loading; DeepCopy replaces the
            /// list, so copies never share trigger objects.
            /// </summary>
            protected List<Trigger> triggers { get; set; }

            /// <summary>
            /// Set only on a live copy; the template's value is what each new copy starts from.
            /// </summary>
            public Player LastAttackedPlayerInThisState { get; set; }

            /// <summary>
            /// Null on templates and set by DeepCopy; Update dereferences it.
            /// </summary>
            protected NPC owner = null;
            public State(string name, string animationName, float damage, float knockMagnitude, float knockAngle, bool invincibleDuring, float invincibleTimer, Player.Attack.HitParticleType hitType, MovementBehavior movementBehavior, Dictionary<OnStartCommands, string[]> onStart)
            {
                OnStart = onStart;
                Name = name;
                AnimationName = animationName;
                Damage = damage;
                KnockMagnitude = knockMagnitude;
                KnockAngle = knockAngle;
                HitType = hitType;
                MovementBehavior = movementBehavior;
                InvincibleDuring = invincibleDuring;
                InvincibleTimer = invincibleTimer;

                Runtime = 0;
                triggers = new List<Trigger>();
                LastAttackedPlayerInThisState = null;
            }
            public void AddTrigger(Trigger trigger)
            {
                triggers.Add(trigger);
            }
            public void ResetRuntime()
            {
                Runtime = 0;
            }
            public float GetRuntime()
            {
                return Runtime;
            }

            public virtual void Update(float time) {
                //Try doing something: - Animation: MovementBehavior
                //Check for switching conditions
                //look for triggers
                float toX = MovementBehavior.XVelocity;

                float toY = MovementBehavior.YVelocity;

                // Direction modes override the sign of XVelocity: FacingDirection and Random move
                // where the NPC faces, NotFacingDirection moves away. For example, XVelocity -3
                // with FacingDirection while facing right becomes 3.
                if(MovementBehavior.direction == MovementBehavior.Directions.FacingDirection || MovementBehavior.direction == MovementBehavior.Directions.Random)
                {
                    toX = Math.Abs(toX);
                    if (owner.facingLeft) toX *= -1;
                } else if (MovementBehavior.direction == MovementBehavior.Directions.NotFacingDirection)
                {
                    toX = Math.Abs(toX);
                    if (owner.facingRight) toX *= -1;
                }

                // Trigger timers advance before movement is set, and _Update tests them at the
                // start of the next frame.
                foreach (Trigger t in triggers)
                {
                    t.Update(time);
                }
                
                if (MovementBehavior.Motion == MovementBehavior.Motions.Linear)
                {
                    owner.velocity.X = toX;
                    owner.velocity.Y = toY;
                }
                else if (MovementBehavior.Motion == MovementBehavior.Motions.Wave)
                {
                    owner.velocity.X = toX;
                    owner.velocity.Y = toY;
                    // The wave adds the rounded sine, so YVelocity changes only by -1, 0 or 1:
                    // with runtime 0.5 and frequency 4, sin(2) is about 0.91 and rounds to 1.
                    owner.velocity.Y += (float)Math.Round(Math.Sin(Runtime* MovementBehavior.WaveFrequency));
                }

                // Targeting steers only NPCs whose MovementType is NoCollision; other types keep
                // the velocity set above but still drop a respawning target.
                if(MovementBehavior.target == MovementBehavior.Targets.LastNearbyPlayer && owner.LastNearbyPlayer != null) {
                    Player target = owner.LastNearbyPlayer;

                    if (target.GetState() == Player.PlayerStates.Respawning)
                    {
                        if (DEBUG_YAPPY) owner.DebugYap("Forgetting last target " + target.debugName + " because they died.");
                        owner.LastNearbyPlayer = null;
                    } else
                    {
                        if (owner.def.movementType == MovementTypes.NoCollision)
                        {
                            Vector2 moveToCoords = owner.LastNearbyPlayer.GetGlobalHitboxCenterPos() - owner.GetGlobalHitboxCenterPos();
                            moveToCoords.Normalize();

                            // Each axis speed is the configured magnitude times the unit direction
                            // component, so velocities (2, 2) toward a player offset of (3, 4)
                            // become (1.2, 1.6).
                            owner.velocity.X = Math.Abs(toX);
                            owner.velocity.Y = Math.Abs(toY);

                            owner.velocity *= moveToCoords;
                        }
                    }
                } else if (MovementBehavior.target == MovementBehavior.Targets.RandomPlayer && owner.LastNearbyPlayer == null)
                {
                    // RandomPlayer picks a new target only while none is held, and the level may
                    // return none.
                    owner.LastNearbyPlayer = owner._level.GetRandomLivingPlayer();
                    if (DEBUG_YAPPY && owner.LastNearbyPlayer != null) owner.DebugYap("New random target: " + owner.LastNearbyPlayer.debugName + ".");
                }

                // Facing follows the sign of the horizontal velocity; zero velocity keeps the
                // current facing.
                if (owner.FacingRight() && owner.velocity.X < 0)
                {
                    owner.facingRight = !owner.facingRight;
                } else if (owner.FacingLeft() && owner.velocity.X > 0)
                {
                    owner.facingRight = !owner.facingRight;
                }
                // Runtime advances after movement, so the wave uses the value from before this
                // frame.
                Runtime += time;
            }

            /// <summary>
            /// Returns the first trigger in list order that fires. The state handed back is the
            /// template, which the caller must DeepCopy; on false, nextShallow is this state.
            /// </summary>
            public virtual bool TryGetNextState(out State nextShallow)
            {
                nextShallow = this;

                foreach (Trigger t in triggers)
                {
                    
                    if (t.ShouldTrigger())
                    {
                        if (DEBUG_YAPPY) owner.DebugYap($"{Name}->{t.GetNextState().Name} Triggered by {t.Name}");
                        nextShallow = t.GetNextState();

                        return true;
                    }
                }
                
                return false;
            }

            /// <summary>
            /// Builds the live copy for newOwner and also changes newOwner: it restarts the
            /// animation, runs the OnStart commands, sets the invincibility timer and, for Random
            /// direction, picks a facing. Reference members such as OnStart stay shared with the
            /// template.
            /// </summary>
            public State DeepCopy(NPC newOwner)
            {
                State ret = (State)this.MemberwiseClone();
                ret.owner = newOwner;
                ret.ResetRuntime();
                // Trigger copies get their owner before Init, because PlayerNear's Init reads the
                // owner's level.
                ret.triggers = new List<Trigger>();

                for (int i = 0; i < triggers.Count; i++)
                {
                    ret.triggers.Add(triggers[i].DeepCopy(newOwner));
                    ret.triggers[i].Init();
                }

                newOwner.animation.SetAnimation(AnimationName, true, 0, 1, true);

                //Handle OnStart Commands
                foreach (KeyValuePair<OnStartCommands, string[]> line in OnStart)
                {
                    newOwner.DebugYap($"Adding OnStart command (maybe): {line.Key}");
                    switch (line.Key)
                    {
                        case OnStartCommands.ForgetTarget:
                            newOwner.LastNearbyPlayer = null;
                            break;

                        case OnStartCommands.SpawnParticle:
                            foreach (string name in line.Value)
                            {
                                string particleName = name.Trim();

                                // The particle belongs to the new owner, which also gives its
                                // position and facing.
                                newOwner._level.SpawnParticle(newOwner, particleName, -1, -1, newOwner.GetGlobalHitboxCenterPos().ToPoint(), newOwner.facingRight);
                            }
                            break;

                        default: break;
                    }
                }

                // Replaces any remaining immunity with this state's value, so entering a state
                // with InvincibleTimer 0 makes the NPC hittable after its next update.
                newOwner.invincibleTimer = InvincibleTimer;

                // Random direction re-rolls the facing with even odds on each entry, and Update
                // then moves the NPC toward that facing.
                if (MovementBehavior.direction == MovementBehavior.Directions.Random)
                {
                    int rand = Helper.random.Next(2);
                    if (rand == 0)
                        newOwner.facingRight = false;
                    else
                        newOwner.facingRight = true;
                }

                return ret;
            }
        }
    }
}
