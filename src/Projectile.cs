/*
 * A side-scrolling game's projectile is defined here, from its parsed text settings through its
 * per-frame update, collisions and drawing. GetProjectileDef turns a key/value dictionary into a
 * ProjectileDef, resolving textures from the game's texture table and working out a lifetime in
 * seconds. The constructor takes those values plus an owning Player, and the sprite then moves,
 * counts down its lifetime and plays its launch sound in _Update. Grapple projectiles travel out,
 * come back once and latch onto an entity through GrappleEntity, and they share state with the
 * parent Player through FollowGrapple and ClearGrapple. Follow projectiles are pinned to the
 * parent's hitbox each frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using xTile.ObjectModel;
using static ObsaRel.Entity;


namespace ObsaRel
{
    class Projectile : AnimatedSprite
    {
        /// <summary>
        /// Plain data read from one projectile definition; knockAngle and knockMagnitude stay in
        /// this form, while the constructor takes a ready pushBack vector instead.
        /// </summary>
        public struct ProjectileDef
        {
            public string name;
            public Vector2 velocity, offset, resolution;
            public float knockAngle, knockMagnitude;
            public int damage;
            public float lifetime;
            public Texture2D texture;
            public string impactParticle;
            public bool destroyOnImpact;
            public Texture2D trailingTexture;
            public Texture2D hurtboxes;
            public ProjectileType projectileType;
            public AnimationController.AnimationState animation;
            public string soundName;
            public float soundDelay;
            public string hitSoundName;
            public ProjectileDef(string name, Vector2 resolution, Vector2 velocity, Vector2 offset, float knockAngle, float knockMagnitude, int damage, float lifetime, ProjectileType projectileType, Texture2D texture, Texture2D trailingTexture, Texture2D hurtboxes, AnimationController.AnimationState animation, bool destroyOnImpact, string impactParticle, string soundName, float soundDelay, string hitSoundName)
            {
                this.name = name;
                this.velocity = velocity;
                this.offset = offset;
                this.knockAngle = knockAngle;
                this.knockMagnitude = knockMagnitude;
                this.damage = damage;
                this.lifetime = lifetime;
                this.texture = texture;
                this.hurtboxes = hurtboxes;
                this.resolution = resolution;
                this.animation = animation;
                this.trailingTexture = trailingTexture;
                this.projectileType = projectileType;
                this.destroyOnImpact = destroyOnImpact;
                this.impactParticle = impactParticle;
                this.soundName = soundName;
                this.soundDelay = soundDelay;
                this.hitSoundName = hitSoundName;
            }
        }
        int damage = 0;
        /// <summary>
        /// Seconds left before the projectile expires; _Update lowers it by the frame time.
        /// </summary>
        float lifetime;
        Vector2 pushBack;
        /// <summary>
        /// Anchor of the trailing sprite; set at construction and, while grappling, moved to the
        /// parent's hurtbox edge in _Draw.
        /// </summary>
        Vector2 startPos;
        /// <summary>
        /// Offset from the parent's hitbox centre for Follow projectiles; X is mirrored when the
        /// parent faces left.
        /// </summary>
        Vector2 offsetFromParent;

        Player parent;

        public bool DestroyedOnImpact { get => destroyOnImpact; }
        bool destroyOnImpact;
        string impactParticle;
        ProjectileType type;

        AnimatedSprite trailingSprite;
        Texture2D trailingTexture;
        /// <summary>
        /// The entity a grapple has latched onto; once set, the grapple stops moving and expiring.
        /// </summary>
        AnimatedSprite grappledEntity = null;

        public float elapsed = 0;
        /// <summary>
        /// Full lifetime kept so that a grapple's return leg lasts as long as its outward leg.
        /// </summary>
        float startingLifetime;
        public enum ProjectileType
        {
            Normal,
            Grapple,
            Follow
        }

        public string soundName;
        public float soundDelay = 0;
        public string hitSoundName;
        public bool IsGrapple { get => type == ProjectileType.Grapple; }
        public bool IsGrapplingSomething { get => grappledEntity != null; }

        /// <summary>
        /// Parent state at creation; a grapple ends once the parent leaves both this state and
        /// FollowingGrapple.
        /// </summary>
        Player.PlayerStates? parentInitialState = null;


        public Projectile(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture, Texture2D trailingTexture, Texture2D hurtboxes, float lifetime, Projectile.ProjectileType projectileType, int damage, Vector2 pushBack, bool facingRight, Player parent, bool destroyOnImpact, string impactParticle, Vector2? offsetFromParent = null, string soundName = "", float soundDelay = 0, string hitSoundName = "") : base(position, velocity, resolution, texture, null, hurtboxes, facingRight, false)
        {
            this.position = position;
            this.startPos = position;
            this.velocity = velocity;
            this.resolution = resolution;
            this.texture = texture;
            this.lifetime = startingLifetime = lifetime;
            this.damage = damage;
            this.facingRight = facingRight;
            this.pushBack = pushBack;
            this.parent = parent;
            type = projectileType;
            this.destroyOnImpact = destroyOnImpact;
            this.impactParticle = impactParticle;
            this.trailingTexture = trailingTexture;
            this.soundName = soundName;
            this.soundDelay = soundDelay;
            this.hitSoundName = hitSoundName;
            // A Follow projectile missing its offset or parent is only logged, not rejected; it
            // goes on with a zero offset.
            if (projectileType == ProjectileType.Follow && (!offsetFromParent.HasValue || parent == null))
            {
                DalnoToMinigame.monitor.Log("Error in Projectile: Follow projectile does not have offsetFromParent defined or has no parent.\n", LogLevel.Error);
            }
            this.offsetFromParent = offsetFromParent.GetValueOrDefault();
            // Only a real Player parent (not a subclass) has its state recorded, so the grapple
            // state check in _Update applies only to those.
            if (parent != null && parent.GetType() == typeof(Player)) parentInitialState = parent.GetState();



            if (trailingTexture != null)
            {

                // The trail starts at the full texture size, and _Draw resizes its width each
                // frame to span the gap between startPos and the projectile.
                trailingSprite = new AnimatedSprite(position, Vector2.Zero, new Vector2(trailingTexture.Width, trailingTexture.Height), trailingTexture, Rectangle.Empty, Rectangle.Empty);
            }

            if (parent != null) debugName = "Projectile " + texture.Name + ", Owner: " + parent.debugName;
            else debugName = "Projectile '" + texture.Name + "', No Owner";

        }


        /// <summary>
        /// Unknown keys are ignored and missing ones keep the defaults set below. A malformed
        /// number, an unknown type or a missing texture throws rather than falling back.
        /// </summary>
        public static ProjectileDef GetProjectileDef(string name, Dictionary<string, string> projectileData, Dictionary<string, string> animationConstants = null)
        {


            Vector2 velocity = Vector2.Zero;
            Vector2 offset = Vector2.Zero;
            float knockAngle = 45;
            Vector2 resolution = Vector2.Zero;
            float knockMagnitude = 1;
            ProjectileType projectileType = ProjectileType.Normal;
            int damage = 0;
            float lifetime = 0;
            Texture2D texture = DalnoToMinigame.EMPTY_TEXTURE;
            Texture2D trailingTexture = DalnoToMinigame.EMPTY_TEXTURE;
            Texture2D hurtboxes = DalnoToMinigame.EMPTY_TEXTURE;
            bool destroyOnImpact = false;
            string impactParticle = "";
            string soundName = "";
            string hitSoundName = "";
            float soundDelay = 0;

            // Lifetime defaults to the total time of the animation frames, and a "lifetime" key
            // can override it below.
            AnimationController.AnimationState animationState = AnimationController.getAnimationState(projectileData, animationConstants, "");
            lifetime = animationState.GetAllFramesTimes();

            try
            {
                // The texture key is the "texture" entry if present, otherwise the projectile
                // name, both lowercased; the hurtbox texture must exist under the same key with
                // "hurtbox" appended.
                string textureName = name.ToLower();
                if (projectileData.ContainsKey("texture")) textureName = projectileData["texture"].ToLower();
                texture = CunnyFightingGame._game.textures[textureName.ToLower()];
                hurtboxes = CunnyFightingGame._game.textures[textureName.ToLower() + "hurtbox"];
            }
            catch (Exception E)
            {
                // Either missing texture ends up here, wrapped with the inner exception text so
                // that the failing key can be seen.
                throw new Exception("Error in " + MethodBase.GetCurrentMethod().Name + ": Failed to load textures:\n" + E.ToString());
            }


            // Each key is handled on its own, so when both "velocity" and "velocity_angle" are
            // present, whichever one the dictionary enumerates later sets the velocity.
            foreach (KeyValuePair<string, string> pair in projectileData)
            {
                if (pair.Key == "offset")
                {

                    offset = DalnoToMinigame.StringToVector2(pair.Value);
                }
                else if (pair.Key == "damage")
                {

                    damage = int.Parse(pair.Value);

                }
                else if (pair.Key == "sound")
                {
                    soundName = pair.Value;
                }
                else if (pair.Key == "hit_sound")
                {
                    hitSoundName = pair.Value;
                } else if (pair.Key == "sound_delay")
                {
                    soundDelay = float.Parse(pair.Value);
                }
                else if (pair.Key == "hit_particle")
                {
                    impactParticle = pair.Value;
                }
                else if (pair.Key == "trailing_sprite")
                {
                    trailingTexture = CunnyFightingGame._game.textures[pair.Value.ToLower().Trim()];
                }
                else if (pair.Key == "type")
                {
                    switch (pair.Value)
                    {
                        case "normal":
                            projectileType = ProjectileType.Normal; break;
                        case "follow":
                            projectileType = ProjectileType.Follow; break;
                        case "grapple":
                            projectileType = ProjectileType.Grapple; break;
                        default:
                            throw new ArgumentException("Error in " + MethodBase.GetCurrentMethod().Name + ": Invalid projectile type '" + pair.Value + "' for projectile '" + name + "':\n");
                    }
                }
                else if (pair.Key == "velocity")
                {

                    velocity = DalnoToMinigame.StringToVector2(pair.Value);

                }
                else if (pair.Key == "velocity_angle" && projectileData.ContainsKey("velocity_magnitude"))
                {

                    // Angle plus magnitude are converted to a vector; without "velocity_magnitude"
                    // the next branch uses magnitude 1.
                    velocity = DalnoToMinigame.AngleToVector(float.Parse(pair.Value), float.Parse(projectileData["velocity_magnitude"]));

                }
                else if (pair.Key == "velocity_angle" && !projectileData.ContainsKey("velocity_magnitude"))
                {

                    velocity = DalnoToMinigame.AngleToVector(float.Parse(pair.Value), 1);

                }
                else if (pair.Key == "resolution")
                {

                    resolution = DalnoToMinigame.StringToVector2(pair.Value);

                }
                else if (pair.Key == "knock_angle")
                {

                    knockAngle = float.Parse(pair.Value);

                }
                else if (pair.Key == "knock_magnitude")
                {

                    knockMagnitude = float.Parse(pair.Value);

                }
                else if (pair.Key == "lifetime")
                {

                    // "impact" gives a lifetime of 999 seconds and sets destroyOnImpact, so in
                    // practice the projectile ends on a hit, a platform or the map edge.
                    if (pair.Value == "animation")
                    {

                        lifetime = animationState.GetAllFramesTimes();

                    }
                    else if (pair.Value == "impact")
                    {
                        destroyOnImpact = true;
                        lifetime = 999;
                    }
                    else if (pair.Value.StartsWith('_'))
                    {
                        // A value such as "_name" is looked up as "name" in animationConstants and
                        // converted with the same timing rules as animation constants.
                        if (animationConstants == null || !animationConstants.TryGetValue(pair.Value.Trim().Remove(0, 1), out string constant)) throw new Exception("Error in " + MethodBase.GetCurrentMethod().Name + ": constant " + pair.Value.Trim() + " does not exist.");
                        lifetime = AnimationController.GetTimingValueFromConstantValue(constant);
                    }
                    else
                    {
                        // A trailing 'f' counts frames at 1/60 second each, so "12f" gives 0.2
                        // seconds; negative frame counts throw.
                        if (pair.Value.Trim().EndsWith('f'))
                        {
                            if (!float.TryParse(pair.Value.Replace("f", "").Trim(), out float frames))
                            {
                                throw new Exception("Error in " + MethodBase.GetCurrentMethod().Name + ": 'timings' entry " + pair.Value + " is not valid.");
                            }
                            if (frames < 0) throw new Exception("Error in " + MethodBase.GetCurrentMethod().Name + ": 'timings' entry " + pair.Value + " is < 0.");
                            lifetime = frames * 0.01666666666f;

                        }
                        else
                        {
                            // Any other value is read directly as seconds.
                            lifetime = float.Parse(pair.Value);
                        }
                    }

                }
            }

            // Without an explicit resolution, the texture is taken as a horizontal strip of equal
            // frames: a 256-wide texture with 4 frames gives 64 by the full height.
            if (resolution == Vector2.Zero)
            {

                resolution.X = texture.Width / animationState.GetTotalNumberOfFrames();
                resolution.Y = texture.Height;

            }


            return new ProjectileDef(name, resolution, velocity, offset, knockAngle, knockMagnitude, damage, lifetime, projectileType, texture, trailingTexture, hurtboxes, animationState, destroyOnImpact, impactParticle, soundName, soundDelay, hitSoundName);

        }
        protected override void _Update(float time)
        {

            // Leaving the map's pixel bounds on any side destroys the projectile; the width and
            // height come from tile counts times tile size.
            if (position.X > Level._level.map.Width * Level._level.map.TileWidth) Destroy();
            else if (position.X + resolution.X < 0) Destroy();
            else if (position.Y > Level._level.map.Height * Level._level.map.TileHeight) Destroy();
            else if (position.Y + resolution.Y < 0) Destroy();
            if (IsDestroyed()) return;

            // The launch sound plays once, on the first update where elapsed reaches soundDelay;
            // clearing soundName stops it from repeating. Because elapsed is checked before it
            // grows, a delay of 0 plays on the first update.
            if (soundName != "" && elapsed >= soundDelay)
            {
                PlaySound(soundName);
                soundName = "";
            }

            elapsed += time;
            lifetime -= time;
            // A grapple is cancelled as soon as its Player parent has moved into some other state,
            // such as being hit or starting another action.
            if (type == ProjectileType.Grapple && parent != null && parent.GetType() == typeof(Player) && parent.GetState() != parentInitialState && parent.GetState() != Player.PlayerStates.FollowingGrapple)
            {
                Destroy();
            }
            else
            {

                // A latched grapple is frozen in place and its lifetime no longer counts towards
                // expiry.
                if (type == ProjectileType.Grapple && grappledEntity != null)
                {
                    return;
                }
                // The first expiry of a grapple flips its horizontal velocity and refills the
                // lifetime, so it flies back for the same time; the second expiry destroys it.
                // With a lifetime of 0.5 it goes out for 0.5 s and back for 0.5 s.
                if (lifetime <= 0 && type == ProjectileType.Grapple && timesReversed < 1)
                {
                    lifetime = startingLifetime;
                    ReverseProjectile(true, false);
                    timesReversed++;
                }else if (lifetime <= 0)
                {
                    Destroy();
                    return;
                }
                else if (grappledEntity != null && grappledEntity.GetType() == typeof(Player) && ((Player)grappledEntity).GetState() != Player.PlayerStates.Frozen)
                {
                    Destroy();
                    return;
                }
                if (type == ProjectileType.Grapple && grappledEntity != null) return;
                // Movement and animation run in the base class first; a Follow projectile's
                // position is then overwritten, so its own velocity has no lasting effect.
                base._Update(time);

                if (type == ProjectileType.Follow && parent != null)
                {
                    if (parent.FacingRight())
                    {
                        // The sprite is centred on the parent's hitbox centre and then shifted:
                        // with centre (100,50), resolution (32,16) and offset (10,-4), it lands at
                        // (94,38) facing right and (74,38) facing left.
                        position = parent.GetGlobalHitboxCenterPos();
                        position.Y = position.Y - (resolution.Y / 2) + offsetFromParent.Y;
                        position.X = position.X - (resolution.X / 2) + offsetFromParent.X;

                    }
                    else
                    {
                        position = parent.GetGlobalHitboxCenterPos();
                        position.Y = position.Y - (resolution.Y / 2) + offsetFromParent.Y;
                        position.X = position.X - (resolution.X / 2) - offsetFromParent.X;
                    }
                }
            }
        }
        /// <summary>
        /// Counts the grapple's direction flips; _Update allows one.
        /// </summary>
        int timesReversed = 0;

        /// <summary>
        /// Only the first entity is kept, and only a Grapple-type projectile stores it; a Player
        /// parent is then told to follow this projectile.
        /// </summary>
        public void GrappleEntity(AnimatedSprite entity)
        {
            if (grappledEntity != null) return;
            if (type == ProjectileType.Grapple) grappledEntity = entity;
            if (parent.GetType() == typeof(Player)) parent.FollowGrapple(this);
        }

        public ProjectileType GetProjectileType()
        {
            return type;
        }
        public override void Destroy()
        {
            // A Player parent's grapple link is cleared whenever any of its projectiles is
            // destroyed.
            if (parent != null && parent.GetType() == typeof(Player)) parent.ClearGrapple();
            // The impact particle spawns only for destroy-on-impact projectiles that name one, at
            // the projectile's top-left position.
            if (destroyOnImpact && impactParticle!="")
            {
                Level._level.SpawnParticle(this, impactParticle, -1, -1, position.ToPoint(), facingRight);
            }
            base.Destroy();
        }
        public void ReverseProjectile(bool reverseX, bool reverseY)
        {
                
            if(reverseX) {
                
                velocity.X = velocity.X * -1;
            }
            if (reverseY) velocity.Y = velocity.Y * -1;
            

        }
        public float GetLifetime()
        {
            return lifetime;
        }
        public AnimatedSprite GetGrappledEntity()
        {
            return grappledEntity;
        }

        public bool IsChildOf(Entity test)
        {
            if (test.Equals(parent))
            {
                return true;
            }

            return false;
        }

        public Entity GetParent()
        {
            return parent;
        }

        /// <summary>
        /// Asking for the damage counts as the hit: a destroy-on-impact projectile is destroyed
        /// here, so callers should ask once per hit.
        /// </summary>
        public int GetAttackDamage()
        {
            if (destroyOnImpact) Destroy();

            return damage;

        }
        public void MakeHitSound()
        {
            if (hitSoundName != "") PlaySound(hitSoundName);
        }
        public Vector2 GetAttackPushbackVector()
        {
            return pushBack;

        }

        /// <summary>
        /// Side of entry is judged from last frame's boxes: the projectile is pushed out by the
        /// overlap plus one pixel, then destroyed. For example, bottom 105 against top 100 with a
        /// previous bottom of 98 moves it up by 6.
        /// </summary>
        public void Collide(Platform platform, Rectangle projectileRect, Rectangle platformRect)
        {

            Rectangle prevHurtboxGlobal = GetPrevHurtboxGlobal();
            Rectangle prevPlatformHitbox = platform.GetPrevHitboxGlobal();


            if (projectileRect.Bottom >= platformRect.Top && prevHurtboxGlobal.Bottom < prevPlatformHitbox.Top)
                position.Y -= projectileRect.Bottom - platformRect.Top + 1;
            else if (projectileRect.Top <= platformRect.Bottom && prevHurtboxGlobal.Top > prevPlatformHitbox.Bottom)
                position.Y += platformRect.Bottom - projectileRect.Top + 1;
            else if (platform.IsPassable()) return;
            if (projectileRect.Right >= platformRect.Left && prevHurtboxGlobal.Right < prevPlatformHitbox.Left)
                position.X -= projectileRect.Right - platformRect.Left + 1;
            else if (projectileRect.Left <= platformRect.Right && prevHurtboxGlobal.Left > prevPlatformHitbox.Right)
                position.X += platformRect.Right - projectileRect.Left + 1;
            Destroy();


        }
        public override bool IsOnScreen()
        {
            bool onScreen = base.IsOnScreen();
            // Grapples count as on-screen at all times, whatever the base check returns.
            if(type == ProjectileType.Grapple)
            {
                return true;
                
            }
            return onScreen;
        }

        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {
            // In debug mode the close-range zone is outlined before anything else is drawn.
            if(DalnoToMinigame._game.debug)
            {
                DalnoToMinigame._game.drawRectangleScaled(b, GetGlobalCloseRangeZone(), Color.DarkViolet, 1);
            }
            if (trailingSprite != null)
            {
                // While grappling, the trail's anchor follows the Player parent's hurtbox, using
                // its right edge when moving right and otherwise its left edge.
                if (grappledEntity != null && parent != null && parent.GetType() == typeof(Player)) {
                    if (parent.velocity.X > 0)
                        startPos.X = parent.GetHurtboxGlobal().Right;
                    else
                        startPos.X = parent.GetHurtboxGlobal().Left;
                }
                // Only the trail's horizontal span is changed. With start 100 and position 160 it
                // is 61 wide at x=100; with position 40 and resolution 16 it runs from the
                // projectile's right edge at 56 and is 60 wide.
                if (position.X >= startPos.X)
                {
                    trailingSprite.resolution.X = position.X - startPos.X + 1;
                    trailingSprite.position.X = startPos.X;
                }
                else
                {
                    trailingSprite.resolution.X = startPos.X - position.X;
                    trailingSprite.position.X = position.X + resolution.X;
                }

                // The trail is drawn before the projectile, so the projectile appears on top of
                // it.
                trailingSprite._Draw(b, centeredAtPosition, color);
            }
            base._Draw(b, centeredAtPosition, color);
        }
    }
}
