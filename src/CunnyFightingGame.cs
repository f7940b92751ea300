/*
 * Runs a fighting minigame inside Stardew Valley: it loads character, map, particle and audio
 * assets, then drives a state machine that moves between menus, screen transitions, live matches,
 * sudden death and a results screen. The first draw sets readyToInit so a loading message appears,
 * and the following tick runs Init, which loads assets and picks the starting menu through reset.
 * A match ends through EndLevel, which queues a transition whose target state EndTransition turns
 * into either a results screen or a sudden-death rematch. The static _game field holds the running
 * instance; QuitGame clears it, after which tick and draw return at once. Event hooks let a
 * Stardew event start matches, show tutorial dialogue and continue its script once a match is
 * decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Minigames;
using StardewValley.Menus;
using xTile;
using xTile.Display;
using xTile.Layers;
using xTile.ObjectModel;
using xTile.Tiles;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System.Xml;
using Newtonsoft.Json;
using StardewValley.Events;
using StardewValley.Characters;
using Object = StardewValley.Object;
using System.IO;

namespace ObsaRel
{
    /// <summary>
    /// Holds all session state; tick advances it once per frame and draw renders whatever the
    /// current state owns, whether a level, a menu or the results screen.
    /// </summary>
    class CunnyFightingGame : DalnoToMinigame
    {
        /// <summary>
        /// Set by the constructor and cleared by QuitGame; tick and draw return immediately while
        /// it is null, so clearing it stops the game.
        /// </summary>
        internal static CunnyFightingGame? _game;

        /// <summary>
        /// Values drive both tick and draw. Menu, LoadingLevel, FreeMatch and MatchResults are held
        /// in gameState, while TutorialMatch and BeebzMatch serve as transition targets that
        /// EndTransition turns into FreeMatch after starting a fixed map.
        /// </summary>
        public enum GameStates
        {
            LoadLevel,
            MatchResults,
            LoadingLevel,
            FreeMatch,
            Menu,
            Failed,
            SuddenDeath,
            TutorialMatch,
            BeebzMatch,
        }

        /// <summary>
        /// Absolute folder under the mod directory with one subfolder per map; set again on each
        /// LoadAssets run.
        /// </summary>
        public string mapsFolder;


        GameStates gameState;
        /// <summary>
        /// Final ordering of players kept after LoadMatchResultsScreenOrSuddenDeath builds the
        /// MatchResults menu.
        /// </summary>
        List<Player> matchResultsPlayers;
        public CharacterSelectMenu? lastCharacterSelectMenu = null;
        /// <summary>
        /// Particle animations keyed by lowercase particle name; the matching texture sits under
        /// the same key in textures.
        /// </summary>
        public Dictionary<string, AnimationController.AnimationState> particles = new Dictionary<string, AnimationController.AnimationState>();
        /// <summary>
        /// Parsed maps keyed by lowercase map name; GetMaps returns these keys.
        /// </summary>
        public Dictionary<string, Level.Map> _maps = new Dictionary<string, Level.Map>();
        /// <summary>
        /// Raw Tiled object groups keyed as the lowercase map name, a dot, then the layer name as
        /// written in the file, for example "arena.spawns".
        /// </summary>
        public Dictionary<string, XmlNode> _mapObjectLayers = new Dictionary<string, XmlNode>();
        /// <summary>
        /// Projectile definitions per lowercase map name, then per projectile name in its original
        /// case.
        /// </summary>
        public Dictionary<string, Dictionary<string, Projectile.ProjectileDef>> _mapProjectileDefs = new Dictionary<string, Dictionary<string, Projectile.ProjectileDef>>();
        /// <summary>
        /// String pairs from each map's metadata.json, keyed by lowercase map name.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> _mapMetadata = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Lowercase names of characters whose assets loaded; rebuilt by each LoadAssets call, and
        /// Init quits when it ends up empty.
        /// </summary>
        public List<string> playerCharacters;
        public DebugMenu? debugMenu;

        string? _currentMap;
        /// <summary>
        /// Active screen transition; tick advances it, draw paints it over everything,
        /// StartTransition replaces it and DestroyTransition or the F5 debug key drops it.
        /// </summary>
        Transition? transition;
        Level currentLevel;
        /// <summary>
        /// Menu shown in the Menu, LoadingLevel and MatchResults states; null while a match is
        /// running.
        /// </summary>
        Menu currentMenu;
        /// <summary>
        /// Menu waiting for a transition to reach its swap point; EndTransition moves it into
        /// currentMenu.
        /// </summary>
        Menu nextMenu;
        /// <summary>
        /// Players from the match that just ended; EndLevel fills it, EndSuddenDeath reorders it
        /// and EndTransition passes it to the results logic.
        /// </summary>
        List<Player> lastMatchParticipants = new List<Player>();

        /// <summary>
        /// Escape presses in the current three-second window; a press while this is above zero
        /// quits.
        /// </summary>
        int escapedCount = 0;
        /// <summary>
        /// Seconds since the last Escape; tick uses it to close the quit window and draw uses it to
        /// blink the warning.
        /// </summary>
        float timeSinceLastEscape = 0f;

        /// <summary>
        /// World position of the previous F10 press; a press at the same position cycles through
        /// overlapping entities instead of picking again.
        /// </summary>
        Vector2 prevMousePositionSinceLastF10;

        public bool start_at_debugmenu = false;
        public string eventType = "";
        public string eventGameMode = "stock";
        public int eventTimeLimit = 5;
        public int eventStockLimit = 5;

        private ulong gameID;

        /// <summary>
        /// Set by the first draw call; tick waits for it so the loading text is on screen before
        /// Init blocks on asset loading.
        /// </summary>
        public bool readyToInit = false;
        public bool hasInit = false;

        public float gameTimeTotal = 0f;
        public float gameTimeAvg = (1f / 60f);
        public int gameTimeCount = 0;
        /// <summary>
        /// Frame-advance latch: cleared when Tab steps a paused frame and set again only after Tab
        /// is released, so holding Tab steps a single frame.
        /// </summary>
        public bool canFrameAdvance = true;

        /// <summary>
        /// Digit keys bound to the current level's entity spawners by StartLevel; pressing one
        /// during a match forces a spawn.
        /// </summary>
        private Dictionary<Keys, Level.EntitySpawner> debugKeysToEntitySpawners = new Dictionary<Keys, Level.EntitySpawner>();

        /// <summary>
        /// Debug flags follow start_at_debugmenu. No assets load here; that waits for Init on a
        /// later tick.
        /// </summary>
        public CunnyFightingGame(bool start_at_debugmenu = false, string eventType = "") : base()
        {
            debug = start_at_debugmenu;
            monitor.debug = start_at_debugmenu;
            prevMousePositionSinceLastF10 = Vector2.Zero;
            this.start_at_debugmenu = start_at_debugmenu;
            this.eventType = eventType;
            
            
            playerCharacters = new List<string>();
            _game = this;

            gameID = Game1.uniqueIDForThisGame;
            monitor.Log($"GameID: {gameID}", LogLevel.Info);
        }

        /// <summary>
        /// Loads every asset and quits on failure; with no characters no match can run, so it quits
        /// then too. Coop events get their extra random characters here because that draws from
        /// playerCharacters, which LoadAssets fills. reset then picks the first menu.
        /// </summary>
        public void Init()
        {
            if (!LoadAssets())
            {
                QuitGame();
                return;
            }
            if (playerCharacters.Count() == 0)
            {
                monitor.Log("Error in CunnyFightingGame: No player characters were found", LogLevel.Error);
                QuitGame();
                return;
            }
            debugMenu = new DebugMenu();
            if (eventType == "coop")
            {
                addRandomEventCharactersForCoop();
            }
            reset();
        }
        /// <summary>
        /// Builds every lookup the game reads: textures, playerCharacters, maps with their object
        /// layers, projectile definitions, metadata, particles and audio. Returns false at the
        /// first required asset that fails, leaving whatever loaded so far in place. F11 calls it
        /// again, so the texture table and character list are rebuilt from scratch while the map
        /// dictionaries are overwritten key by key.
        /// </summary>
        public override bool LoadAssets()
        {
            textures = new Dictionary<string, Texture2D>();
            playerCharacters = new List<string>();
            textures.Clear();
            if (!base.LoadAssets())
            {
                return false;
            }
            
            mapsFolder = Path.Combine(_helper.DirectoryPath, "assets", "maps");

            // content.json supplies the "Characters" and "Maps" name lists; textures.json maps
            // texture keys to paths under assets/textures.
            string cfg_path = Path.Combine(_helper.DirectoryPath, "assets", "content.json");
            string ch_path = Path.Combine(_helper.DirectoryPath, "assets", "cache.json");
            string texs_path = Path.Combine(_helper.DirectoryPath, "assets", "textures.json");
            string particles_path = Path.Combine(_helper.DirectoryPath, "assets", "animdata", "Particles.json");

            Dictionary<string, string[]> cfg;
            Dictionary<string, string> texs;
            Dictionary<string, Dictionary<string, string>> particlesJ;

            // Any unreadable data file aborts loading, since every later step depends on these
            // four.
            try
            {
                cfg = LoadAsset<Dictionary<string, string[]>>(cfg_path);
                texs = LoadAsset<Dictionary<string, string>>(texs_path);

                cache = LoadAsset<Dictionary<string, Dictionary<string, string>>>(ch_path);
                particlesJ = LoadAsset<Dictionary<string, Dictionary<string, string>>>(particles_path);
            }
            catch (Exception ex)
            {
                monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load data asset:\n{ex}", LogLevel.Error);
                return false;
            }


            // Each character needs six textures and a data file. Keys are the lowercase name plus
            // a suffix, so a character listed as "Foo" gets "foo", "foohitboxes", "foohurtboxes",
            // "fooicon", "foobackdrop" and "foobutton".
            foreach (string charname in cfg["Characters"])
            {
                string path_texture_charsheet   = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".png");
                string path_texture_hitboxes    = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".hitbox.png");
                string path_texture_hurtboxes   = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".hurtbox.png");
                string path_texture_backdrop    = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".backdrop.png");
                string path_texture_button      = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".button.png");
                string path_texture_icon        = Path.Combine(_helper.DirectoryPath, "assets", "textures", "characters", charname.ToLower().Trim() + ".icon.png");
                string path_character_data      = Path.Combine(_helper.DirectoryPath, "assets", "characterdata", charname.ToLower().Trim() + ".json");

                try
                {
                    textures.Add(charname.ToLower(), LoadAsset<Texture2D>(path_texture_charsheet));
                    textures.Add(charname.ToLower() + "hitboxes", LoadAsset<Texture2D>(path_texture_hitboxes));
                    textures.Add(charname.ToLower() + "hurtboxes", LoadAsset<Texture2D>(path_texture_hurtboxes));
                    textures.Add(charname.ToLower() + "icon", LoadAsset<Texture2D>(path_texture_icon));
                    textures.Add(charname.ToLower() + "backdrop", LoadAsset<Texture2D>(path_texture_backdrop));
                    textures.Add(charname.ToLower() + "button", LoadAsset<Texture2D>(path_texture_button));

                    // The character file is read here only for its "Projectiles" section; a file
                    // without that section throws and fails the whole load.
                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> charData = LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(path_character_data);

                    Dictionary<string, Dictionary<string, string>> projs = charData["Projectiles"];

                    foreach (KeyValuePair<string, Dictionary<string, string>> proj in projs)
                    {
                        // A projectile's texture defaults to its own lowercase name and can be
                        // redirected with a "texture" entry, so several projectiles can share one
                        // image; TryAdd keeps the first load of a shared name.
                        string texName = proj.Key.ToLower().Trim();
                        if (proj.Value.ContainsKey("texture")) texName = proj.Value["texture"].ToLower().Trim();

                        string path_body = Path.Combine(_helper.DirectoryPath, "assets", "textures", "projectiles", texName + ".png");
                        string path_hurtbox = Path.Combine(_helper.DirectoryPath, "assets", "textures", "projectiles", texName + ".hurtbox.png");
                        if (textures.ContainsKey(path_body)) textures.Remove(path_body);
                        if (textures.ContainsKey(path_hurtbox)) textures.Remove(path_hurtbox);
                        textures.TryAdd(texName, LoadAsset<Texture2D>(path_body));
                        textures.TryAdd(texName+"hurtbox", LoadAsset<Texture2D>(path_hurtbox));

                        // An optional trailing_sprite names an extra projectile texture; any entry
                        // already under that key is replaced.
                        if (proj.Value.TryGetValue("trailing_sprite", out string tr_sprite))
                        {
                            if (textures.ContainsKey(tr_sprite.ToLower().Trim())) textures.Remove(tr_sprite.ToLower().Trim());
                            string path_trail = Path.Combine(_helper.DirectoryPath, "assets", "textures", "projectiles", tr_sprite.ToLower().Trim() + ".png");
                            textures.Add(tr_sprite.ToLower().Trim(), LoadAsset<Texture2D>(path_trail));
                        }
                    }
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load textures for character '{charname}':\n{ex}", LogLevel.Error);
                    return false;
                }
                // Added only after all of this character's assets loaded, so playerCharacters
                // never names a character missing its textures.
                playerCharacters.Add(charname.ToLower());
            }

            // Loaded after characters and before maps because the map loop falls back to the
            // stage_menu_temp_thumbnail and stage_menu_temp_preview keys, which this file must
            // supply.
            foreach (KeyValuePair<string, string> texPath in texs)
            {
                string path = Path.Combine("assets", "textures", texPath.Value);
                try
                {
                    textures.Add(texPath.Key, LoadAsset<Texture2D>(path));
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load texture '{path}':\n{ex}", LogLevel.Error);
                    return false;
                }
            }

            
            // Each map lives in assets/maps/<name>/ with <name>.tmx and a required metadata.json,
            // plus an optional thumbnail, preview, projectiles.json and npcs.json.
            foreach (string mapname in cfg["Maps"])
            {
                string map_folder = Path.Combine(mapsFolder, mapname.ToLower());
                string tmx_path = Path.Combine(map_folder, mapname.ToLower()+".tmx");
                string proj_path = Path.Combine(map_folder, "projectiles.json"); // If file doesnt exist, that's okay
                string npcs_path = Path.Combine(map_folder, "npcs.json"); // If file doesnt exist, that's okay
                try
                {
                    _maps[mapname.ToLower()] = LoadAsset<Level.Map>(tmx_path);

                    string thumb_path = Path.Combine(map_folder, "thumbnail.png");
                    string preview_path = Path.Combine(map_folder, "preview.png");

                    // Both images must exist to be used; if either is missing or fails to load,
                    // the placeholder pair from textures.json is used for both.
                    if(File.Exists(thumb_path) && File.Exists(preview_path))
                    {
                        try
                        {
                            textures[mapname.ToLower() + ".thumbnail"] = LoadAsset<Texture2D>(thumb_path);
                            textures[mapname.ToLower() + ".preview"] = LoadAsset<Texture2D>(preview_path);
                        }
                        catch (Exception ex)
                        {
                            monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load thumbnail/preview for '{tmx_path}':\n{ex}", LogLevel.Warn);
                            textures[mapname.ToLower() + ".thumbnail"] = textures["stage_menu_temp_thumbnail"];
                            textures[mapname.ToLower() + ".preview"] = textures["stage_menu_temp_preview"];
                        }

                    }
                    else
                    {
                        textures[mapname.ToLower() + ".thumbnail"] = textures["stage_menu_temp_thumbnail"];
                        textures[mapname.ToLower() + ".preview"] = textures["stage_menu_temp_preview"];
                    }
                    

                    // Load the map's tilesheet textures
                    foreach (Level.Map.TileSheet map_tilesheet in _maps[mapname.ToLower()].TileSheets)
                    {
                        string sheetName = map_tilesheet.InternalTextureName;
                        // A tilesheet name already present, from another map or textures.json,
                        // keeps its first texture.
                        if (!textures.ContainsKey(map_tilesheet.InternalTextureName))
                        {
                            textures[sheetName] = map_tilesheet.Texture;
                        }
                    }

                    string metadata_path = Path.Combine(_helper.DirectoryPath, map_folder, "metadata.json");
                    // Unlike the optional files, a missing or unreadable metadata.json fails the
                    // whole load.
                    try
                    {
                        Dictionary<string, string> mapMetadata = LoadAsset<Dictionary<string, string>>(metadata_path);
                        _mapMetadata[mapname.ToLower()] = mapMetadata;
                    }
                    catch (Exception ex)
                    {
                        monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load map metadata for '{tmx_path}':\n{ex}", LogLevel.Error);
                        return false;
                    }


                    // Read the map XML document with C#'s implementation to get layer names
                    XmlDocument mapDoc = new XmlDocument();
                    mapDoc.Load(Path.Combine(_helper.DirectoryPath, tmx_path));
                    // Only top-level objectgroup elements are read; each node is kept raw for
                    // later parsing, and a later layer with the same name replaces an earlier one.
                    XmlNodeList objLayers = mapDoc.SelectNodes("/map/objectgroup");
                    foreach (XmlNode node in objLayers)
                    {
                        string layerName = node.Attributes["name"].Value;
                        _mapObjectLayers[mapname.ToLower() + "." + layerName] = node;
                    }


                    // The map's projectile table is created empty before the optional file is
                    // read, so a map without projectiles still has an entry to look up.
                    _mapProjectileDefs[mapname.ToLower()] = new Dictionary<string, Projectile.ProjectileDef>();
                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> projectilesJ = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                    // A malformed projectiles.json or npcs.json is logged at Trace level and the
                    // continue skips the rest of this map's setup, leaving its projectile table
                    // empty and its NPC textures unloaded while the map itself stays loaded.
                    try
                    {
                        if(File.Exists(proj_path))  projectilesJ = LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(proj_path);
                        else projectilesJ = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                    }
                    catch (Exception ex)
                    {
                        monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}:Failed to load projectile data at '{proj_path}':\n{ex}", LogLevel.Trace);
                        projectilesJ = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                        continue;
                    }

                    Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> npcs = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>();
                    try
                    {
                        if (File.Exists(npcs_path)) npcs = LoadAsset<Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>>(npcs_path);
                        else npcs = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>();
                    }
                    catch (Exception ex)
                    {
                        monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}:Failed to load NPC data at '{npcs_path}':\n{ex}", LogLevel.Trace);
                        npcs = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>();
                        continue;
                    }
                    
                    // Map projectiles take their images from the map folder itself, keyed the same
                    // way as character projectiles; any image that fails to load throws into the
                    // outer handler and fails the load.
                    if (projectilesJ.ContainsKey("Projectiles"))
                    {
                        foreach (KeyValuePair<string, Dictionary<string, string>> projData in projectilesJ["Projectiles"])
                        {
                            string path_body = Path.Combine(map_folder, projData.Key.ToLower() + ".png");
                            string path_hurtbox = Path.Combine(map_folder, projData.Key.ToLower() + ".hurtbox.png");
                            textures[projData.Key.ToLower()] = LoadAsset<Texture2D>(path_body);
                            textures[projData.Key.ToLower() + "hurtbox"] = LoadAsset<Texture2D>(path_hurtbox);
                            Projectile.ProjectileDef def = Projectile.GetProjectileDef(projData.Key, projData.Value, null);
                            _mapProjectileDefs[mapname.ToLower()][projData.Key] = def;
                        }
                    }

                    // Each NPC in npcs.json needs body, hitbox and hurtbox images in the map's
                    // entities folder; a missing one throws into the outer handler and fails the
                    // whole load.
                    foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> npcData in npcs)
                    {
                        string npcName = npcData.Key;
                        string path_body = Path.Combine(map_folder, "entities", npcName.ToLower() + ".png");
                        string path_hitbox = Path.Combine(map_folder, "entities", npcName.ToLower() + ".hitbox.png");
                        string path_hurtbox = Path.Combine(map_folder, "entities", npcName.ToLower() + ".hurtbox.png");
                        textures[NPC.TextureKey(mapname,npcName)] = LoadAsset<Texture2D>(path_body);
                        textures[NPC.HitboxKey(mapname, npcName)] = LoadAsset<Texture2D>(path_hitbox);
                        textures[NPC.HurtboxKey(mapname, npcName)] = LoadAsset<Texture2D>(path_hurtbox);
                    }
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load map '{tmx_path}':\n{ex}", LogLevel.Error);
                    return false;
                }
            }

            // Particle textures and animation states share the lowercase particle name as key;
            // both are replaced on reload.
            foreach (KeyValuePair<string, Dictionary<string, string>> particleData in particlesJ)
            {
                string path_texture = Path.Combine("assets", "textures", "particles", particleData.Key + ".png");
                try
                {
                    if (textures.ContainsKey(particleData.Key.ToLower())) textures.Remove(particleData.Key.ToLower());
                    textures.Add(particleData.Key.ToLower(), LoadAsset<Texture2D>(path_texture));
                    AnimationController.AnimationState anim = AnimationController.getAnimationState(particleData.Value);
                    if (particles.ContainsKey(particleData.Key.ToLower())) particles.Remove(particleData.Key.ToLower());
                    particles.Add(particleData.Key.ToLower(), anim);
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load particle texture at '{path_texture}':\n{ex}", LogLevel.Error);
                    return false;
                }
            }

            // Every .ogg in the music and SFX folders is registered by its file name without
            // extension, so hit.ogg would be registered as "hit"; any failure aborts loading.
            string[] musicFiles = Directory.GetFiles(Audio.musicFolder, "*.ogg");
            string[] sfxFiles = Directory.GetFiles(Audio.sfxFolder, "*.ogg");
            foreach (string file in musicFiles)
            {
                try
                {
                    Audio.AddMusic(Path.GetFileNameWithoutExtension(file));
                }
                catch (Exception ex)
                {
                    monitor. Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load music audio file:'{file}':\n{ex}", LogLevel.Error);
                    return false;
                }
            }
            foreach (string file in sfxFiles)
            {
                try
                {
                    Audio.AddSFX(Path.GetFileNameWithoutExtension(file));
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load SFX audio file:'{file}':\n{ex}", LogLevel.Error);
                    return false;
                }
            }

            
            return true;
        }



        /// <summary>
        /// Returns to the starting menu. Event sessions open a CharacterSelectMenu with the same
        /// arguments for every known event type, an unknown type quits, and otherwise the title or
        /// debug menu is shown. The state becomes Menu in every case, and the previous level and
        /// participant list are dropped.
        /// </summary>
        public override void reset()
        {
            lastMatchParticipants.Clear();
            base.reset();
            currentLevel = null;

            if (eventType != "")
            {
                switch (eventType)
                {
                    case "tutorial":
                        monitor.Log("Starting tutorial mode", LogLevel.Debug);
                        currentMenu = new CharacterSelectMenu(null, null, "Infinite", 5, 5, 100, false);
                        break;
                    case "beebzmatch":
                        monitor.Log("Starting tutorial mode", LogLevel.Debug);
                        currentMenu = new CharacterSelectMenu(null, null, "Infinite", 5, 5, 100, false);
                        break;
                    case "duel":
                        monitor.Log("Starting duel", LogLevel.Debug);
                        currentMenu = new CharacterSelectMenu(null, null, "Infinite", 5, 5, 100, false);
                        break;
                    case "coop":
                        monitor.Log("Starting coop", LogLevel.Debug);
                        currentMenu = new CharacterSelectMenu(null, null, "Infinite", 5, 5, 100, false);
                        break;
                    default:
                        monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Invalid event type: '{eventType}'", LogLevel.Error);
                        QuitGame();
                        break;
                }
            }
            else if(!start_at_debugmenu)
            {
                currentMenu = new TitleMenu();
            }
            else 
            {
                currentMenu = new DebugMenu();
            }
            gameState = GameStates.Menu;
        }

        /// <summary>
        /// Advances one frame and always returns false. The first tick after the loading screen
        /// only runs Init, so play starts on the following frame.
        /// </summary>
        public override bool tick(GameTime time)
        {
            if (!readyToInit) return false;
            if (!hasInit)
            {
                Init();
                hasInit = true;
                return false;
            }

            if (_game == null) return false;

            // The Escape window closes three seconds after the last press, so two presses further
            // apart than that never quit.
            float time_elapsed = (float)time.ElapsedGameTime.TotalSeconds;
            timeSinceLastEscape += time_elapsed;
            if (timeSinceLastEscape > 3f) escapedCount = 0;

            // A callback registered by characterSpeak fires once, at least one second after
            // speaking began and only when no dialogue is still showing; it is then cleared so it
            // can't fire again.
            characterSpeakingTimer += time_elapsed;
            if (characterStartedSpeaking
                && characterSpeakingTimer > 1f
                && !characterIsSpeaking()
                ){
                characterStartedSpeaking = false;
                this.doneSpeakingFunc?.Invoke(1);
                doneSpeakingFunc = null;
            }
            

            // While debug-paused the world moves only on Tab: one frame of exactly 1/60 s runs,
            // and canFrameAdvance stays false until Tab is released. base.tick is skipped in this
            // mode.
            if (debugpause)
            {
                if (canFrameAdvance && Input.IsOneOfTheseKeysDown(Keys.Tab))
                {
                    canFrameAdvance = false;
                    time_elapsed = 1f / 60f;
                    UpdateInput(time_elapsed);
                }
                else
                {
                    if (!Input.IsOneOfTheseKeysDown(Keys.Tab)) 
                    {
                        canFrameAdvance = true;
                        return false;
                    }
                    return false;
                }
            }
            else
            {
                // A negative slowdown factor skips ticks while debugslowdownleft counts up to
                // zero. With factor -2, a processed tick sets it to -2, the next two ticks move it
                // to -1 and 0 and return early, and the one after runs, so one tick in three is
                // processed.
                if(debugslowdownfactor < 0 && debugslowdownleft != 0)
                {
                    debugslowdownleft += 1;
                    return false;
                }
                debugslowdownleft = debugslowdownfactor;
                base.tick(time);
            }


            // Transitions always advance by a fixed 1/60 s, whatever the real frame time, and are
            // kept playing every frame.
            if (transition != null)
            {
                transition.Update(0.016666668f);
                if (transition != null && !transition.isPlaying)
                    transition.isPlaying = true;
            }

            // While a level loads nothing else updates; once the transition's opening half has
            // finished it is paused and the LevelSelectMenu starts the chosen map. Any other menu
            // type at this point throws.
            if (gameState == GameStates.LoadingLevel)
            {
                if (transition == null || transition.transitionStartFinished)
                {
                    transition.isPlaying = false;
                    if (currentMenu.GetType() == typeof(LevelSelectMenu))
                    {
                        LevelSelectMenu lsm = (LevelSelectMenu)currentMenu;
                        lsm.StartMap("");
                    }
                    else
                    {
                        throw new System.IO.InvalidDataException($"Current Menu type {currentMenu.GetType()} is not of expected type ({typeof(LevelSelectMenu)}).");
                    }
                }
                return false;
            }
            // The level stops updating once it reports gameEndActually, staying on screen until a
            // transition changes the state.
            if (gameState == GameStates.FreeMatch && currentLevel != null && !currentLevel.gameEndActually)
            {
                currentLevel.Update(time_elapsed);
            }
            else if (gameState == GameStates.Menu)
            {
                // A Menu state with no menu falls back to a fresh DebugMenu this tick and updates
                // it from the next.
                if (currentMenu == null)
                {
                    currentMenu = new DebugMenu();
                }
                else
                {
                    currentMenu.Update(time_elapsed);
                }
            }
            else if (gameState == GameStates.MatchResults)
            {
                // A results state whose menu has been cleared goes back to the starting menu
                // through reset.
                if (currentMenu == null)
                {
                    reset();
                }
                else
                {
                    currentMenu.Update(time_elapsed);
                }
            }

            // During a Stardew event the event and any open game menu are updated too; the UI-mode
            // push and pop let the menu work in UI coordinates as Stardew's own menus do.
            if(eventType != "" && Game1.currentLocation.currentEvent != null)
            {
                Game1.currentLocation.currentEvent.Update(Game1.currentLocation, time);

                if (Game1.activeClickableMenu != null)
                {
                    Game1.PushUIMode();
                    Game1.activeClickableMenu.update(time);
                    Game1.PopUIMode();
                }
                if(Game1.activeClickableMenu != null)
                {
                    Game1.PushUIMode();
                    Game1.activeClickableMenu.performHoverAction(Game1.getOldMouseX(), Game1.getOldMouseY());
                    Game1.PopUIMode();
                }
                
                return false;
            }

            return false;
        }

        /// <summary>
        /// Handles single key presses. Escape works in every mode; everything after the
        /// start_at_debugmenu check is a debug tool, available only when the game was started at
        /// the debug menu.
        /// </summary>
        public void receiveKeyPress(Keys k)
        {
            if (k.Equals(Keys.Escape))
            {
                // A press while the count is above zero quits; tick resets the count after three
                // quiet seconds, and draw resets it while a keyboard-mapping popup is open.
                if(escapedCount > 0) QuitGame();
                escapedCount++;
                timeSinceLastEscape = 0f;
            }

            if (!start_at_debugmenu) return;
            // F5 toggles between debug menu and title: from the debug menu it opens the title;
            // from anywhere else it stops all audio, drops any transition and opens the debug menu
            // without a transition.
            if (k.Equals(Keys.F5))
            {
                gameHalted = false;
                if (currentMenu == debugMenu && gameState == GameStates.Menu)
                {
                    GoToMenu(new TitleMenu(true), false);
                    return;
                }

                monitor.Log("Entering Debug Menu", LogLevel.Warn);
                transition = null;
                Audio.StopAllSounds();
                Audio.StopTrack();
                GoToMenu(debugMenu, false);
            }
            
            // F10 while paused in a match selects an entity by intersecting a 1x1 rectangle at the
            // world mouse position with each live entity's bounds. A moved mouse rebuilds the
            // candidate list and selects the first; a press at the same spot steps to the next,
            // wrapping by modulo, so three candidates cycle 0, 1, 2, 0.
            if (k.Equals(Keys.F10) && debugpause && gameState == GameStates.FreeMatch && currentLevel != null)
            {
                Rectangle screenMouseRect = new Rectangle(MousePositionInWorld().ToPoint(), new Point(1, 1));
                if (MousePositionInWorld() != prevMousePositionSinceLastF10)
                {
                    debugWorkingEntities.Clear();
                    debugWorkingEntitiesIndex = 0;
                    foreach(Entity ent in currentLevel.GetAllEntities())
                    {
                        if (ent == null || ent.IsDestroyed()) continue;
                        Rectangle entRect = new Rectangle(ent.position.ToPoint(), ent.resolution.ToPoint());
                        if(entRect.Intersects(screenMouseRect))
                            debugWorkingEntities.Add(ent);
                    }
                    if (debugWorkingEntities.Count > 0)
                    {
                        selectedEntity = debugWorkingEntities[debugWorkingEntitiesIndex];
                        selectedEntityTotalMoved = Vector2.Zero;
                    }
                }
                else
                {
                    if (debugWorkingEntities.Count > 0)
                    {
                        debugWorkingEntitiesIndex = (debugWorkingEntitiesIndex + 1) % debugWorkingEntities.Count;
                        selectedEntity = debugWorkingEntities[debugWorkingEntitiesIndex];
                        selectedEntityTotalMoved = Vector2.Zero;
                    }
                }
                prevMousePositionSinceLastF10 = MousePositionInWorld();
            }

            // Arrow keys nudge the selected entity by one world unit, or ten with Control held;
            // selectedEntityTotalMoved accumulates the offset and restarts at zero when the
            // targeted entity changes.
            if((k.Equals(Keys.Up) || k.Equals(Keys.Down) || k.Equals(Keys.Left) || k.Equals(Keys.Right))
                && debugpause && debugWorkingEntities.Count > debugWorkingEntitiesIndex)
            {
                Entity ent = debugWorkingEntities[debugWorkingEntitiesIndex];
                if(ent != selectedEntity)
                {
                    selectedEntityTotalMoved = Vector2.Zero;
                }
                int add = 1;
                // The input state is refreshed here so Control is read as of this key press.
                omniInput.Update(0f);
                if (omniInput.pressedKeys.Contains(Keys.RightControl) || omniInput.pressedKeys.Contains(Keys.LeftControl)) add = 10;
                Vector2 diff = new Vector2(0, 0);
                switch (k)
                {
                    case Keys.Up: diff.Y = -1f; break;
                    case Keys.Down: diff.Y = 1f; break;
                    case Keys.Left: diff.X = -1f; break;
                    case Keys.Right: diff.X = 1f; break;
                }
                diff *= add;
                ent.position += diff;
                selectedEntityTotalMoved += diff;
            }

            // F11 reloads all assets and then, during a match with at most four players, reloads
            // each distinct character's animation, move and texture data once. Any failure sets
            // gameHalted and stops; success clears it.
            if (k.Equals(Keys.F11))
            {
                monitor.Log("Refreshing Assets", LogLevel.Warn);
                if (!LoadAssets())
                {
                    gameHalted = true;
                    monitor.Log($"Error refreshing textures.", LogLevel.Error);
                    return;
                }
                if (gameState == GameStates.FreeMatch && currentLevel != null)
                {
                    if (currentLevel.GetAllPlayers().Length > 4)
                    {
                        monitor.Log("There are too many players, skipping reloading assets.", LogLevel.Warn);
                        return;
                    }
                    List<string> reloadedCharacters = new List<string>();
                    foreach (Player plr in currentLevel.GetAllPlayers())
                    {
                        if (reloadedCharacters.Contains(plr.charactername))
                        {
                            continue;
                        }
                        if (!plr.initCharacterAnimData(plr.charactername)
                            || !plr.initCharacterMoveData(plr.charactername)
                            || !plr.ReloadTextureResources(plr.charactername)
                            )
                        {
                            gameHalted = true;
                            monitor.Log($"Error refreshing assets for " + plr.charactername, LogLevel.Error);
                            return;
                        }
                        reloadedCharacters.Add(plr.charactername);
                    }
                }
                gameHalted = false;

            }

            // Digit keys bound in StartLevel force their spawner to spawn during a match.
            if(debugKeysToEntitySpawners.ContainsKey(k) && gameState == GameStates.FreeMatch && currentLevel != null)
            {
                Level.EntitySpawner spawner = debugKeysToEntitySpawners[k];
                spawner.ForceSpawn();
            }
        }

        /// <summary>
        /// Switches menus. With a transition, the request is ignored while the current menu still
        /// blocks input, the target waits in nextMenu until EndTransition swaps it in, and it
        /// blocks its own input for the whole transition plus pause; this path needs a current
        /// menu. Without a transition the switch happens at once.
        /// </summary>
        public void GoToMenu(Menu menu, bool useTransition = true)
        {
            if (useTransition)
            {
                if (currentMenu.ignoreInputTimer > 0f) return;
                nextMenu = menu;
                StartTransition(GameStates.Menu, 0.3f, 0.1f);
                nextMenu.ignoreInputTimer = (transition.transitionTime + transition.transitionPause);
            }
            else
            {
                currentMenu = menu;
                gameState = GameStates.Menu;
            }
        }

        /// <summary>
        /// Builds and enters a level from the character-select settings, then binds its entity
        /// spawners to digit keys for debugging. The menu is cleared and the state becomes
        /// FreeMatch after the attempt, and a Level constructor failure is only logged.
        /// </summary>
        public void StartLevel(string name, bool CPUOnly, string mode, bool coop, int lives, int timeLimit, int staminaAmount, string[] players, CharacterSelectMenu.CharacterPlate[] characterPlates)
        {
            
            try
            {
                currentLevel = new Level(name, CPUOnly, mode, coop, lives, timeLimit, staminaAmount, players, characterPlates);
                int i = 1;
                debugKeysToEntitySpawners.Clear();
                // Assign keys to each of the entity spawners
                foreach (Level.EntitySpawner spawner in currentLevel.GetEntitySpawners())
                {
                    // Enum.Parse turns "D1" into Keys.D1 and so on up to "D9", then "D0".
                    Keys key = (Keys)Enum.Parse(typeof(Keys), "D" + i.ToString());
                    debugKeysToEntitySpawners[key] = spawner;
                    monitor.Log($"Adding entity spawner key {key} for entity {spawner.name} at {spawner.position}", LogLevel.Trace);

                    // After D9, i becomes 0 so the tenth spawner gets D0, and the next pass breaks
                    // after binding it; at most ten spawners get keys.
                    if (i == 0) break;
                    if (i == 9) { i = 0; } 
                    else i++;
                }
            }
            catch (Exception ex)
            {
                monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to start level '{name}'.\n{ex}", LogLevel.Error);
            }


            // This assumes that all the events are the same 'tutorial' event
            if(eventType == "tutorial")
            {
                // The tutorial event speaks its opening line as the level starts.
                characterSpeak("fighting_game_tutorial.starting_level");
            }
            
            currentMenu = null;
            gameState = CunnyFightingGame.GameStates.FreeMatch;
        }

        /// <summary>
        /// Blocks the current menu's input for the whole transition and replaces any running
        /// transition; EndTransition later acts on nextState.
        /// </summary>
        public void StartTransition(GameStates nextState, float transitionTime = 0.3f, float transitionPause = 0.1f)
        {
            if(currentMenu != null) currentMenu.ignoreInputTimer = transitionTime + transitionPause;
            transition = new Transition(nextState, transitionTime, transitionPause);
        }

        public void DestroyTransition()
        {
            transition = null;
        }
        
        /// <summary>
        /// Performs the state change a finished transition asked for. MatchResults decides between
        /// results and sudden death using lastMatchParticipants and the current level's settings;
        /// TutorialMatch and BeebzMatch start fixed maps; FreeMatch starts the LevelSelectMenu's
        /// map; Menu swaps in nextMenu and starts menu music. LoadingLevel only sets the state,
        /// leaving tick to start the map once the opening half ends.
        /// </summary>
        public void EndTransition(Transition transition)
        {
            GameStates newState = transition.nextState;

            switch (transition.nextState)
            {
                case GameStates.MatchResults:
                    LoadMatchResultsScreenOrSuddenDeath(
                        lastMatchParticipants,
                        currentLevel.mapname,
                        currentLevel.coop,
                        currentLevel.gameMode,
                        currentLevel.noContest
                        );
                    break;
                case GameStates.LoadingLevel:
                    gameState = newState;
                    break;
                case GameStates.TutorialMatch:
                    // These casts need currentMenu to be the CharacterSelectMenu the players chose
                    // from.
                    LevelSelectMenu lsm = new LevelSelectMenu((CharacterSelectMenu)currentMenu);
                    lsm.StartMap("_hidden_tutorial");
                    gameState = GameStates.FreeMatch;
                    break;
                case GameStates.BeebzMatch:
                    LevelSelectMenu lsm2 = new LevelSelectMenu((CharacterSelectMenu)currentMenu);
                    lsm2.StartMap("beebzv01");
                    gameState = GameStates.FreeMatch;
                    break;
                case GameStates.FreeMatch:
                    if (currentMenu.GetType() == typeof(LevelSelectMenu))
                    {
                        LevelSelectMenu lsm3 = (LevelSelectMenu)currentMenu;
                        lsm3.StartMap("");
                    }
                    else
                    {
                        throw new System.IO.InvalidDataException($"Current Menu type {currentMenu.GetType()} is not of expected type ({typeof(LevelSelectMenu)}).");
                    }
                    currentMenu = null;
                    gameState = newState;
                    break;
                case GameStates.Menu:
                    currentMenu = nextMenu;
                    nextMenu = null;
                    gameState = newState;
                    // Character select starts its own track unless it is already playing or no
                    // track is playing at all; the title restarts its music only when it skips the
                    // intro.
                    if (currentMenu.GetType() == typeof(CharacterSelectMenu))
                    {
                        if(Audio.currentTrackName != null && Audio.currentTrackName != "character") Audio.PlayTrack("character", true);
                    }
                    if(currentMenu.GetType() == typeof(TitleMenu) && ((TitleMenu)currentMenu).skipTitle) Audio.PlayTrack("title_menu", true);
                    break;
            }
        }

        /// <summary>
        /// Returns every player tied for the best net score, knockouts made minus times knocked
        /// out, ignoring players out of stamina in Stamina mode or out of lives in Stock mode. For
        /// example A at 3-1=2, B at 2-0=2 and C at 1-0=1 give [A, B]; an empty or fully eliminated
        /// list gives an empty result.
        /// </summary>
        public List<Player> GetHighestScoredPlayers(List<Player> players, Level.GameModes gameMode)
        {
            int best_score = int.MinValue;
            List<Player> new_participants = new List<Player>();
            foreach (Player plr in players)
            {
                if (gameMode == Level.GameModes.Stamina && plr.GetDamage() <= 0) continue;
                if (gameMode == Level.GameModes.Stock && plr.LivesLeft <= 0) continue;
                int kos = plr.GetKnockoutsMade() - plr.GetTimesKnockedOut();
                if (kos > best_score)
                {
                    new_participants.Clear();
                    best_score = kos;
                    new_participants.Add(plr);
                }
                else if (kos == best_score)
                {
                    new_participants.Add(plr);
                }
            }
            return new_participants;
        }


        /// <summary>
        /// Returns every player tied for the highest GetDamage value, in input order; an empty
        /// input returns an empty list.
        /// </summary>
        public List<Player> GetMostStaminaLeftPlayers(List<Player> players)
        {
            int best_score = int.MinValue;
            List<Player> new_participants = new List<Player>();
            foreach (Player plr in players)
            {
                if (plr.GetDamage() > best_score)
                {
                    new_participants.Clear();
                    best_score = plr.GetDamage();
                    new_participants.Add(plr);
                }
                else if (plr.GetDamage() == best_score)
                {
                    new_participants.Add(plr);
                }
            }
            return new_participants;
        }

        /// <summary>
        /// Returns players tied for the most lives; with lives 2, 0, 2 the two players on 2 are
        /// returned. The best starts at 0, so when every player has 0 lives all of them are
        /// returned.
        /// </summary>
        public List<Player> GetHighestStockedPlayers(List<Player> players)
        {
            int best_score = 0;
            List<Player> new_participants = new List<Player>();
            foreach (Player plr in players)
            {
                if (plr.LivesLeft > best_score)
                {
                    new_participants.Clear();
                    best_score = plr.LivesLeft;
                    new_participants.Add(plr);
                }
                else if (plr.LivesLeft == best_score)
                {
                    new_participants.Add(plr);
                }
            }
            return new_participants;
        }


        /// <summary>
        /// Decides how a match ends. Free-for-all: players are ranked by the mode's measure (KO
        /// score for Time, lives for Stock, GetDamage for Stamina) and all tied at the top are
        /// winners; more than one winner starts sudden death among them. Coop: the measure is
        /// summed per team and a tie starts sudden death with everyone. Otherwise the results menu
        /// is built. Returns false when sudden death started and true when results are shown;
        /// noContest always shows results.
        /// </summary>
        public bool LoadMatchResultsScreenOrSuddenDeath(List<Player> participants, string level, bool coop, Level.GameModes gameMode, bool noContest)
        {
            /* For COOP
             * - if counters have equal counters (ie, no-contest), then start sudden death.
             * - otherwise, sorted by KO score if timed, and characters on team 1 for MatchResults are put first
             */
            List<Player> new_participants = new List<Player>();
            // In coop every participant is added here, but only the team totals decide the
            // outcome.
            List<Player> winners = new List<Player>();

            int team1score = 0;
            int team2score = 0;

            if (gameMode == Level.GameModes.Time)
            {
                if (coop)
                {
                    foreach(Player plr in participants)
                    {
                        winners.Add(plr);
                        if (plr.characterPlate.teamIndex == 0) team1score += plr.GetKOScore(); else team2score += plr.GetKOScore();
                    }
                }
                else
                {
                    // Insertion sort in descending order: a player goes before the first one with
                    // a strictly lower score, so ties keep their arrival order. Scores 3, 5, 3
                    // from A, B, C sort to B, A, C.
                    foreach (Player plr in participants)
                    {
                        // Put player in the first empty spot
                        int index = -1;
                        for (int i = 0; i < new_participants.Count; i++)
                        {
                            if (plr.GetKOScore() > new_participants[i].GetKOScore())
                            {
                                new_participants.Insert(i, plr);
                                index = i;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            new_participants.Add(plr);
                        }
                    }

                    /* Determine winners for the match (for displaying)
                        * Sudden Death due to Time depends on score, unlike Sudden Death due to Stock or Stamina which don't depend on score
                        */
                    int best_score = int.MinValue;
                    // Because the list is already descending, the first player sets the best score
                    // and only players equal to it are added; lower ones match neither branch.
                    // Sorted scores 5, 5, 3 give two winners.
                    foreach (Player plr in new_participants)
                    {
                        if (plr.GetKOScore() > best_score)
                        {
                            best_score = plr.GetKOScore();
                            winners.Add(plr);
                        }
                        else if (plr.GetKOScore() == best_score)
                        {
                            winners.Add(plr);
                        }
                    }
                }
            }
            else if (gameMode == Level.GameModes.Stock || gameMode == Level.GameModes.SuddenDeathStock)
            {
                if (coop)
                {
                    foreach (Player plr in participants)
                    {
                        winners.Add(plr);
                        if (plr.characterPlate.teamIndex == 0) team1score += plr.LivesLeft; else team2score += plr.LivesLeft;
                    }
                }
                else
                {
                    //player on the first empty spot
                    foreach (Player plr in participants)
                    {
                        // Put player in the first empty spot
                        int index = -1;

                        // Same descending insertion as the Time branch, keyed on lives left.
                        for (int i = 0; i < new_participants.Count; i++)
                        {
                            if (plr.LivesLeft > new_participants[i].LivesLeft)
                            {
                                new_participants.Insert(i, plr);
                                index = i;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            new_participants.Add(plr);
                        }
                    }

                    /* Determine winners for the match (for displaying)
                     * Sudden Death Stock/Stamina doesn't depend on score, the player with the most stock/stamina wins outright*/
                    int best_score = int.MinValue;
                    // Players tied on the most lives become winners, regardless of KO score.
                    foreach (Player plr in new_participants)
                    {
                        if (plr.LivesLeft > best_score)
                        {
                            best_score = plr.LivesLeft;
                            winners.Add(plr);
                        }
                        else if (plr.LivesLeft == best_score)
                        {
                            winners.Add(plr);
                        }
                    }
                }
            }
            else if(gameMode == Level.GameModes.Stamina || gameMode == Level.GameModes.SuddenDeathStamina)
            {
                if (coop)
                {
                    foreach (Player plr in participants)
                    {
                        winners.Add(plr);
                        if (plr.characterPlate.teamIndex == 0) team1score += plr.GetDamage(); else team2score += plr.GetDamage();
                    }
                }
                else
                {
                    // Player on the first empty spot
                    foreach (Player plr in participants)
                    {
                        // Put player in the first empty spot
                        int index = -1;
                        // Same descending insertion, keyed on GetDamage.
                        for (int i = 0; i < new_participants.Count; i++)
                        {
                            if (plr.GetDamage() > new_participants[i].GetDamage())
                            {
                                new_participants.Insert(i, plr);
                                index = i;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            new_participants.Add(plr);
                        }
                    }

                    /* Determine winners for the match (for displaying)
                     * Sudden Death Stock/Stamina doesn't depend on score, the player with the most stock/stamina wins outright*/
                    int best_score = int.MinValue;
                    // Players tied on the highest GetDamage become winners.
                    foreach (Player plr in new_participants)
                    {
                        if (plr.GetDamage() > best_score)
                        {
                            best_score = plr.GetDamage();
                            winners.Add(plr);
                        }
                        else if (plr.GetDamage() == best_score)
                        {
                            winners.Add(plr);
                        }
                    }
                }
            }
            else
            {
                // Other modes rank nothing: participants keep their given order and no winners are
                // recorded, so a free-for-all in such a mode never reaches sudden death.
                new_participants = participants;
            }
            
            // Sudden death check
            if (coop)
            {
                // Equal team totals mean a tie; every participant plays sudden death and is kept
                // in lastMatchParticipants for the next results decision.
                if (!noContest && team1score == team2score)
                {
                    StartSuddenDeath(participants, level, gameMode, coop);
                    lastMatchParticipants = participants;
                    return false;
                }


                // The winning team is listed first; teamIndex 1 leads whenever team 0's total is
                // not greater, which includes a no-contest tie.
                new_participants.Clear();
                if(team1score > team2score)
                {
                    foreach (Player plr in participants)
                    {
                        if (plr.characterPlate.teamIndex == 0) new_participants.Add(plr);
                    }
                    foreach (Player plr in participants)
                    {
                        if (plr.characterPlate.teamIndex == 1) new_participants.Add(plr);
                    }
                }
                else
                {
                    foreach (Player plr in participants)
                    {
                        if (plr.characterPlate.teamIndex == 1) new_participants.Add(plr);
                    }
                    foreach (Player plr in participants)
                    {
                        if (plr.characterPlate.teamIndex == 0) new_participants.Add(plr);
                    }
                }

                // The results menu receives the finished level before currentLevel is cleared, and
                // the participant list is emptied for the next match.
                currentMenu = new MatchResults(new_participants, noContest, gameMode, coop, level, currentLevel);
                currentLevel = null;
                matchResultsPlayers = new_participants;
                lastMatchParticipants.Clear();
                gameState = GameStates.MatchResults;
            }
            else
            {
                // A tie at the top starts sudden death among the tied players only; the full
                // ranking is kept so EndSuddenDeath can reorder it.
                if(!noContest && winners.Count > 1)
                {
                    StartSuddenDeath(winners, level, gameMode, coop);
                    lastMatchParticipants = new_participants;
                    return false;
                }

                currentMenu = new MatchResults(new_participants, noContest, gameMode, coop, level, currentLevel);
                currentLevel = null;
                matchResultsPlayers = new_participants;
                lastMatchParticipants.Clear();
                gameState = GameStates.MatchResults;
            }
            return true;
        }

        /// <summary>
        /// Starts a sudden-death level on the same map with only the given players, built by
        /// Level's sudden-death constructor from the previous mode. gameState is not changed here,
        /// and a construction failure logs and returns to the starting menu.
        /// </summary>
        public void StartSuddenDeath(List<Player> participants, string level, Level.GameModes fromGameMode, bool coop)
        {
            currentMenu = null;
            try
            {
                currentLevel = new Level(level, fromGameMode, coop, participants);
            }
            catch (Exception ex)
            {
                monitor.Log($"Error in {nameof(EndTransition)}: Failed to start level '{level}'.\n{ex}", LogLevel.Error);
                reset();
            }
        }

        /// <summary>
        /// Stores the participants and starts the transition to MatchResults; the decision happens
        /// in EndTransition, which reads mode, coop and noContest from currentLevel.
        /// </summary>
        public void EndLevel(List<Player> participants, string level, Level.GameModes gameMode, bool noContest)
        {
            lastMatchParticipants = participants;
            StartTransition(GameStates.MatchResults, 0.3f, 0.1f);
        }

        /// <summary>
        /// Moves sudden-death winners toward the front of the saved ranking, then transitions to
        /// MatchResults, where the same decision logic runs on the reordered list.
        /// </summary>
        public void EndSuddenDeath(List<Player> winners, string level)
        {
            for (int i = 0; i < winners.Count-1; i++)
            {
                lastMatchParticipants.Remove(winners[i]);
                lastMatchParticipants.Insert(0, winners[i]);
            }
            StartTransition(GameStates.MatchResults, 0.3f, 0.1f);
        }

        /// <summary>
        /// Maps the mouse's window pixel position to world coordinates by taking its fraction of
        /// the viewport, scaling by the visible world size and adding screenPosition. Mouse X 640
        /// in a 1280-wide viewport with screenWidth 320 and screenPosition.X 100 gives 100 + 0.5 ×
        /// 320 = 260.
        /// </summary>
        public Vector2 MousePositionInWorld()
        {
            Point vm = Game1.getMousePosition();
            Vector2 res = screenPosition;
            float plRelx = ((float)vm.X) / ((float)Game1.viewport.Width);
            float plRely = ((float)vm.Y) / ((float)Game1.viewport.Height);
            res.X += plRelx * screenWidth;
            res.Y += plRely * screenHeight;
            return res;
        }


        /// <summary>
        /// Draws the game in a batch scaled by Scale with point sampling, then, in debug mode, a
        /// second unscaled batch for mouse and entity debug text.
        /// </summary>
        public override void draw(SpriteBatch b)
        {
            
            if (_game == null) return;

            Matrix mat = Matrix.CreateScale(_game.Scale);
            var blend = BlendState.NonPremultiplied;
            blend = BlendState.AlphaBlend;
            // Immediate sort mode draws in call order, so later calls paint over earlier ones.
            b.Begin(SpriteSortMode.Immediate, blendState: blend, SamplerState.PointClamp, null, null, null, mat);



            // Until Init has run a loading message shows; setting readyToInit here makes Init run
            // on the tick after this frame is drawn.
            if(!readyToInit || !hasInit)
            {
                drawText(b, TextFont, "LOADING...", (int)screenWidth / 2 - 40, (int)screenHeight / 2 - 4, true, 8, 8, 16);
                readyToInit = true;
            }
            if (gameState == GameStates.FreeMatch && currentLevel != null)
            {
                currentLevel.Draw(b);
                if (debug) currentLevel.DrawDebug(b);
            }
            else if (gameState == GameStates.Menu || gameState == GameStates.LoadingLevel)
            {
                if (currentMenu != null)
                    currentMenu.Draw(b);
            }
            else if (gameState == GameStates.MatchResults)
            {
                if (currentMenu != null)
                    currentMenu.Draw(b);
            }
            // Drawn after the scene so the transition covers it.
            if(transition != null)
                transition.Draw(b);

            if (currentMenu != null)
            {
                // Only the most recent popup is checked; with none open the Escape count is left
                // alone.
                if(currentMenu.GetLastPopupMenu() != null)
                if (currentMenu.GetLastPopupMenu().GetType() == typeof(KeyboardMappingPopupMenu))
                {
                    escapedCount = 0; // Don't quit when the player is trying to map their keyboard
                }
            }
            

            if (escapedCount > 0)
            {
                // Blinks the quit warning during the first half of each second after the first
                // press; the text is drawn twice, one pixel apart, to give it a shadow.
                if (timeSinceLastEscape % 1f < 0.5f)
                {
                    _game.drawTextColor(b, _game.TextFont, "PRESS ESCAPE ONCE MORE TO QUIT...", 16, 10, Color.Black, true, 8, 8, 16);
                    _game.drawTextColor(b, _game.TextFont, "PRESS ESCAPE ONCE MORE TO QUIT...", 15, 9, Color.AntiqueWhite, true, 8, 8, 16);
                }
            }

            b.End();

            if (debug)
            {
                // No transform matrix here, so debug text lands at the mouse's pixel position.
                b.Begin(SpriteSortMode.Immediate, blendState: blend, SamplerState.PointClamp, null, null, null, null);

                Vector2 mouseInWorld = MousePositionInWorld();
                Point mousePos = Game1.getMousePosition();
                drawText(b, TextFont, $"Mouse({mouseInWorld})", mousePos.X - 10, mousePos.Y - 15, true);
                if (gameState == GameStates.FreeMatch && currentLevel != null)
                {
                    // With an entity picked through F10 while paused, only its debug info is
                    // drawn; otherwise every level entity's is.
                    if(debugpause && debugWorkingEntities.Count > 0 && selectedEntity != null)
                    {
                        _game.drawDebugText(b, $"Selected Entity: {selectedEntity.debugName}, Type: {selectedEntity.GetType()}");
                        _game.drawDebugText(b, $"Entity Moved: {selectedEntityTotalMoved}");
                        _game.drawDebugInfo(b, new List<Entity>() { selectedEntity });
                    }
                    else
                    {
                        _game.drawDebugInfo(b, currentLevel._entities);
                    }
                    
                }
                else
                {
                    _game.drawDebugInfo(b, new List<Entity>());
                }

                base.draw(b);
                b.End();
            }

        }

        /// <summary>
        /// Builds an AnimationController from a table of named animations. A "Constants" entry
        /// supplies values passed to every animation's parser, a "StartAnimation" entry names the
        /// initial animation, and otherwise the first entry's key is used. Any animation that fails
        /// to parse makes the whole call return null.
        /// </summary>
        public static AnimationController InitAnimData(Dictionary<string, Dictionary<string, string>> animData, string nameForDebugging = "")
        {
            AnimationController controller = new AnimationController();
            string firstAnimation = "";

            Dictionary<string, string> constants = new Dictionary<string, string>();
            // Constants are collected before the main loop so animations listed ahead of them can
            // still use them.
            if (animData.ContainsKey("Constants"))
            {
                foreach (KeyValuePair<string, string> constant in animData["Constants"])
                {
                    constants[constant.Key] = constant.Value;
                }
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> animEntry in animData)
            {
                if (firstAnimation == "")
                {
                    firstAnimation = animEntry.Key;
                }
                if (animEntry.Key == "StartAnimation")
                {
                    firstAnimation = animEntry.Value["name"];
                    continue;
                }
                if (animEntry.Key == "Constants")
                {
                    // Already loaded above
                    continue;
                }
                try
                {
                    AnimationController.AnimationState animation = AnimationController.getAnimationState(animEntry.Value, constants);
                    controller.AddAnimation(animEntry.Key, animation);
                }
                catch (Exception ex)
                {
                    monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Failed to load animation data for {nameForDebugging}, Entry {animEntry.Key}:\n{ex}", LogLevel.Error);
                    return null;
                }

            }
            controller.SetAnimation(firstAnimation);
            return controller;
        }

        /// <summary>
        /// Calls unload and clears the static instance, which makes later tick and draw calls
        /// return at once.
        /// </summary>
        public override void QuitGame()
        {
            unload();
            _game = null;
        }

        /// <summary>
        /// Returns the lowercase map names in the dictionary's enumeration order.
        /// </summary>
        public string[] GetMaps()
        {
            string[] r = new string[_maps.Count];
            int i = 0;
            foreach (KeyValuePair<string, Level.Map> kvp in _maps)
            {
                r[i] = kvp.Key;
                i++;
            }
            return r;
        }

        public override string minigameId()
        {
            return "CunnyFightingGame";
        }

        /// <summary>
        /// Stores the Stardew event and context that characterSpeak and the advanceEvent methods
        /// act on.
        /// </summary>
        public void setEvent(StardewValley.Event @event, StardewValley.EventContext context)
        {
            currentEvent = @event;
            currentEventContext = context;
        }

        public List<string> eventPlayers = new List<string>();
        public int eventPlayersAmount = 0;
        /// <summary>
        /// Stores lowercase copies of the event's player names so they match the keys in
        /// playerCharacters; eventPlayersAmount keeps the count as given.
        /// </summary>
        public void setEventPlayers(List<string> playersFromEvent)
        {
            eventPlayers = new List<string>();
            eventPlayersAmount = playersFromEvent.Count;
            foreach (string st in playersFromEvent)
                eventPlayers.Add(st.ToLower());
        }

        /// <summary>
        /// Adds random distinct characters until eventPlayers holds three. It needs enough distinct
        /// names in playerCharacters, or the loop keeps drawing without end.
        /// </summary>
        public void addRandomEventCharactersForCoop()
        {
            // Ensure that there are 4 characters for coop
            if (eventType == "coop")
            {
                while (eventPlayers.Count < 3)
                {
                    int randomindex = ObsaRel.Helper.random.Next(0, playerCharacters.Count);
                    if (!eventPlayers.Contains(playerCharacters[randomindex]))
                        eventPlayers.Add(playerCharacters[randomindex]);
                }
            }
        }

        /// <summary>
        /// Set by characterSpeak and cleared by tick when the done-speaking callback fires.
        /// </summary>
        public bool characterStartedSpeaking = false;
        /// <summary>
        /// Replaces the rest of the event script with a single switch to the tutorial-end event and
        /// restarts the event at that command.
        /// </summary>
        public void advanceEventFromTutorial()
        {
            if(currentEvent != null)
            {
                currentEvent.ReplaceAllCommands(new string[] { "switchEvent fighting_game_tutorial_end" });
                currentEvent.CurrentCommand = 0;
            }
        }


        /// <summary>
        /// Replaces the event script with a switch to the follow-up event matching the result; with
        /// no event the minigame quits.
        /// </summary>
        public void advanceEventFromBeebzMatch(bool playerWon)
        {
            if (currentEvent != null)
            {
                if(playerWon)
                    currentEvent.ReplaceAllCommands(new string[] { "switchEvent fighting_game_beebzmatch_player_won" });
                else
                    currentEvent.ReplaceAllCommands(new string[] { "switchEvent fighting_game_beebzmatch_beebz_won" });
                currentEvent.CurrentCommand = 0;
            }
            else
            {
                monitor.Log("Event is null, quitting.", LogLevel.Warn);
                QuitGame();
            }
        }

        /// <summary>
        /// Inserts a "var winner &lt;value&gt;" command into the event, removes this minigame from
        /// Game1 and moves the command index forward one; a value of "player" inserts "var winner
        /// player".
        /// </summary>
        public void advanceEventFromMatch(string winnerVarValue)
        {
            if (currentEvent != null)
            {
                string insertedCommand = "var winner " + winnerVarValue;
                monitor.Log("Winner command: " + insertedCommand, LogLevel.Debug);
                currentEvent.InsertNextCommand(insertedCommand);
                Game1.currentMinigame = null;
                currentEvent.currentCommand++;
            }
            else
            {
                monitor.Log("Event is null, quitting.", LogLevel.Warn);
                QuitGame();
            }
        }

        /// <summary>
        /// Shows one line of event dialogue from Data\Events\&lt;location&gt;:&lt;key&gt;. The
        /// string must read speak &lt;actor&gt; "text", optionally with a leading slash; /speak
        /// Someone "Ready?" splits into speak, Someone and "Ready?", and the quotes are then
        /// stripped. The started flag and callback are set before parsing, so tick still handles
        /// the callback when the line is rejected.
        /// </summary>
        public void characterSpeak(string key, Action<int> doneSpeakingFunc = null)
        {
            characterStartedSpeaking = true;
            characterSpeakingTimer = 0f;
            string stringDialogue = Game1.content.LoadString("Data\\Events\\" + Game1.currentLocation.Name + ":" + key);
            this.doneSpeakingFunc = doneSpeakingFunc;
            
            string rawDialogue = stringDialogue;
            string[] actionArray = new string[0];
            if (stringDialogue.StartsWith('/'))
            {
                stringDialogue = stringDialogue.Substring(1);
                stringDialogue = stringDialogue.Trim();
                // Splitting into at most three parts keeps spaces inside the dialogue text
                // together.
                actionArray = stringDialogue.Split(' ', 3);
            }
            else
            {
                stringDialogue = stringDialogue.Trim();
                actionArray = stringDialogue.Split(' ', 3);
            }

            if (actionArray.Length != 3)
            {
                monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Invalid character dialogue {rawDialogue}", LogLevel.Trace);
                return;
            }

            if (actionArray[0] != "speak")
            {
                monitor.Log($"Error in {MethodBase.GetCurrentMethod().Name}: Invalid character dialogue {rawDialogue}", LogLevel.Trace);
                return;
            }

            actionArray[2] = actionArray[2].Replace("\"", "");
            bool wasActorByNameNull;
            // The actor comes from the event first, then from the world's characters with a
            // trailing question mark removed from the name.
            StardewValley.NPC actor = currentEvent.getActorByName(actionArray[1], out wasActorByNameNull, false) ?? Game1.getCharacterFromName(actionArray[1].TrimEnd('?'), true, false);
            if (actor == null)
            {
                // A missing actor is logged and skipped through the event context; when the event
                // lookup did not report a null actor, the event is ended.
                currentEventContext.LogErrorAndSkip($"no NPC found with name '{actionArray[1]}'", wasActorByNameNull);
                if (!wasActorByNameNull)
                {
                    Game1.eventFinished();
                }
                return;
            }
            
            // Text that is a valid translation key is used as a key; anything else is shown as
            // literal dialogue.
            Dialogue characterDialogue = Game1.content.IsValidTranslationKey(actionArray[2]) ? new Dialogue(actor, actionArray[2], false) : new Dialogue(actor, null, actionArray[2]);
            actor.CurrentDialogue.Push(characterDialogue);
            Game1.drawDialogue(actor);
        }

        /// <summary>
        /// Matches the Action&lt;int&gt; callback shape that characterSpeak takes; the value is
        /// ignored and the tutorial event moves on.
        /// </summary>
        public void DoneSpeakingEnoughDamage(int value)
        {
            advanceEventFromTutorial();
        }
    }
}
