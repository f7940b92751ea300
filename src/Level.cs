/*
 * Runs one fighting-game match: a constructor reads a tile map and its object layers, places
 * platforms, death zones, spawners and players, then Update advances the match by the elapsed
 * seconds and Draw renders map layers, entities and HUD. The current Level is reachable through
 * the static _level, which the nested HUD items and entity spawners use to add entities, raise
 * off-screen warnings and start music. Entities passed to AddEntity wait in _newEntities and join
 * _entities only during the next Update that runs the full entity pass, after the existing
 * entities have been updated. The death-zone bounds gathered while loading drive both the camera
 * clamp in MoveScreenFromBoundaries and the parallax centre in DrawMapLayer. The nested Map,
 * TileSheet and AnimatedTile classes turn the map's XML into tiles and animation frames for
 * DrawMapLayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using System.Xml;

namespace ObsaRel {
    /// <summary>
    /// Holds everything for one match: map layers, entities, mode rules, timers, pause state and
    /// HUD drawing. Both constructors run _Init, then loadLevel, then a player loader, and set
    /// gameHalted and throw when either loader reports failure.
    /// </summary>
    class Level {
        // ########################
        // ~~~~ Public Members ~~~~
        //

        public Map map;
        public string mapname;
        /// <summary>
        /// Set by _Init to assets/maps/&lt;name in lower case&gt; under the mod directory;
        /// loadLevel reads the .tmx file, the tilesheet files named in it and the optional
        /// npcs.json from here.
        /// </summary>
        public string mapFolder;
        /// <summary>
        /// The assets folder under the mod directory; loadPlayers reads the character hitbox and
        /// hurtbox image paths below it for hashing and writes cache.json directly into it.
        /// </summary>
        public string assetsFolder;

        // How the dictionary works:
        //      "MapObjectLayers" are the Object groups defined in the tileset for a level map
        //          e.g. Object layer names like "Data"
        //      The value for this is the XmlNode of said layer
        //
        //      Then in the Node itself it will be like:
        //      <objectgroup name="Data">
        //          <object id="0", name="SpawnPoint", x=128, y=128>
        //              <properties>
        //                  <property name = "Player" value = "1" />
        //              </properties>
        //          </object>
        //      </objectgroup>
        public Dictionary<string, XmlNode> _mapObjectLayers = new();

        // These are lists of the different tilesheet layers
        public List<Map.Layer> _layersFront = new();
        /// <summary>
        /// Drawn after the background layers and before any entity. loadLevel also puts here every
        /// layer whose name contains none of 'front', 'behind' or 'background', after logging a
        /// warning.
        /// </summary>
        public List<Map.Layer> _layersBehind = new();
        /// <summary>
        /// Drawn first, each with its own ParallaxFactor; the Map constructor gives a layer whose
        /// name contains 'background' a factor of 0.1 when its properties set none.
        /// </summary>
        public List<Map.Layer> _layersBackground = new();

        // This is currently unused
        public Map.Layer _layerAlwaysFront;
        public Map.Layer _layerDuckThrough;
        public Map.Layer _layerCollision;   // Invisible
        public Map.Layer _layerCollision2;  // Invisible
        public Map.Layer _layerCollision3;  // Invisible
        public Map.Layer _layerBack;

        // These are lists that manage entities during a level
        private List<EntitySpawner> entitySpawners = new List<EntitySpawner>();
        /// <summary>
        /// Queue filled by AddEntity and emptied during a full Update pass, so that nothing is
        /// added to _entities while Update or Draw is iterating it; adding to a List during foreach
        /// would throw.
        /// </summary>
        public List<Entity> _newEntities = new List<Entity>();
        /// <summary>
        /// Every live entity in the match: players, platforms, death zones, projectiles, NPCs,
        /// particles and HUD items. Update removes each entity that reports IsDestroyed after the
        /// entity update pass, and Draw draws from this list only.
        /// </summary>
        public List<Entity> _entities = new List<Entity>();

        /// <summary>
        /// Players in the order they were knocked out of a sudden-death match. While paused, Update
        /// appends respawning or stamina-depleted players once each; EndLevel appends every player
        /// not yet listed and passes the list to EndSuddenDeath.
        /// </summary>
        public List<Player> suddenDeathLosersInOrder = new();

        // These variables manage the bounds of the level's death zones
        public int death_top = int.MaxValue;
        /// <summary>
        /// Together these bound the inner area of the death zones: death_top is the smallest bottom
        /// edge of any death zone, death_bottom the largest top edge, death_right the largest left
        /// edge and death_left the smallest right edge.
        /// </summary>
        public int death_bottom = int.MinValue;
        public int death_right = int.MinValue;
        public int death_left = int.MaxValue;

        /// <summary>
        /// Stays Infinite when the mode text given to the second constructor matches none of the
        /// four mode names.
        /// </summary>
        public GameModes gameMode = GameModes.Infinite;
        /// <summary>
        /// When true, MultiplePlayersOrTeamsLeft also ends the match once all players still in
        /// belong to one side, comparing teamIndex 0 against every other index.
        /// </summary>
        public bool coop = false;

        // if applicable, the time limit is based on this, and is in seconds
        public int startingTimeLimit = 999;
        /// <summary>
        /// Counts down in seconds in Update once canShowTimerNow is set. The second constructor
        /// sets it to timeLimit * 60, so a timeLimit of 3 gives 180; the sudden-death constructor
        /// leaves it at its default.
        /// </summary>
        public float timeLeft = 999;

        // if applicable, the game ends if someone reaches 0 lives here
        public int startingStock = 99;
        /// <summary>
        /// Applied to each player only in Stamina mode; DrawDamageFont also divides the shown
        /// stamina by it to decide how dark the number is drawn.
        /// </summary>
        public int startingStamina = 999;

        // offscreen warning
        public bool offscreenWarningOnRight = false;
        /// <summary>
        /// Set to 1.5 s by ShowOffscreenWarning and lowered by the elapsed time on each unpaused
        /// Update; DrawUI shows the hazard icon while it is above 0, and the warning sound only
        /// plays when it has fallen to -1.5, at least 3 s after the previous warning.
        /// </summary>
        public float offscreenWarningTimer = 0;

        /// <summary>
        /// Keyed by tilesheet name, then by a tile's local index within that sheet; loadLevel fills
        /// it only for tiles that have animation frames, Update advances their clocks, and
        /// DrawMapLayer swaps in the current frame.
        /// </summary>
        private Dictionary<string, Dictionary<int, AnimatedTile>> animatedTiles = new();
        /// <summary>
        /// When true, loadPlayers makes every player a CPU and Update lets the shared omniInput
        /// pause the match, since no player would otherwise be able to.
        /// </summary>
        public bool CPUOnly = false;
        /// <summary>
        /// Set by ShowTimer when the opening countdown reaches 'go!'. Until then the timer neither
        /// ticks nor draws, and PauseGame refuses to pause in any mode other than Infinite.
        /// </summary>
        public bool canShowTimerNow = false;
        public bool hideTimerForCountdown = false;
        public bool noContest = false;
        /// <summary>
        /// Chosen at random in _Init from the comma-separated MusicTrack entry of the map metadata;
        /// BigCountdown starts it at 'go!' when it is non-null and non-empty and levelMusicStarted
        /// is still false.
        /// </summary>
        public string? levelMusic = null;
        public bool levelMusicStarted = false;

        // ########################
        // ~~~~ Private Members ~~~~
        //

        public static IModHelper _helper;
        public static Logger _monitor;
        private CunnyFightingGame _game;
        /// <summary>
        /// Static link to the most recently constructed level, set by both constructors and again
        /// by _Init; nested classes such as BigCountdown, EntitySpawner and SpawnParticle reach the
        /// level only through it.
        /// </summary>
        public static Level _level;
        public string _currentMap;

        /// <summary>
        /// Shared with _game; maps a key such as '&lt;character&gt;.hitbox' to a dictionary with an
        /// 'md5' entry holding the image file's hash and a 'data' entry holding the serialised
        /// boxes. loadPlayers updates it and saves it as cache.json.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> cache;
        private Dictionary<string, Texture2D> textures;
        private Dictionary<string, NPC.NPCDef> npcDefs;
        /// <summary>
        /// Used only for the random jitter of shaking damage numbers in DrawDamageFont.
        /// </summary>
        private Random rnd;
        /// <summary>
        /// Update and DrawDebug do nothing while this task is set and not yet complete.
        /// </summary>
        private Task? assetLoadingTask = null;
        /// <summary>
        /// Keyed by the Player property of each SpawnPoint object. The loaders look up key i %
        /// Count and fall back to (0, 0) when that key is absent: with points numbered 1 and 2 and
        /// two players, keys 0 and 1 are looked up, so the first player spawns at (0, 0).
        /// </summary>
        private Dictionary<int, Vector2> spawnLocations;
        private bool assetsLoaded = false;
        /// <summary>
        /// Seconds until players may move: the opening countdown's 3 plus its 1 s wait, so 4. Each
        /// loader locks every player's input for this long.
        /// </summary>
        public float countDownLeft = 0;
        private Dictionary<int, bool> spawnLocationsFacing = new();
        /// <summary>
        /// Snapshots taken once by GameEnd in GetAllPlayers order, together with livesAtGameEnd;
        /// EndLevel writes them back, so damage and lives changed during the end slow-motion don't
        /// count.
        /// </summary>
        public List<int> damagesAtGameEnd = new();
        public List<int> livesAtGameEnd = new();
        /// <summary>
        /// Seconds the match keeps running after the end is detected; when it reaches 0, Update
        /// calls EndLevel and returns.
        /// </summary>
        public float gameEndCounter = 6.0f;
        public bool gameEnd = false;
        public bool gameEndActually = false;
        /// <summary>
        /// Set when the five-second end countdown or the 'game!' graphic is added, so each is added
        /// only once; it also hides the timer in DrawUI and blocks pausing in timed modes.
        /// </summary>
        public bool startedEndGraphic = false;
        /// <summary>
        /// Works as a frame skip at the end of a match. Update sets slowDownFactor to -5; a frame
        /// with slowDownLeft 0 runs the full pass and sets slowDownLeft to -5, then five frames
        /// update only HUD items while slowDownLeft climbs back to 0, so the world moves on one
        /// frame in six.
        /// </summary>
        public int slowDownFactor = 0;
        public int slowDownLeft = 0;
        public Point startEndGraphicPosition = new(114, 56);

        public bool gamePaused = false;
        /// <summary>
        /// Player who paused the match; null when the pause came from omniInput in a CPU-only
        /// match. Only this player's IsPausing can unpause.
        /// </summary>
        public Player? pausingPlayer = null;
        /// <summary>
        /// The only input read while paused: the pausing player's input source, or omniInput when
        /// the pause came from no player.
        /// </summary>
        public Input pausingInput = null;
        /// <summary>
        /// Camera position at the moment of pausing; PauseGame restores it on unpause, so panning
        /// around during the pause is undone.
        /// </summary>
        public Vector2 screenPosB4Pause;
        public bool needEnoughDamageDialogue = true;
        /// <summary>
        /// Extra pan speed while paused; it grows by 0.2 each frame a direction is held, is capped
        /// at 5 at the start of a frame, and drops to 0 on a frame with no matching button.
        /// </summary>
        public float pauseMoveAccel = 0;


        // ##########################
        // ~~~~ Constructor(s) ~~~~
        //
        public Level(string name, GameModes mode, bool coop, List<Player> players) {
            // Sudden-death constructor: reuses the Player objects from the finished match instead
            // of building new ones, and the sudden-death mode is decided per player in
            // loadPlayersForSuddenDeath.
            this.coop = coop;
            _level = this;

            // Load the user's levels for sudden death
            InitLevelSuddenDeath(name, mode, players);
        }

        /// <summary>
        /// Same order as InitLevel: _Init must run first because loadLevel needs mapFolder,
        /// textures and cache, and loadLevel must run before the loader because it fills
        /// spawnLocations. A failed step sets gameHalted, which makes Update skip and Draw show the
        /// reload message, and then throws.
        /// </summary>
        private void InitLevelSuddenDeath(string name, GameModes mode, List<Player> players) {
            _Init(name);
            if (!loadLevel(name)) {
                CunnyFightingGame._game.gameHalted = true;
                throw new Exception("Failed to load level.");
            }

            if (!loadPlayersForSuddenDeath(players, mode)) {
                CunnyFightingGame._game.gameHalted = true;
                throw new Exception("Failed to load players.");
            }
            assetsLoaded = true;
        }

        /// <summary>
        /// Sets the per-level links, paths and random source, queues the opening countdown, picks
        /// the music and stops any playing track.
        /// </summary>
        private void _Init(string name) {
            _game = CunnyFightingGame._game;
            _helper = DalnoToMinigame._helper;
            _monitor = DalnoToMinigame.monitor;
            _currentMap = name;
            cache = _game.cache;
            textures = _game.textures;
            rnd = new Random();

            _level = this;

            // Just need these filepaths
            mapFolder = Path.Combine(_helper.DirectoryPath, "assets", "maps", name.ToLower());
            assetsFolder = Path.Combine(_helper.DirectoryPath, "assets");

            // The countdown waits 1 s before counting down from 3 to 'go!', so countDownLeft
            // becomes 3 + 1 = 4 seconds.
            var wait = 1.0f;
            var bigCountdown = new BigCountdown(startEndGraphicPosition, true, wait);
            // Goes into _newEntities, so the countdown starts updating only on the first full
            // Update.
            AddEntity(bigCountdown);
            countDownLeft = (bigCountdown.getCount() + wait); // Time in seconds till players can move

            // Check if we should add music
            Dictionary<string, string> curMapMetadata;
            string musicTracks;
            // Metadata keys are lower-case map names, so the name is lowered before the lookup; a
            // map with no metadata or no MusicTrack entry leaves levelMusic null, and no track
            // starts at 'go!'.
            if (CunnyFightingGame._game._mapMetadata.TryGetValue(name.ToLower(), out curMapMetadata)) {
                if (curMapMetadata.TryGetValue("MusicTrack", out musicTracks)) {
                    // MusicTrack may list several tracks separated by commas, and one is picked at
                    // random. Empty items from doubled commas are dropped before the pick, and a
                    // list with no track left keeps levelMusic null.
                    var musicTrackList = musicTracks.Split(',', StringSplitOptions.RemoveEmptyEntries);


                    // Choose a random track between them if multiple are given in the mapmetadata file
                    var index = Helper.random.Next(0, musicTrackList.Length);
                    this.levelMusic = musicTrackList.Length > 0 ? musicTrackList[index] : null;
                }
            }
            // Stops the current track so nothing plays during the countdown; BigCountdown starts
            // levelMusic at 'go!'.
            Audio.StopTrack();
        }

        /// <summary>
        /// Mode text is compared case-insensitively against the enum names. Time sets the time
        /// limit, Stock also sets the lives, and Stamina gives one stock plus staminaAmount; every
        /// mode except Infinite counts timeLeft down, so timeLimit also ends Stock and Stamina
        /// matches.
        /// </summary>
        public Level(string name, bool cpuOnly, string mode, bool coop, int lives, int timeLimit, int staminaAmount, string[] players, CharacterSelectMenu.CharacterPlate[] characterPlates) {
            this.coop = coop;
            CPUOnly = cpuOnly;
            if (mode.ToLower() == GameModes.Infinite.ToString().ToLower()) {
                gameMode = GameModes.Infinite;
            }
            else if (mode.ToLower() == GameModes.Time.ToString().ToLower()) {
                gameMode = GameModes.Time;
                // timeLimit is multiplied by 60: a value of 2 gives 120 seconds on the clock.
                timeLeft = timeLimit * 60;
                startingTimeLimit = timeLimit;
            }
            else if (mode.ToLower() == GameModes.Stock.ToString().ToLower()) {
                gameMode = GameModes.Stock;
                timeLeft = timeLimit * 60;
                startingStock = lives;
            }
            else if (mode.ToLower() == GameModes.Stamina.ToString().ToLower()) {
                gameMode = GameModes.Stamina;
                timeLeft = timeLimit * 60;
                // Stamina players are counted out in Update by HasHadStaminaDepleyed rather than
                // by lives.
                startingStock = 1;
                startingStamina = staminaAmount;
            }
            InitLevel(name, players, characterPlates);
        }

        private void InitLevel(string name, string[] players, CharacterSelectMenu.CharacterPlate[] characterPlates) {
            _Init(name);
            if (!loadLevel(name)) {
                CunnyFightingGame._game.gameHalted = true;
                throw new Exception("Failed to load level.");
            }

            if (!loadPlayers(players, characterPlates)) {
                CunnyFightingGame._game.gameHalted = true;
                throw new Exception("Failed to load players.");
            }
            assetsLoaded = true;
        }

        /// <summary>
        /// Puts the players from the previous match back on the spawn points and switches the level
        /// to a sudden-death mode chosen from the mode passed in: Infinite, Time and Stock variants
        /// give one life at 300 damage, Stamina variants give 30 stamina. It returns true in every
        /// case that doesn't throw.
        /// </summary>
        public bool loadPlayersForSuddenDeath(List<Player> players, GameModes gameMode) {
            Vector2 spawnLocation = Vector2.Zero;
            for (int i = 0; i < players.Count; i++) {
                // Spawn points are reused in turn: with 2 points, players 0, 1 and 2 use keys 0, 1
                // and 0.
                int spawn_index = i % spawnLocations.Count;

                var spawnLocationsFacingValue = true;
                if (!spawnLocations.ContainsKey(spawn_index)) {
                    spawnLocation = Vector2.Zero;
                }
                else {
                    spawnLocation = spawnLocations[spawn_index];
                }
                if (spawnLocationsFacing.ContainsKey(spawn_index)) {
                    spawnLocationsFacingValue = spawnLocationsFacing[spawn_index];
                }

                var suddenDeathPlayer = players[i];
                if (gameMode == GameModes.Infinite || gameMode == GameModes.Time || gameMode == GameModes.Stock
                    || gameMode == GameModes.SuddenDeathStock) {
                    suddenDeathPlayer.InfiniteLives = false;
                    suddenDeathPlayer.LivesLeft = 1;
                    suddenDeathPlayer.Damage = 300;
                    // The level's own gameMode is overwritten here, so the mode passed in decides
                    // the sudden-death type, not the value set by the constructor.
                    this.gameMode = GameModes.SuddenDeathStock;
                }
                else if (gameMode == GameModes.Stamina || gameMode == GameModes.SuddenDeathStamina) {
                    suddenDeathPlayer.HasStamina = true;
                    suddenDeathPlayer.SetStamina(30);
                    this.gameMode = GameModes.SuddenDeathStamina;
                }
                suddenDeathPlayer.respawnPosition = spawnLocation;
                suddenDeathPlayer.MoveToRespawnForSuddenDeath();
                // Players stay frozen until the opening countdown has finished.
                suddenDeathPlayer.LockInput(countDownLeft);

                // When eventType is non-empty, players 1 to eventPlayersAmount get overhead
                // textures 'p2', 'p3' and so on; player 0 keeps its own.
                if (_game.eventType != "") {
                    if (i > 0 && i <= _game.eventPlayersAmount) {
                        suddenDeathPlayer.OverrideOverheadTexture($"p{i + 1}");
                    }
                }

                _entities.Add(suddenDeathPlayer);
            }

            return true;
        }

        /// <summary>
        /// Builds one Player per character name, loads its animation and move data, fills hit and
        /// hurt boxes from cache.json when the image hash still matches, assigns input from the
        /// character plate, and sets lives or stamina from the mode. Returns false only when the
        /// map has no spawn point.
        /// </summary>
        public bool loadPlayers(string[] players, CharacterSelectMenu.CharacterPlate[] characterPlates) {
            Vector2 spawnLocation = Vector2.Zero;
            for (int i = 0; i < players.Length; i++) {

                // Checked inside the loop, so a map without spawn points fails before any player
                // is built.
                if (spawnLocations.Count <= 0) {
                    _monitor.Log($"Error: No spawn locations found in map '{mapname}'", LogLevel.Error);
                    return false;
                }
                int spawn_index = i % spawnLocations.Count;
                // Spawn points are reused in turn when there are more players than points; each
                // player keeps its own character.
                string player = players[i];

                var spawnLocationsFacingValue = true;
                if (!spawnLocations.ContainsKey(spawn_index)) {
                    spawnLocation = Vector2.Zero;
                }
                else {
                    spawnLocation = spawnLocations[spawn_index];
                }
                if (spawnLocationsFacing.ContainsKey(spawn_index)) {
                    spawnLocationsFacingValue = spawnLocationsFacing[spawn_index];
                }

                // Textures are looked up as '<name>', '<name>hitboxes' and '<name>hurtboxes'; a
                // missing key throws KeyNotFoundException out of the constructor.
                var playerEntity = new Player(spawnLocation, new Vector2(0, 0), new Vector2(80, 80),
                    textures[player], textures[player + "hitboxes"], textures[player + "hurtboxes"],
                    this, spawnLocationsFacingValue, true);

                // characterPlates may be null; otherwise it is indexed by i, so it needs at least
                // as many entries as there are players.
                if (characterPlates != null) {
                    playerEntity.playerHudColor = characterPlates[i].GetPrimaryColor();
                    playerEntity.characterPlate = characterPlates[i];
                }

                // Init character
                if (!playerEntity.initCharacterAnimData(player)) {
                    // A character whose animation or move data fails to load is skipped and never
                    // added; later players still use their own i as playerNumber and spawn index.
                    continue;
                }
                if (!playerEntity.initCharacterMoveData(player)) {
                    continue;
                }

                // Init the hitboxes
                string hurtboxFilename = Path.Combine(assetsFolder, "textures", "characters", "" + player + ".hurtbox.png");
                // These paths are only hashed to detect changed images; the boxes themselves are
                // built from the already loaded textures.
                string hitboxFilename = Path.Combine(assetsFolder, "textures", "characters", "" + player + ".hitbox.png");
                string hurtboxKey = "" + player + ".hurtbox";
                string hitboxKey = "" + player + ".hitbox";

                bool updateCache = false;

                //
                // Hitboxes
                string hitboxesHash = DalnoToMinigame.FileToHashString(hitboxFilename);

                // Boxes are rebuilt from the texture when the key is missing, the stored hash
                // differs from the file's, or the stored data fails to parse. Because || stops at
                // the first true test, cache[hitboxKey] is read only after ContainsKey has
                // succeeded.
                if (!cache.ContainsKey(hitboxKey) || !cache[hitboxKey]["md5"].Equals(hitboxesHash) || !playerEntity._InitBoxesFromString(cache[hitboxKey]["data"], true)) {
                    updateCache = true;
                    // Rebuilds the boxes from the '<name>hitboxes' texture; the result is then
                    // serialised and stored under the same key with the new hash, for the next
                    // load.
                    playerEntity._InitHitBoxes(textures[player + "hitboxes"]);

                    // Cache this for fast loading later, but only for the character
                    var hitboxesString = DalnoToMinigame.RectanglesToString(playerEntity.hitboxes);
                    cache[hitboxKey] = new Dictionary<string, string> { { "md5", hitboxesHash }, { "data", hitboxesString } };
                }

                //
                // Hurtboxes
                string hurtboxesHash = DalnoToMinigame.FileToHashString(hurtboxFilename);

                // Same three-step check as for hitboxes, with the hurtbox image and the
                // '<name>.hurtbox' key.
                if (!cache.ContainsKey(hurtboxKey) || !cache[hurtboxKey]["md5"].Equals(hurtboxesHash) || !playerEntity._InitBoxesFromString(cache[hurtboxKey]["data"], false)) {
                    updateCache = true;
                    playerEntity._InitHurtBoxes(textures[player + "hurtboxes"]);

                    // Cache this for fast loading later, but only for the character
                    var hurtboxesString = DalnoToMinigame.RectanglesToString(playerEntity.hurtboxes);
                    cache[hurtboxKey] = new Dictionary<string, string> { { "md5", hurtboxesHash }, { "data", hurtboxesString } };
                }

                // Write to File if needed
                if (updateCache) {
                    // The whole shared cache is written, so entries for other characters are kept;
                    // the file is written once for each player whose boxes needed rebuilding.
                    var cacheJsonString = System.Text.Json.JsonSerializer.Serialize(cache);
                    File.WriteAllText(Path.Combine(assetsFolder, "cache.json"), cacheJsonString);
                }

                // In a CPU-only match every player gets the CPU controller, whatever its plate
                // says.
                if (CPUOnly) {
                    playerEntity.debugName = $"CPU {i}";
                    playerEntity.setCPU(this);
                }
                else {

                    // Defaults to CPU: without a plate only the first player (i == 0) becomes P1,
                    // so a plate-less second player is driven by the CPU.
                    var playerType = CharacterSelectMenu.PlayerType.CPU;
                    if (playerEntity.characterPlate != null) {
                        playerType = playerEntity.characterPlate.GetPlayerType();
                    }
                    else if (i == 0) {
                        playerType = CharacterSelectMenu.PlayerType.P1;
                    }

                    // Each human slot gets its own Input bound to its PlayerSlot; the CPU type, or
                    // any other value, goes through setCPU.
                    switch (playerType) {
                        case CharacterSelectMenu.PlayerType.P1:
                            playerEntity.debugName = "Player 1";
                            playerEntity.SetInput(new Input(menuController: false, PlayerSlot.P1));
                            break;
                        case CharacterSelectMenu.PlayerType.P2:
                            playerEntity.debugName = "Player 2";
                            playerEntity.SetInput(new Input(menuController: false, PlayerSlot.P2));
                            break;
                        case CharacterSelectMenu.PlayerType.P3:
                            playerEntity.debugName = "Player 3";
                            playerEntity.SetInput(new Input(menuController: false, PlayerSlot.P3));
                            break;
                        case CharacterSelectMenu.PlayerType.P4:
                            playerEntity.debugName = "Player 4";
                            playerEntity.SetInput(new Input(menuController: false, PlayerSlot.P4));
                            break;
                        default:
                            playerEntity.debugName = $"CPU {i}";
                            playerEntity.setCPU(this);
                            break;
                    }
                }

                playerEntity.playerNumber = i;
                playerEntity.charactername = player;
                // LivesLeft is always set to startingStock, which stays 99 unless Stock mode set
                // it; Infinite and Time then mark lives as infinite, and Stamina turns stamina on
                // with startingStamina.
                playerEntity.LivesLeft = startingStock;
                if (gameMode == GameModes.Infinite || gameMode == GameModes.Time) {
                    playerEntity.InfiniteLives = true;
                }
                else if (gameMode == GameModes.Stamina) {
                    playerEntity.HasStamina = true;
                    playerEntity.SetStamina(startingStamina);
                }
                playerEntity.LockInput(countDownLeft);

                // Same overhead override as in the sudden-death loader, applied when eventType is
                // non-empty.
                if (_game.eventType != "") {
                    if (i > 0 && i <= _game.eventPlayersAmount) {
                        playerEntity.OverrideOverheadTexture($"p{i + 1}");
                    }
                }

                _entities.Add(playerEntity);
            }

            return true;
        }

        /// <summary>
        /// Reads '&lt;name&gt;.tmx' from mapFolder as a Map, records animated tiles from each
        /// tilesheet's XML, stores each object group by name, sorts layers by name, then turns
        /// objects in the 'Data' group into spawn points, platforms, death zones and spawners.
        /// First-stage errors are rethrown as a new Exception carrying only the message;
        /// second-stage errors are logged with the object being parsed and return false.
        /// </summary>
        public bool loadLevel(string name) {
            mapname = name;

            string mapfilename = Path.Combine(mapFolder, name.ToLower() + ".tmx");

            try {
                map = DalnoToMinigame.LoadAsset<Map>(mapfilename);

                // Create each animated tile 
                foreach (Map.TileSheet tilesheet in map.TileSheets) {
                    string tilesheet_id = tilesheet.Name;
                    var tilesheetFilename = Path.Combine(mapFolder, tilesheet.Filename);
                    // Reset for every sheet, so each tilesheet name maps only to the animations
                    // read from this map's sheet file.
                    animatedTiles[tilesheet_id] = new();

                    XmlDocument doc = new XmlDocument();
                    doc.Load(Path.Combine(_helper.DirectoryPath, tilesheetFilename));

                    XmlNodeList tile_nodes = doc.SelectNodes("/tileset/tile");
                    foreach (XmlNode tile_node in tile_nodes) {
                        string tile_node_id = tile_node.Attributes["id"].Value;
                        // Only a <tile> node with animation frames gets an entry; any other tile
                        // (e.g. properties only) is drawn as itself.
                        if (tile_node.SelectSingleNode("animation/frame") == null)
                            continue;
                        // Keyed by the tile's local id within its sheet, the same value the Map
                        // constructor stores as Tile.TileIndex, which is what DrawMapLayer looks
                        // up.
                        animatedTiles[tilesheet_id][int.Parse(tile_node_id)] = new AnimatedTile(int.Parse(tile_node_id), tilesheet_id);

                        XmlNodeList frame_nodes = tile_node.SelectNodes("animation/frame");
                        if (frame_nodes != null) {
                            foreach (XmlNode frame_node in frame_nodes) {
                                int tile_id = int.Parse(frame_node.Attributes["tileid"].Value);
                                int duration = int.Parse(frame_node.Attributes["duration"].Value);
                                // Frame durations in the XML are milliseconds: 100 becomes 0.1 s.
                                animatedTiles[tilesheet_id][int.Parse(tile_node_id)].AddFrame(duration / 1000.0f, tile_id);
                            }
                        }
                    }

                    // Add the textures in the tilesheet if not in cache
                    if (!textures.ContainsKey(tilesheet.InternalTextureName)) {
                        textures[tilesheet.InternalTextureName] = tilesheet.Texture;
                    }
                }

                // Read the map xml
                XmlDocument mapDoc = new XmlDocument();
                mapDoc.Load(Path.Combine(_helper.DirectoryPath, mapfilename));

                // Each <objectgroup> is stored under its name attribute, and a later group with
                // the same name replaces an earlier one. Only the group named 'Data' is read
                // below; a map without it throws there and the load returns false.
                XmlNodeList objectgroups = mapDoc.SelectNodes("/map/objectgroup");

                foreach (XmlNode objectgroup in objectgroups) {
                    string groupName = objectgroup.Attributes["name"].Value;
                    _mapObjectLayers[groupName] = objectgroup;
                }
            }
            catch (Exception e) {
                throw new Exception(e.Message);
            }

            Vector2 spawnLocation = Vector2.Zero;
            // spawnLocations is replaced on every load, while layers and entities are only
            // appended to their lists.
            spawnLocations = new Dictionary<int, Vector2>();
            string parsingHeader = "";
            try {
                foreach (Map.Layer layer in map.Layers) {
                    // Matching is by substring of the lower-cased name in the order front, behind,
                    // background, so a layer named 'FrontBackground' is drawn in front.
                    if (layer.Name.ToLower().Contains("front")) {
                        _layersFront.Add(layer);
                    }
                    else if (layer.Name.ToLower().Contains("behind")) {
                        _layersBehind.Add(layer);
                    }
                    else if (layer.Name.ToLower().Contains("background")) {
                        _layersBackground.Add(layer);
                    }
                    else {
                        _monitor.Log($"Warning: Map '{map.Name}' layer '{layer.Name}' should have 'Front', 'Behind', or 'Background' in it's name. Defaulting to 'Behind'", LogLevel.Warn);
                        _layersBehind.Add(layer);
                    }
                }

                // Load the NPCs
                string npcJsonFiledata = Path.Join(this.mapFolder, "npcs.json");
                // npcs.json is optional; without it npcDefs stays empty and any NPCSpawn object
                // throws from the lookup, failing the load.
                npcDefs = new Dictionary<string, NPC.NPCDef>();
                if (File.Exists(npcJsonFiledata))
                    npcDefs = NPC.InitNPCDefinition(npcJsonFiledata, mapname);

                // Objects are matched on their exact name and unknown names are ignored.
                // parsingHeader records the current object so the error log can point to it.
                foreach (var obj in GetMapObjects(this._mapObjectLayers["Data"])) {

                    parsingHeader = $"for object at position ({obj.x},{obj.y})";
                    parsingHeader += ", named '" + obj.name + "'";

                    if (obj.name == "SpawnPoint") {
                        // Needs an int Player property and a bool FacingRight property; a missing
                        // one throws from the dictionary and fails the whole load with the log
                        // below. A second spawn point with the same Player number replaces the
                        // first.
                        var playerNumber = obj.properties_i["Player"];
                        spawnLocation = new Vector2(obj.x, obj.y);
                        spawnLocations[playerNumber] = spawnLocation;
                        spawnLocationsFacing[playerNumber] = obj.properties_b["FacingRight"];
                    }
                    else if (obj.name == "Platform") {
                        // Collision-only and invisible; needs the bool properties Passable,
                        // Grabable and Dangerous.
                        _entities.Add(new Platform(
                            new Vector2(obj.x, obj.y),
                            new Vector2(0, 0),
                            new Vector2(obj.width, obj.height),
                            new Rectangle(0, 0, (int)obj.width, (int)obj.height),
                            null,
                            obj.properties_b["Passable"],
                            obj.properties_b["Grabable"],
                            obj.properties_b["Dangerous"]
                        ) { visible = false });
                    }
                    else if (obj.name == "DeathWall") {
                        // Death walls and ceilings are built the same way except for the texture,
                        // then turned into death zones, which Update's collision pass never pushes
                        // players out of.
                        var platform = new Platform(
                            new Vector2(obj.x, obj.y),
                            new Vector2(0, 0),
                            new Vector2(obj.width, obj.height),
                            new Rectangle(0, 0, (int)obj.width, (int)obj.height),
                            null,
                            false,
                            false,
                            false
                        ) { visible = false };

                        platform.MakeDeathZone();
                        // The zone's global hitbox gives the edges used for the camera and
                        // parallax bounds.
                        var platformRect = DalnoToMinigame.GetRectangleGlobal(platform.position, platform.getHitbox());
                        // The bounds start at int.MaxValue and int.MinValue, so the first zone
                        // sets each of them. A map with no death zones keeps those extremes, and
                        // the camera clamp in MoveScreenFromBoundaries then works with them.
                        if (platformRect.Bottom < death_top) death_top = platformRect.Bottom;
                        // Example: a ceiling zone from y -100 to 0 and a floor zone from y 600 to
                        // 700 give death_top 0 and death_bottom 600; side walls work the same way
                        // on x through death_left and death_right.
                        if (platformRect.Top > death_bottom) death_bottom = platformRect.Top;
                        if (platformRect.Left > death_right) death_right = platformRect.Left;
                        if (platformRect.Right < death_left) death_left = platformRect.Right;
                        _entities.Add(platform);
                    }
                    else if (obj.name == "DeathCeiling") {
                        var platform = new Platform(
                            new Vector2(obj.x, obj.y),
                            new Vector2(0, 0),
                            new Vector2(obj.width, obj.height),
                            new Rectangle(0, 0, (int)obj.width, (int)obj.height),
                            textures["ground"],
                            false,
                            false,
                            false
                        ) { visible = false };

                        platform.MakeDeathZone();
                        var platformRect = DalnoToMinigame.GetRectangleGlobal(platform.position, platform.getHitbox());
                        if (platformRect.Bottom < death_top) death_top = platformRect.Bottom;
                        if (platformRect.Top > death_bottom) death_bottom = platformRect.Top;
                        if (platformRect.Left > death_right) death_right = platformRect.Left;
                        if (platformRect.Right < death_left) death_left = platformRect.Right;
                        _entities.Add(platform);
                    }
                    else if (obj.name == "ProjectileSpawn") {
                        // The projectile definition is looked up by the lower-cased map name and
                        // then the object's string Name property; either lookup throws when
                        // missing and fails the load.
                        Projectile.ProjectileDef projectiledef = _game._mapProjectileDefs[this.mapname.ToLower()][obj.properties_s["Name"]];
                        Vector2 spawnerLocation = new Vector2(obj.x, obj.y);
                        bool facingRight = obj.properties_b["FacingRight"];
                        bool offscreenWarning = obj.properties_b["OffscreenWarning"];
                        float randomSpawnMin = obj.properties_f["RandomSpawnMin"];
                        float randomSpawnMax = obj.properties_f["RandomSpawnMax"];

                        // Spawners live outside _entities and are ticked by Update before the
                        // entities on each full pass.
                        EntitySpawner spawner = new(spawnerLocation, projectiledef, randomSpawnMin, randomSpawnMax, facingRight, offscreenWarning);
                        entitySpawners.Add(spawner);
                    }
                    else if (obj.name == "NPCSpawn") {
                        // Needs the string Name, bool FacingRight and OffscreenWarning, and float
                        // RandomSpawnMin and RandomSpawnMax properties; the per-object values are
                        // written onto the object returned by Copy.
                        NPC.NPCDef npcdef = this.npcDefs[obj.properties_s["Name"]].Copy();
                        npcdef.spawnLocation = new Vector2(obj.x, obj.y);
                        npcdef.facingRight = obj.properties_b["FacingRight"];
                        npcdef.offscreenWarning = obj.properties_b["OffscreenWarning"];
                        npcdef.randomSpawnMin = obj.properties_f["RandomSpawnMin"];
                        npcdef.randomSpawnMax = obj.properties_f["RandomSpawnMax"];

                        EntitySpawner spawner = new EntitySpawner(npcdef.spawnLocation, npcdef, npcdef.randomSpawnMin, npcdef.randomSpawnMax, npcdef.facingRight, npcdef.offscreenWarning);
                        entitySpawners.Add(spawner);
                    }
                }
            }
            catch (Exception e) {
                // parsingHeader still names the last object reached, so the log points at the
                // object whose property lookup threw.
                _monitor.Log($"Error in {nameof(loadLevel)}: Failed to load Data layer in map '{this.mapname}', {parsingHeader}. You may have forgetton a property for this object:\n{e}", LogLevel.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// With debugcpustop set, the CPU's held virtual buttons are cleared and its virtual input
        /// still updated, so it stands still instead of keeping a dash held.
        /// </summary>
        private void UpdateCPUInput(Player cpuEntity, float delta_time) {
            if (!_game.debugcpustop)
                cpuEntity.CPUStep(delta_time);
            else {
                // Stop dashing
                cpuEntity.virtualInput.ClearVirtualHeldButtons();
                cpuEntity.virtualInput.Update(delta_time);
            }
        }

        /// <summary>
        /// Restores the damage and lives captured by GameEnd, stops all sound and the track, stops
        /// camera following and hands the results to _game. Sudden-death modes report losers in
        /// order, with players not yet listed added last; other modes report all players with the
        /// mode and noContest flag.
        /// </summary>
        public void EndLevel(bool noContest = false) {
            this.noContest = noContest;
            gameEndActually = true;
            // Relies on both snapshot lists being in GetAllPlayers order with the same players as
            // now; with no snapshot, such as a no-contest quit before the end, the loop does
            // nothing.
            for (int i = 0; i < damagesAtGameEnd.Count; i++) {
                GetAllPlayers()[i].Damage = damagesAtGameEnd[i];
                GetAllPlayers()[i].LivesLeft = livesAtGameEnd[i];
            }

            Audio.StopAllSounds();
            Audio.StopTrack();

            CunnyFightingGame._game.useTargetScreenPosition = false; // Hacky way to stop the camera from following the user

            // gameMode is only a sudden-death value after loadPlayersForSuddenDeath set it.
            if (gameMode == GameModes.SuddenDeathStamina || gameMode == GameModes.SuddenDeathStock) {
                foreach (Player player in this._entities.OfType<Player>().ToList()) {
                    if (!suddenDeathLosersInOrder.Contains(player))
                        suddenDeathLosersInOrder.Add(player);
                }

                CunnyFightingGame._game.EndSuddenDeath(suddenDeathLosersInOrder, mapname);
            }
            else {
                CunnyFightingGame._game.EndLevel(this._entities.OfType<Player>().ToList(), mapname, gameMode, noContest);
            }
        }

        /// <summary>
        /// Ignored once the match has ended. The side is chosen by comparing the hazard's x with
        /// the screen's left edge: anything to the left of it warns on the left, anything else,
        /// even a point on screen, warns on the right.
        /// </summary>
        public void ShowOffscreenWarning(Vector2 dangerPosition) {
            if (this.gameEnd)
                return;
            // offscreenWarningTimer keeps falling after the icon disappears, so the sound replays
            // only once 3 s have passed since the previous warning.
            if (offscreenWarningTimer <= -1.5)
                Audio.PlaySound("offscreen_warning", 0.4f, false);
            var screenPosition = CunnyFightingGame._game.GetScreenPosition();
            if (dangerPosition.X < screenPosition.X)
                offscreenWarningOnRight = false;
            else
                offscreenWarningOnRight = true;

            offscreenWarningTimer = 1.5f; // in seconds
        }

        /// <summary>
        /// Turns each &lt;object&gt; in a group into a MapObject with its id, name, position, size
        /// and typed properties, in document order.
        /// </summary>
        private List<MapObject> GetMapObjects(XmlNode ObjectLayer) {
            List<MapObject> objects = new List<MapObject>();

            string name = "";
            int index = -1;
            float x = 0;
            float y = 0;
            float width = 0;
            float height = 0;
            // Break down into individual objects in the layer
            foreach (XmlNode objectNode in ObjectLayer.SelectNodes("object")) {

                // Only the six known attributes are read and others are ignored. float.Parse uses
                // the current culture, so coordinates such as '12.5' depend on its decimal
                // separator.
                foreach (XmlAttribute objectAttr in objectNode.Attributes) {
                    switch (objectAttr.Name) {
                        case "name":
                            name = objectNode.Attributes["name"].Value;
                            break;

                        case "id":
                            index = int.Parse(objectNode.Attributes["id"].Value);
                            break;

                        case "x":
                            x = float.Parse(objectNode.Attributes["x"].Value);
                            break;

                        case "y":
                            y = float.Parse(objectNode.Attributes["y"].Value);
                            break;

                        case "width":
                            width = float.Parse(objectNode.Attributes["width"].Value);
                            break;

                        case "height":
                            height = float.Parse(objectNode.Attributes["height"].Value);
                            break;
                    }
                }


                MapObject mapobject = new MapObject(index, name, x, y, width, height);

                // Break down into object properties, if any
                foreach (XmlNode propertyNode in objectNode.ChildNodes) {
                    // Properties are read from every child element that has <property> children,
                    // normally the object's <properties> element.
                    foreach (XmlNode property in propertyNode.SelectNodes("property")) {
                        string property_name = property.Attributes["name"].Value;
                        // A property without a type attribute is a string; int, float and bool go
                        // to their own dictionaries, so loadLevel must read each property from the
                        // dictionary matching its declared type. A RandomSpawnMin saved as int
                        // lands in properties_i, and the lookup in properties_f then throws.
                        string property_type = property.Attributes["type"]?.Value ?? "string";
                        string property_value = property.Attributes["value"].Value;

                        // Add the property type from the tiledfile
                        switch (property_type) {
                            case "int":
                                mapobject.AddProperty(property_name, Int32.Parse(property_value));
                                break;
                            case "float":
                                mapobject.AddProperty(property_name, float.Parse(property_value));
                                break;
                            case "bool":
                                mapobject.AddProperty(property_name, bool.Parse(property_value));
                                break;
                            default:
                                mapobject.AddProperty(property_name, property_value);
                                break;
                        }
                    }
                }
                objects.Add(mapobject);
            }

            return objects;
        }
        /// <summary>
        /// Places an off-screen indicator on the screen border in the direction of the item and
        /// reports the border region. The item is clamped into the screen bounds, a ray from the
        /// screen centre is scaled to the nearest edge, and the icon is pulled offsetFromEdge
        /// inside it. directionType runs clockwise from the top: 0 top, 1 top-right, 2 right, 3
        /// bottom-right, 4 bottom, 5 bottom-left, 6 left, 7 top-left; a centred item returns (0, 0)
        /// with type 0.
        /// </summary>
        public Vector2 GetOffscreenIndicatorPosition(Vector2 centerOfItem, float offsetFromEdge, out int directionType) {
            directionType = 0;
            // Get the Vector2 position for drawing the "offscreen_indicator" on the screen

            // Yes I know I can just use a method like "Vector2.Transform" but I wanted to try this

            Vector2 screenCenter = CunnyFightingGame._game.GetCenterOfScreen();
            var dangerRect = CunnyFightingGame._game.GetScreenBounds();
            // Clamping first keeps the centre-to-item vector short; only its direction matters for
            // the edge point computed below.
            if (centerOfItem.X < dangerRect.Left) {
                centerOfItem.X = dangerRect.Left;
            }
            else if (centerOfItem.X > dangerRect.Right) {
                centerOfItem.X = dangerRect.Right;
            }

            if (centerOfItem.Y < dangerRect.Top) {
                centerOfItem.Y = dangerRect.Top;
            }
            else if (centerOfItem.Y > dangerRect.Bottom) {
                centerOfItem.Y = dangerRect.Bottom;
            }

            // Handle edge cases
            if (centerOfItem.X == screenCenter.X && screenCenter.Y == centerOfItem.Y) {
                // Item is exactly in the middle
                return Vector2.Zero;
            }

            // Calc the angle from center of the screen to the item
            Vector2 directionToItem = centerOfItem - screenCenter;
            // Example: an item straight to the right of centre gives angle 0, cos 1 and sin 0; the
            // height term divides by 0 and becomes infinity, so Math.Min picks half the width and
            // the point lands on the right edge.
            float directionAngle = (float)Math.Atan2(directionToItem.Y, directionToItem.X);

            // Get the screen-scale
            float halfScreenWidth = CunnyFightingGame._game.screenWidth / 2;
            float halfScreenHeight = CunnyFightingGame._game.screenHeight / 2;

            // Get the cosine and sin
            float cos = (float)Math.Cos(directionAngle);
            float sin = (float)Math.Sin(directionAngle);

            // Finds the valid position on the screen
            float scale = Math.Min(halfScreenWidth / Math.Abs(cos), halfScreenHeight / Math.Abs(sin));
            Vector2 iconPosition = screenCenter + scale * new Vector2(cos, sin);

            // Screen-relative pixel coordinates of the edge point, used only to decide whether the
            // icon is near a corner; iconPosition itself stays in world coordinates and is
            // returned as such.
            var iconPositionDrawPosX = (int)Math.Round(iconPosition.X - CunnyFightingGame._game.GetScreenPosition().X);
            var iconPositionDrawPosY = (int)Math.Round(iconPosition.Y - CunnyFightingGame._game.GetScreenPosition().Y);

            // Modify the icon position so it's not behind the HUD
            if (Math.Round(iconPosition.Y) <= dangerRect.Top) {
                // The branches test which edge the ray hit, top first, then left, right and
                // otherwise bottom. In each, the position along that edge is kept offsetFromEdge
                // away from the corners and the other coordinate is set offsetFromEdge inside the
                // edge.
                if (iconPositionDrawPosX <= offsetFromEdge) {
                    directionType = 7;
                }
                else if (iconPositionDrawPosX >= CunnyFightingGame._game.screenWidth - offsetFromEdge) {
                    directionType = 1;
                }
                else {
                    directionType = 0;
                }

                if (Math.Round(iconPosition.X) > dangerRect.Right - Math.Round(offsetFromEdge))
                    iconPosition.X = dangerRect.Right - offsetFromEdge;
                else if (Math.Round(iconPosition.X) < dangerRect.Left + Math.Round(offsetFromEdge))
                    iconPosition.X = dangerRect.Left + offsetFromEdge;

                iconPosition.Y = dangerRect.Top + offsetFromEdge;
            }
            else if (Math.Round(iconPosition.X) <= dangerRect.Left) {
                if (iconPositionDrawPosY < offsetFromEdge) {
                    directionType = 7;
                }
                else if (iconPositionDrawPosY >= CunnyFightingGame._game.screenHeight - offsetFromEdge) {
                    directionType = 5;
                }
                else {
                    directionType = 6;
                }

                if (Math.Round(iconPosition.Y) > dangerRect.Bottom - Math.Round(offsetFromEdge))
                    iconPosition.Y = dangerRect.Bottom - offsetFromEdge;
                else if (Math.Round(iconPosition.Y) < dangerRect.Top + Math.Round(offsetFromEdge))
                    iconPosition.Y = dangerRect.Top + offsetFromEdge;

                iconPosition.X = dangerRect.Left + offsetFromEdge;
            }
            else if (Math.Round(iconPosition.X) >= dangerRect.Right) {
                if (iconPositionDrawPosY <= offsetFromEdge) {
                    directionType = 1;
                }
                else if (iconPositionDrawPosY >= CunnyFightingGame._game.screenHeight - offsetFromEdge) {
                    directionType = 3;
                }
                else {
                    directionType = 2;
                }

                if (Math.Round(iconPosition.Y) > dangerRect.Bottom - Math.Round(offsetFromEdge))
                    iconPosition.Y = dangerRect.Bottom - offsetFromEdge;
                else if (Math.Round(iconPosition.Y) < dangerRect.Top + Math.Round(offsetFromEdge))
                    iconPosition.Y = dangerRect.Top + offsetFromEdge;

                iconPosition.X = dangerRect.Right - offsetFromEdge;
            }
            else {
                if (iconPositionDrawPosX <= offsetFromEdge) {
                    directionType = 5;
                }
                else if (iconPositionDrawPosX >= CunnyFightingGame._game.screenWidth - offsetFromEdge) {
                    directionType = 3;
                }
                else {
                    directionType = 4;
                }

                if (Math.Round(iconPosition.X) > dangerRect.Right - Math.Round(offsetFromEdge))
                    iconPosition.X = dangerRect.Right - offsetFromEdge;
                else if (Math.Round(iconPosition.X) < dangerRect.Left + Math.Round(offsetFromEdge))
                    iconPosition.X = dangerRect.Left + offsetFromEdge;

                iconPosition.Y = dangerRect.Bottom - offsetFromEdge;
            }

            return iconPosition;
        }

        // ################################
        // ~~~~ Fetch Entity Functions ~~~~
        //

        public Player[] GetAllPlayers() {
            // Builds a new array on each call, in _entities order; callers such as GameEnd and
            // DrawUI depend on that order being stable.
            return this._entities.OfType<Player>().ToArray();
        }

        public AnimatedSprite[] GetAllSoundableEntities() {
            // Every AnimatedSprite in _entities; Update drains their queued sound names from this
            // list.
            return _entities.OfType<AnimatedSprite>().ToArray();
        }
        /// <summary>
        /// A player without a character plate is always included. Anyone sharing who's teamIndex is
        /// skipped, who included when it has a plate; who must have a plate whenever any other
        /// player does, or the comparison throws.
        /// </summary>
        public Player[] GetAllPlayersOfDifferentTeam(Player who) {
            var all = new List<Player>();

            foreach (var player in GetAllPlayers()) {
                if (player.characterPlate != null && player.characterPlate.teamIndex == who.characterPlate.teamIndex)
                    continue;

                all.Add(player);
            }
            return all.ToArray();
        }
        public Entity[] GetAllEntities() {
            return _entities.ToArray();
        }
        public NPC[] GetNPCs() {
            return this._entities.OfType<NPC>().ToArray();
        }

        /// <summary>
        /// Draws random players, discarding respawning ones, until a non-respawning one is found,
        /// so each player is tried at most once; returns null when every player is respawning or
        /// there are none.
        /// </summary>
        public Player GetRandomLivingPlayer() {
            var players = this.GetAllPlayers().ToList();
            while (players.Count > 0) {
                int index = Helper.random.Next(players.Count);

                if (players[index].GetState() == Player.PlayerStates.Respawning)
                    players.RemoveAt(index);
                else
                    return players[index];
            }
            return null;
        }

        /// <summary>
        /// Uses Equals, so the result depends on how Player defines equality.
        /// </summary>
        public Player[] GetAllPlayersExcept(Player except) {
            var list = new List<Player>();
            foreach (var player in this._entities.OfType<Player>()) {
                if (player.Equals(except))
                    continue;
                list.Add(player);
            }
            return list.ToArray();
        }

        public Platform[] GetPlatforms() {
            return this._entities.OfType<Platform>().ToArray();
        }

        /// <summary>
        /// Death zones and disabled platforms are left out, leaving only surfaces a player can
        /// stand on.
        /// </summary>
        public Platform[] GetStandablePlatforms() {
            var list = new List<Platform>();
            foreach (var platform in this._entities.OfType<Platform>()) {
                if (platform.IsDeathZone() || !platform.IsEnabled())
                    continue;
                list.Add(platform);
            }
            return list.ToArray();
        }

        public Projectile[] GetProjectiles() {
            return this._entities.OfType<Projectile>().ToArray();
        }

        /// <summary>
        /// A copy, so callers can't add or remove spawners from the level's list.
        /// </summary>
        public EntitySpawner[] GetEntitySpawners() {
            return entitySpawners.ToArray();
        }

        // #####################################
        // ~~~~ Add/Remove Entity Functions ~~~~
        //

        public virtual void AddEntity(Entity entity) {
            // Deferred add: the entity is updated and drawn only once the next full Update has
            // moved it into _entities.
            _newEntities.Add(entity);
        }

        // ###################################
        // ~~~~ Drawing Level/UI Functions ~~~~
        //


        public void DrawMapLayer(SpriteBatch b, Map.Layer maplayer, float parallaxFactor = 0) {
            // Draws the visible tiles of one layer, offset by the layer's parallax factor times
            // the distance between the death-zone centre and the camera centre. A null layer is
            // skipped.
            if (maplayer == null)
                return;


            // Tile positions assume a 16 x 16 grid, while the source rectangle and drawn size come
            // from the sheet's own tile size.
            Point map_tile_size = new Point(16, 16);

            // Starting point of the map in the 2d map array
            Map.Tile[,] map_tiles = maplayer.Tiles;

            // Draw the camera at the center of the map
            var mapCenter = new Vector2((float)((this.death_left + this.death_right) / 2), (float)((this.death_top + this.death_bottom) / 2));
            // Example: death_left 0 and death_right 1000 give a map centre x of 500; with the
            // camera centred at 600 and a factor of 0.1, tiles move 10 px to the right. With no
            // death zones each sum is int.MaxValue + int.MinValue = -1, so the centre is (0, 0).
            var cameraCenter = new Vector2(_game.GetScreenPosition().X + _game.screenWidth / 2f, _game.GetScreenPosition().Y + _game.screenHeight / 2f);
            var mapCameraPosDifference = mapCenter - cameraCenter;

            // Go through all map x* y* positions in the map
            for (int y = 0; y < maplayer.Height; y++) {
                // The grid is indexed [x, y], matching the [column, row] layout built by the Map
                // constructor.
                for (int x = 0; x < maplayer.Width; x++) {
                    // First we need to figure out the tilesheet
                    Map.Tile current_tile = map_tiles[x, y];

                    // Skip blank spaces (which have a nul Tile)
                    if (current_tile == null)
                        continue;

                    // Calculate the draw position based on the parallax factor for our background layers
                    int tilePositionX = (x * map_tile_size.X) - (int)(mapCameraPosDifference.X * parallaxFactor);
                    int tilePositionY = (y * map_tile_size.Y) - (int)(mapCameraPosDifference.Y * parallaxFactor);

                    // Culls tiles lying entirely left of or right of the screen; the test uses the
                    // parallax-shifted position.
                    if (tilePositionX <= _game.GetScreenPosition().X - map_tile_size.X || tilePositionX >= _game.GetScreenPosition().X + _game.screenWidth)
                        continue;

                    // Same culling vertically, one tile height above the screen down to its bottom
                    // edge.
                    if (tilePositionY <= _game.GetScreenPosition().Y - map_tile_size.Y || tilePositionY >= _game.GetScreenPosition().Y + _game.screenHeight)
                        continue;

                    var calculatedPosition = new Vector2(tilePositionX - _game.GetScreenPosition().X,
                                                 tilePositionY - _game.GetScreenPosition().Y);

                    Map.TileSheet tilesheet = current_tile.TileSheet;
                    Texture2D tilesheet_texture = tilesheet.Texture;

                    var tilesheet_offset_index = 0;

                    // An animated tile is swapped for the tile its animation currently shows; the
                    // sheet lookup throws when loadLevel made no entry for this sheet name.
                    if (animatedTiles[tilesheet.Name].ContainsKey(current_tile.TileIndex)) {
                        var currentAnimatedTileId = animatedTiles[tilesheet.Name][current_tile.TileIndex].GetCurrentId();
                        // tilesheet and its texture were read before this swap, so the frame is
                        // drawn from the original sheet at the index of the returned tile.
                        current_tile = map.GetTileFromIdInMap(currentAnimatedTileId);
                    }

                    // Source bounds come from the sheet's grid; the tile is then drawn at
                    // screen-relative coordinates plus the layer's pixel offset, rounded to whole
                    // pixels.
                    var tilesheet_bounds = tilesheet.GetTileImageBounds(current_tile.TileIndex + tilesheet_offset_index);

                    // Draw the current tile to the map
                    b.Draw(tilesheet_texture, new Rectangle((int)Math.Round(calculatedPosition.X + maplayer.OffsetX), (int)Math.Round(calculatedPosition.Y + maplayer.OffsetY), tilesheet_bounds.Width, tilesheet_bounds.Height), tilesheet_bounds, Color.White);
                }
            }
        }

        /// <summary>
        /// Creates a one-shot particle centred on globalPos from the frames registered under the
        /// lower-cased name in _game.particles and the texture of the same name, then adds it to
        /// the level in _level. An unknown name is logged and nothing spawns.
        /// </summary>
        public void SpawnParticle(Entity parent, string name, int resX, int resY, Point globalPos, bool facingRight = true,
        bool drawInFrontOfPlayer = false, Color? color = null, bool drawCentered = false, float? rotation = null, Vector2? rotateAround = null) {
        
            Color _color = Color.White;
            if (color.HasValue) {
                _color = color.Value;
            }
        
            if (!CunnyFightingGame._game.particles.ContainsKey(name.ToLower())) {
                DalnoToMinigame.monitor.Log($"Error in {nameof(SpawnParticle)}: Particle list did not contain key '{name}'", LogLevel.Error);
                return;
            }
        
            // globalPos is the centre: a 32 x 16 particle at (100, 50) starts at (84, 42). With a
            // size of 0 on an axis the offset is 0 there.
            var spawnPos = new Vector2(globalPos.X - resX / 2, globalPos.Y - resY / 2);
            var particle = new Particle(spawnPos, new Vector2(0, 0), new Vector2(resX, resY),
                DalnoToMinigame._game.textures[name.ToLower()], facingRight, parent,
                drawInFrontOfPlayers: drawInFrontOfPlayer, drawCentered: drawCentered, color: _color,
                rotation: rotation, rotateAround: rotateAround, name: name
            );
        
            var anims = CunnyFightingGame._game.particles[name.ToLower()];
            particle.animation.AddAnimation("Default", anims);
            // Not looped, so the particle plays its frames once.
            particle.animation.SetAnimation("Default", loop: false);
        
            // A size below 1 on either axis asks the particle to work out its size after the
            // animation is set.
            if (resX < 1 || resY < 1) {
                particle.InferResolution();
            }
        
            _level.AddEntity(particle);
        }

        // used by stock mode
        public Point GetUIStartPosition(int playerNumber) {
            // Each HUD block sits 100 px right of the previous one: player 0 at (60, 215), player
            // 2 at (260, 215).
            var backDropXPlus = 100;

            var backdropstart = new Point(60 + (backDropXPlus * playerNumber), 215);
            return backdropstart;
        }

        /// <summary>
        /// Draws the timer, then for each player a tinted backdrop, lives, damage or stamina number
        /// and name plate, and finally the flashing off-screen hazard icon. Players are laid out by
        /// their index in GetAllPlayers, not by playerNumber.
        /// </summary>
        public void DrawUI(SpriteBatch b) {

            var containerOffset = new Point(0, 13);
            var livesOffsets = new Point(0, 3);
            var livesIconOffset = new Point(16, 0);
            var nameOffset = new Point(0, 33);

            // The timer is drawn at this screen point in every mode but Infinite, and only after
            // 'go!' and before the end countdown has started.
            var timeOffset = new Point(430, 10);

            // Do time UI first, or stock if that's not present

            if (gameMode != GameModes.Infinite) {
                // time UI
                if (canShowTimerNow && !startedEndGraphic)
                    DrawTimer(b, timeLeft, timeOffset.X, timeOffset.Y);
            }

            // Iterate through all players and draw their UI
            Player[] players = this.GetAllPlayers();
            for (int i = 0; i < players.Length; i++) {

                var backdropstart = GetUIStartPosition(i);

                // Draw each player's backdrop
                var backdrop = textures[players[i].charactername.ToLower() + "backdrop"];
                // The backdrop is tinted with the player's HUD colour at half strength.
                b.Draw(backdrop, new Rectangle((backdropstart + livesIconOffset).X, (backdropstart + livesIconOffset).Y, backdrop.Width, backdrop.Height), players[i].playerHudColor * 0.5f);

                // Draw each player's lives
                var icon = textures[players[i].charactername.ToLower() + "icon"];
                // Players with infinite lives show a single icon and no count.
                if (!players[i].InfiniteLives) {
                    var iconPosition = (backdropstart + livesOffsets).X;
                    var iconPositionY = (backdropstart + livesOffsets).Y;
                    // More than 8 lives show one icon followed by '*' and the number, so 12 lives
                    // draw the icon then '*12'; up to 8 lives draw one icon each with 1 px gaps.
                    if (players[i].LivesLeft > 8) {
                        b.Draw(icon, new Rectangle(iconPosition, iconPositionY, icon.Width, icon.Height), Color.White);
                        iconPositionY += 2;
                        DrawName(b, "*" + players[i].LivesLeft, iconPosition + icon.Width + 1, iconPositionY);
                    }
                    else {
                        for (int l = 0; l < players[i].LivesLeft; l++) {
                            b.Draw(icon, new Rectangle(iconPosition + icon.Width * l, iconPositionY, icon.Width, icon.Height), Color.White);
                            iconPosition += 1;
                        }
                    }
                }
                else {
                    b.Draw(icon, new Rectangle((backdropstart + livesOffsets).X, (backdropstart + livesOffsets).Y, icon.Width, icon.Height), Color.White);
                }

                // Draw the damage
                var containerPosition = new Point((backdropstart + containerOffset).X, (backdropstart + containerOffset).Y);
                // Players not destroyed show their number; those respawning get it without shake.
                // Shake depends on the size of the last hit and how recently it landed: under 8
                // damage jitters 0 to 2 px while time_since_last_attacked is above -0.05, 8 to 16
                // jitters 0 to 7 px above -0.12, and 17 or more jitters 0 to 19 px above -0.35.
                if (!players[i].IsDestroyed() && !(players[i].GetState() == Player.PlayerStates.Respawning)) {
                    // Make the damage shake if the player wasn't hit in a while and has a high attack to let people know it might be attackable
                    var damage_shake_override = 0;
                    // 13 hits at slowness 8
                    if (players[i].last_attacked_damage_amount < 8 && players[i].time_since_last_attacked > -0.05) {
                        damage_shake_override = 3;
                    }
                    // 7 hits at slowness 8
                    else if (players[i].last_attacked_damage_amount >= 8 && players[i].last_attacked_damage_amount < 17 && players[i].time_since_last_attacked > -0.12) {
                        damage_shake_override = 8;
                    }
                    // 2 hits at slowness 8
                    else if (players[i].last_attacked_damage_amount >= 17 && players[i].time_since_last_attacked > -0.35) {
                        damage_shake_override = 20;
                    }

                    // The last flag switches the number to stamina display, which only plain
                    // Stamina mode uses.
                    DrawDamageFont(b, players[i].GetDamage(), containerPosition.X, containerPosition.Y, players[i].number1Offset, players[i].number2Offset, players[i].number3Offset, players[i].number4Offset, this.gameMode == GameModes.Stamina, damage_shake_override);
                }
                else if (!players[i].IsDestroyed()) {
                    DrawDamageFont(b, players[i].GetDamage(), containerPosition.X, containerPosition.Y, players[i].number1Offset, players[i].number2Offset, players[i].number3Offset, players[i].number4Offset, this.gameMode == GameModes.Stamina);
                }

                // Now the name
                var namePosition = new Point((backdropstart + nameOffset).X, (backdropstart + nameOffset).Y);
                b.Draw(textures["ui_nameplate"], new Rectangle(namePosition.X, namePosition.Y, textures["ui_nameplate"].Width, textures["ui_nameplate"].Height), Color.White);
                // Human players show debugName, such as 'Player 1'; CPUs show their character
                // name.
                if (!players[i].IsCPU()) {
                    DrawName(b, players[i].debugName, namePosition.X + 2, namePosition.Y + 1);
                }
                else {
                    DrawName(b, players[i].charactername, namePosition.X + 2, namePosition.Y + 1);
                }
            }

            // Draw the offscreen indicator
            if (this.offscreenWarningTimer > 0) {
                Texture2D texture = _game.textures["hazardincoming"];
                var iconWidth = texture.Width / 2;
                // The texture holds two frames side by side, and the frame changes every 0.5 s of
                // the timer: at 1.2 s, (int)2.4 % 2 = 0, and at 0.7 s, (int)1.4 % 2 = 1.
                int flashingType = (int)(this.offscreenWarningTimer / 0.5f) % 2;
                var spacingToSide = 20;
                Vector2 position = new (spacingToSide, _game.screenHeight / 2);
                SpriteEffects spriteEffects = SpriteEffects.FlipHorizontally;
                // The right-hand icon is drawn unflipped and inset by spacingToSide plus the frame
                // width; the left-hand icon is the same frame mirrored.
                if (this.offscreenWarningOnRight) {
                    spriteEffects = SpriteEffects.None;
                    position = new (_game.screenWidth - spacingToSide - iconWidth, _game.screenHeight / 2);
                }

                b.Draw(texture, new Rectangle((int)position.X, (int)position.Y, iconWidth, texture.Height), new Rectangle(iconWidth * flashingType, 0, iconWidth, texture.Height), Color.White, 0, Vector2.Zero, spriteEffects, 0);
            }
        }

        public void ShowTimer() {
            // Sudden-death modes never show the timer, and Update never counts their time down.
            if (gameMode != GameModes.Infinite && gameMode != GameModes.SuddenDeathStamina && gameMode != GameModes.SuddenDeathStock)
                this.canShowTimerNow = true;
        }

        public void DrawName(SpriteBatch b, string name, int startx, int starty, float alpha = 1.0f) {
            // Text is drawn from one 'ui_name_<char>' texture per upper-cased character; names
            // over 8 characters are cut to 8 plus '...', so 'ABCDEFGHIJ' becomes 'ABCDEFGH...'.
            var processedName = name.ToUpper();
            if (processedName.Length > 8) {
                processedName = processedName.Substring(0, 8) + "...";
            }

            foreach (var letter in processedName) {
                var textureId = "ui_name_" + letter.ToString();
                // A space advances 1 px; a character without a texture is skipped without
                // advancing.
                if (letter == ' ') {
                    startx += 1;
                    continue;
                }
                else if (textures.TryGetValue(textureId, out var texture)) {
                    b.Draw(texture, new Rectangle(startx, starty, texture.Width, texture.Height), Color.White * alpha);
                    startx += texture.Width + 1;
                }
            }
        }

        public void DrawTimer(SpriteBatch b, float timeLeft, int startx, int starty) {
            // +1 to look cooler
            var addition = 1;
            // One second is added before formatting: 59.4 s becomes 60.4 and shows 1:00, and 0
            // shows 0:01.
            timeLeft += addition;
            var minutes = (int)(timeLeft / 60);

            var seconds = (int)(timeLeft % 60);
            // Minutes are not padded and seconds always have two digits.
            var timerText = $"{minutes:0}:{seconds:00}";

            foreach (var letter in timerText) {
                var textureId = "timer_small_" + letter.ToString();
                if (letter == ':') {
                    textureId = "timer_small_colon";
                }

                // ':' maps to 'timer_small_colon'; drawing stops at the first character without a
                // texture after logging a warning.
                if (textures.TryGetValue(textureId, out var texture)) {
                    int w = texture.Width;
                    int h = texture.Height;
                    Color color = Color.White;
                    b.Draw(texture, new Rectangle(startx, starty, w, h), color);
                    startx += w;
                }
                else {
                    _monitor.Log($"Error in {nameof(DrawDamageFont)}: Failed to draw character '{letter}'.", LogLevel.Warn);
                    break;
                }
            }
        }

        // Only works with 0-999
        public void DrawDamageFont(SpriteBatch b, int damage, int startx, int starty, Point offset1, Point offset2, Point offset3, Point offset4, bool stamina = false, int shakingAmount = 0) {
            // Values above 999 are clamped, so the string holds at most three digits plus the
            // suffix, which is '%' for damage or 'h' for stamina.
            if (damage > 999)
                damage = 999;

            var damageString = damage.ToString();
            if (stamina) {
                damageString = damageString + "h"; // h is the heart symbol
            }
            else {
                damageString = damageString + "%";
            }
            int iteration = 0;
            foreach (var letter in damageString) {

                // The first four characters each get their own offset point from the player; any
                // later ones would use offset1.
                Point numberOffset = offset1;
                if (iteration == 1)
                    numberOffset = offset2;
                else if (iteration == 2)
                    numberOffset = offset3;
                else if (iteration == 3)
                    numberOffset = offset4;

                if (textures.TryGetValue("damage_big_" + letter.ToString(), out var texture)) {
                    // Each character is drawn from 'damage_big_<char>', and '0' and '8' start 1 px
                    // further right.
                    switch (letter) {
                        case '0':
                            startx += 1;
                            break;
                        case '8':
                            startx += 1; // idk why but this texture is 1 pixel to the left
                            break;
                    }
                    int w = texture.Width;
                    int h = texture.Height;

                    Color color = Color.White; // Darkens it the more damage it has
                    // From 55 damage up, green and blue drop by 1 per point and red by 1 per 1.5
                    // points, with the drop capped at 220: 100 damage is 45 over and gives (225,
                    // 210, 210).
                    if (this.gameMode != GameModes.Stamina) {

                        var damageMinStartDarkening = 55;
                        var damageMaxDarkening = 220;
                        if (damage >= damageMinStartDarkening) {
                            var damageDarkening = damage - damageMinStartDarkening;
                            if (damageDarkening > damageMaxDarkening)
                                damageDarkening = damageMaxDarkening;
                            color = new Color((byte)(255 - (int)(damageDarkening / 1.5f)), (byte)(255 - damageDarkening), (byte)(255 - damageDarkening));
                        }
                    }
                    else {
                        // Stamina darkens as it runs out: full startingStamina gives no darkening,
                        // and 50 of 100 gives a drop of 110, so (182, 145, 145).
                        var damageMaxDarkening = 220;
                        var percentFull = (float)damage / (float)this.startingStamina;
                        var damageDarkening = damageMaxDarkening - (int)Math.Round(damageMaxDarkening * percentFull);
                        color = new Color((byte)(255 - (int)(damageDarkening / 1.5f)), (byte)(255 - damageDarkening), (byte)(255 - damageDarkening));
                    }

                    // Next(0, 0) returns 0, so unshaken digits stay put; a shake of 8 moves each
                    // digit by 0 to 7 px on each axis.
                    b.Draw(texture, new Rectangle(startx + (rnd.Next(0, shakingAmount)) + numberOffset.X, starty + (rnd.Next(0, shakingAmount)) + numberOffset.Y, w, h), color);
                    // Characters overlap by 3 px, with '5' and '7' packed a further 1 px and 3 px
                    // closer to the next character.
                    startx += w - 3;
                    switch (letter) {
                        case '5':
                            startx -= 1;
                            break;
                        case '7':
                            startx -= 3;
                            break;
                    }
                }
                else {
                    _monitor.Log($"Error in {nameof(DrawDamageFont)}: Failed to draw character '{letter}'.", LogLevel.Warn);
                    break;
                }

                iteration++;
            }
        }

        // #######################################
        // ~~~~ Misc. Display/Update Functions ~~~~
        //

        public void GameEnd() {
            // Runs once per match: later calls return at once, so the damage and lives snapshot
            // reflects the moment the end was first detected.
            if (gameEnd)
                return;
            gameEnd = true;
            foreach (var player in this.GetAllPlayers()) {
                damagesAtGameEnd.Add(player.Damage);
                livesAtGameEnd.Add(player.LivesLeft);
            }
        }

        public void addScorePlusMinusDisplay(Player player, bool plus) {
            // Places a +1 or -1 HUD item 5 px right of and 10 px above the player's HUD block,
            // using playerNumber for the slot.
            var startPos = this.GetUIStartPosition(player.playerNumber);
            var iconOffset = new Point(5, -10);
            var drawPos = startPos + iconOffset;
            var display = new ScorePlusOrMinusDisplay(drawPos, plus);
            this.AddEntity(display);
        }

        /// <summary>
        /// All three helpers walk a copy of _entities and skip null entries.
        /// </summary>
        private void StopAllEntitySounds() {
            foreach (var entity in this.GetAllEntities()) {
                if (entity != null)
                    entity.StopAllSoundCues();
            }
        }

        private void PauseAllEntitySounds() {
            foreach (var entity in this.GetAllEntities()) {
                if (entity != null)
                    entity.PauseAllSoundCues();
            }
        }

        private void ResumeAllEntitySounds() {
            foreach (var entity in this.GetAllEntities()) {
                if (entity != null)
                    entity.ResumeAllSoundCues();
            }
        }

        /// <summary>
        /// Toggles pause for the given player, or for omniInput when null. Tutorial and
        /// 'beebzmatch' events never pause; sudden death, and in modes other than Infinite the
        /// period before the timer appears or after the end starts, force the pause off. Pausing
        /// saves the camera, stops camera following and pauses entity sounds; unpausing restores
        /// all three.
        /// </summary>
        private void PauseGame(Player pauser) {
            if (CunnyFightingGame._game.eventType == "tutorial")
                return;
            if (CunnyFightingGame._game.eventType == "beebzmatch")
                return;
            if (this.gameMode == GameModes.SuddenDeathStock || this.gameMode == GameModes.SuddenDeathStamina) {
                this.gamePaused = false;
                return;
            }
            // In Infinite, pausing works at any time, even during the opening countdown.
            if (this.gameMode != GameModes.Infinite && (this.gameEnd || this.startedEndGraphic || !this.canShowTimerNow)) {
                this.gamePaused = false;
                return;
            }
            _monitor.Log("PAUSED", LogLevel.Trace);
            // The same call both pauses and unpauses; Update calls it again when the pausing
            // player presses pause.
            gamePaused = !gamePaused;
            if (gamePaused) {
                screenPosB4Pause = _game.GetScreenPosition();
                CunnyFightingGame._game.useTargetScreenPosition = false;
                this.PauseAllEntitySounds();
                Audio.PlaySound("pause", 1f);
            }
            else {
                _game.SetScreenPosition(screenPosB4Pause);
                CunnyFightingGame._game.useTargetScreenPosition = true;
                this.ResumeAllEntitySounds();
            }
            // The pauser's input becomes the only input read while paused, so only that player can
            // pan, quit or unpause.
            pausingPlayer = pauser;
            if (pauser == null)
                pausingInput = DalnoToMinigame._game.omniInput;
            else
                pausingInput = pauser.GetInputSource();
        }

        public void KillEveryone() {
            foreach (var player in this.GetAllPlayers()) {
                player.Damage = 555;
            }
        }

        /// <summary>
        /// Per-frame step. When paused, only the pause camera, unpause and quit work. Otherwise it
        /// ticks the timer, CPUs, end-of-match checks, spawners, entities, animated tiles,
        /// collisions, positional sound and the camera, in that order.
        /// </summary>
        public void Update(float time) {
            if (CunnyFightingGame._game.gameHalted)
                return;
            // && binds tighter than ||, so this skips while the load task is unfinished or until a
            // constructor sets assetsLoaded.
            if (assetLoadingTask != null && !assetLoadingTask.IsCompleted || !assetsLoaded)
                return;
            if (_level == null)
                return;


            if (this.gamePaused) {
                CunnyFightingGame._game.useTargetScreenPosition = false;
                foreach (var player in this._entities.OfType<Player>()) {
                    // Each paused frame records players who are respawning or have run out of
                    // stamina, once each, in the order first seen.
                    if ((player.HasStamina && player.HasHadStaminaDepleyed) || player.GetState() == Player.PlayerStates.Respawning) {
                        if (!suddenDeathLosersInOrder.Contains(player))
                            suddenDeathLosersInOrder.Add(player);
                    }
                }
                // omniInput is left out of this update.
                if (!pausingInput.Equals(CunnyFightingGame._game.omniInput))
                    pausingInput.Update(time);

                // Pan speed starts at 2 px per frame and grows by 0.2 per held frame; the cap to 5
                // is applied after this frame's speed is taken, so the speed tops out at 7.2 px
                // per frame.
                var move_camera = 2.0f + pauseMoveAccel;
                var accelPerSec = 0.2f;

                if (this.pauseMoveAccel > 5.0)
                    pauseMoveAccel = 5.0f;



                var screenPos = _game.GetScreenPosition();
                // Unpause comes from the pausing player's IsPausing, or for a player-less pause
                // from Start or Escape on omniInput. Otherwise only one direction is applied per
                // frame, checked up, down, left, then right.
                if ((this.pausingPlayer != null && this.pausingPlayer.IsPausing()) || (this.pausingPlayer == null && (this.pausingInput.JustPressedOneOfThese(new MinigameButtons[] { MinigameButtons.Start }) || pausingInput.justPressedKeys.Contains(Microsoft.Xna.Framework.Input.Keys.Escape)))) {
                    PauseGame(this.pausingPlayer);
                }
                // Move the screen up
                else if (pausingInput.pressed.Contains(MinigameButtons.Up)) {
                    pauseMoveAccel += accelPerSec;
                    screenPos.Y -= move_camera;
                }
                else if (pausingInput.pressed.Contains(MinigameButtons.Down)) {
                    pauseMoveAccel += accelPerSec;
                    screenPos.Y += move_camera;
                }
                else if (pausingInput.pressed.Contains(MinigameButtons.Left)) {
                    pauseMoveAccel += accelPerSec;
                    screenPos.X -= move_camera;
                }
                else if (pausingInput.pressed.Contains(MinigameButtons.Right)) {
                    pauseMoveAccel += accelPerSec;
                    screenPos.X += move_camera;
                }
                else if (
                    CunnyFightingGame._game.eventType == "" &&
                    pausingInput.pressed.Contains(MinigameButtons.A) &&
                    pausingInput.pressed.Contains(MinigameButtons.B) &&
                    pausingInput.pressed.Contains(MinigameButtons.Z)
                    ) {
                    // Holding A, B and Z together while paused quits the match with no contest,
                    // except when eventType is non-empty.
                    EndLevel(noContest: true);
                }
                else {
                    pauseMoveAccel = 0;
                }

                _game.SetScreenPosition(screenPos);
                // Outside debug mode the pan is kept inside the death-zone borders.
                if (!_game.debug)
                    this.MoveScreenFromBoundaries();

                // Move through the particles faster if visible
                foreach (var particle in this._entities.OfType<Particle>()) {
                    // Particles whose name contains 'eliminated' are moved by the camera's change
                    // this frame, so they stay at the same place on screen while the camera moves.
                    if (particle.name.ToLower().Contains("eliminated")) {
                        particle.position.X += _game.GetScreenPosition().X - _game.GetPrevScreenPosition().X;
                        particle.position.Y += _game.GetScreenPosition().Y - _game.GetPrevScreenPosition().Y;
                        DalnoToMinigame.monitor.Log((_game.GetScreenPosition() - _game.GetPrevScreenPosition()).ToString(), LogLevel.Trace);
                    }
                }

            }
            else {
                // Detect how much damage players have for the tutorial
                if (this.needEnoughDamageDialogue && CunnyFightingGame._game.eventType == "tutorial") {
                    // In the tutorial, a CPU above 50 damage starts the enough-damage dialogue,
                    // and the flag then stops further checks.
                    foreach (var player in this.GetAllPlayers()) {
                        if (player.IsCPU() && player.Damage > 50) {
                            CunnyFightingGame._game.characterSpeak("fighting_game_tutorial.enough_damage", (int v) => {
                                CunnyFightingGame._game.DoneSpeakingEnoughDamage(v);
                            });
                            this.needEnoughDamageDialogue = false;
                        }
                    }
                }

                // The clock runs only in Time, Stock and Stamina, after 'go!'. At 5 s left the end
                // countdown is added once; at 0 the time is clamped and GameEnd records the
                // results.
                if (gameMode != GameModes.Infinite && gameMode != GameModes.SuddenDeathStamina && gameMode != GameModes.SuddenDeathStock && this.canShowTimerNow) {
                    timeLeft -= time;

                    if (!startedEndGraphic && timeLeft <= 5) {
                        startedEndGraphic = true;
                        AddEntity(new BigCountdown(startEndGraphicPosition, false));
                    }

                    if (timeLeft <= 0) {
                        timeLeft = 0;
                        GameEnd();
                    }
                }

                // Figure out if any one player is remaining
                offscreenWarningTimer -= time;
                // Counts players still in: everyone in Infinite and Time, players whose stamina
                // hasn't run out in stamina modes, and players with lives left in stock modes.
                var playable = 0;
                foreach (var player in this._entities.OfType<Player>()) {
                    // Non-respawning CPUs pick their inputs here, before the entity update; every
                    // other player has its virtual held buttons cleared.
                    if (player.IsCPU() && !(player.GetState() == Player.PlayerStates.Respawning)) {
                        UpdateCPUInput(player, time);
                    }
                    else {
                        player.virtualInput.ClearVirtualHeldButtons();
                    }

                    if (gameMode == GameModes.Infinite || gameMode == GameModes.Time) {
                        playable += 1;
                        continue;
                    }
                    else if ((gameMode == GameModes.Stamina || gameMode == GameModes.SuddenDeathStamina) && !player.HasHadStaminaDepleyed) {
                        playable += 1;
                        continue;
                    }
                    else if ((gameMode == GameModes.Stock || gameMode == GameModes.SuddenDeathStock) && player.LivesLeft > 0) {
                        playable += 1;
                        continue;
                    }
                }

                // In CPU-only matches no player can pause, so Start or Escape on the shared input
                // pauses with no player attached.
                if (!this.gamePaused && this.CPUOnly && (DalnoToMinigame._game.omniInput.JustPressedOneOfThese(new MinigameButtons[] { MinigameButtons.Start }) || DalnoToMinigame._game.omniInput.justPressedKeys.Contains(Microsoft.Xna.Framework.Input.Keys.Escape))) {
                    PauseGame(null);
                }


                // End the game if only one player is left
                if (this.gameEnd || !this.MultiplePlayersOrTeamsLeft(playable)) {
                    // Reached when GameEnd already ran or fewer than two sides remain. Slow motion
                    // starts, the 'game!' graphic and sound are added once, and after
                    // gameEndCounter's 6 s EndLevel runs; when time ran out, startedEndGraphic is
                    // already set by the end countdown, so 'game!' is not added.
                    this.slowDownFactor = -5;
                    if (!this.startedEndGraphic) {
                        this.startedEndGraphic = true;
                        AddEntity(new BigGame(new Point(78, 56)));
                        Audio.PlaySound("cooked", 0.55f);
                        Audio.StopTrack();
                    }

                    // Calls after the first return at once, so the snapshot is taken only on the
                    // first frame of the end.
                    this.GameEnd();
                    gameEndCounter -= time;
                    if (gameEndCounter <= 0) {
                        EndLevel(noContest: false);
                        return;
                    }
                }


                // Update entities

                if (slowDownFactor < 0 && slowDownLeft != 0) { // The current gameEndCounter would be 0 because of MinusHud
                    // On skipped slow-motion frames only HudItem entities update; spawners, other
                    // entities, animated tiles, collisions, sounds and the camera wait for the
                    // next full frame.
                    slowDownLeft = slowDownLeft + 1;
                    foreach (var entity in this._entities.OfType<HudItem>()) {
                        entity.Update(time);
                    }
                }
                else {
                    // A full frame resets the skip count to slowDownFactor, which is 0 during
                    // normal play, so every frame is then full.
                    slowDownLeft = slowDownFactor;

                    // Spawn missiles, etc
                    foreach (var entitySpawner in this.entitySpawners) {
                        // Spawners tick before the entity pass, so anything they spawn waits in
                        // _newEntities until the new-entity step below.
                        entitySpawner.Update(time);
                    }

                    // Update entities
                    foreach (var entity in this._entities) {
                        // Existing entities update first; the queued ones are then appended to
                        // _entities and given one update this frame before the queue is cleared.
                        entity.Update(time);
                    }
                    foreach (var newentity in this._newEntities) {
                        this._entities.Add(newentity);
                        newentity.Update(time);
                    }
                    _newEntities.Clear();



                    // Removal walks backward so RemoveAt doesn't shift entries not yet checked.
                    for (var i = this._entities.Count - 1; i >= 0; i--) {
                        if (this._entities[i].IsDestroyed()) {
                            this._entities.RemoveAt(i);
                        }
                    }

                    // Do animated tiles
                    foreach (var tilesheet_key in animatedTiles) {
                        // Animated tile clocks advance only on full frames, so map animations also
                        // slow down at the end.
                        foreach (var anim_tiles_key in animatedTiles[tilesheet_key.Key]) {
                            anim_tiles_key.Value.Update(time);
                        }
                    }



                    // Camera targets: firstPlayerPosition ends as the last visible human in play
                    // and secondPlayerPosition as the last other visible player; (0, 0) means no
                    // such player was found.
                    var firstPlayerPosition = Vector2.Zero;
                    var secondPlayerPosition = Vector2.Zero;

                    // Check for overlaps and other things that the entity can collide with
                    foreach (var player_entity in this._entities.OfType<Player>()) {
                        // Check platforms for tile/player collisions
                        var prev_collider = player_entity.GetColliderGlobalPrev();
                        // The previous-frame colliders of player and platform are passed to
                        // Collide along with the current ones, so it can tell which side the
                        // contact came from.
                        var collider = player_entity.GetColliderGlobal();

                        // This is how the ground is checked.
                        // Just check if there's a collider directly below the player entity
                        Rectangle groundCollider = new Rectangle(collider.X, collider.Bottom, collider.Width, 1);
                        // A 5 x 5 box at the collider's centre; a grabbable platform's ledge on
                        // the side the player faces is grabbed when this box overlaps it.
                        Rectangle ledgeGrabCheck = DalnoToMinigame.GetRectangleAtCenter(collider.Center, 5, 5);




                        // ground is the last platform overlapping the 1 px strip under the player,
                        // death zones included. parsedPlatforms marks any contact; with none, the
                        // list of platforms being passed through is cleared.
                        Platform ground = null;
                        bool parsedPlatforms = false;
                        foreach (var terrain in this._entities.OfType<Platform>()) {
                            var terrainCollider = terrain.GetHitboxGlobal();
                            var prev_terrainCollider = terrain.GetPrevHitboxGlobal();

                            // Death zones are counted as contact but never push the player out.
                            if (collider.Intersects(terrainCollider)) {
                                if (!terrain.IsDeathZone())
                                    player_entity.Collide(terrain, collider, terrainCollider, prev_collider, prev_terrainCollider);

                                parsedPlatforms = true;
                            }

                            if (groundCollider.Intersects(terrainCollider)) {
                                parsedPlatforms = true;
                                ground = terrain;
                            }


                            if (terrain.IsGrabbable() && player_entity.FacingRight() && ledgeGrabCheck.Intersects(terrain.GetGlobalLeftLedge())) {
                                player_entity.GrabLedge(terrain, true);
                            }
                            else if (terrain.IsGrabbable() && player_entity.FacingLeft() && ledgeGrabCheck.Intersects(terrain.GetGlobalRightLedge())) {
                                player_entity.GrabLedge(terrain, false);
                            }
                        }
                        // With nothing directly underneath, the player is asked to start falling.
                        if (ground == null) {
                            player_entity.FallIfNeeded();
                        }

                        if (!parsedPlatforms)
                            player_entity.passingThroughPlatforms.Clear();

                        // Handle getting attacked and dealing damage
                            {
                                // Attacker hurtbox
                                if (!player_entity.getHurtbox().IsEmpty) { // Not everything has a hurtbox

                                    // Attack checks use the attacker's hurtbox against every other
                                    // player's hitbox; an empty hurtbox skips the check entirely.
                                    var atkHurtbox = DalnoToMinigame.GetSpriteHurtboxGlobal(player_entity);

                                    // Loop through all of the players
                                    foreach (var victim_player_entity in this._entities.OfType<Player>()) {
                                        var victimHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(victim_player_entity);

                                        // Haha that guy gets hurt lmao ( ._.)
                                        if (!victim_player_entity.Equals(player_entity) && atkHurtbox.Intersects(victimHitbox)) {
                                            // DidHurting runs only when GetHurtBy reports that the
                                            // hit landed.
                                            if (victim_player_entity.GetHurtBy(player_entity)) {
                                                player_entity.DidHurting();
                                            }
                                        }
                                    }
                                }

                                // A human counts only when visible and neither respawning nor
                                // arriving on the respawn platform; any other visible player, CPUs
                                // or humans in those states, fills the second target. Each target
                                // is the horizontal centre, half a sprite height above position.Y.
                                if (!player_entity.IsCPU() && player_entity.visible && player_entity.GetState() != Player.PlayerStates.Respawning && player_entity.GetState() != Player.PlayerStates.ArriveOnRespawnPlatform) {
                                    firstPlayerPosition.X = player_entity.position.X + player_entity.resolution.X / 2;
                                    firstPlayerPosition.Y = player_entity.position.Y - player_entity.resolution.Y / 2;
                                }
                                else if (player_entity.visible) {
                                    secondPlayerPosition.X = player_entity.position.X + player_entity.resolution.X / 2;
                                    secondPlayerPosition.Y = player_entity.position.Y - player_entity.resolution.Y / 2;
                                }

                            }
                    }

                    // Check projectile checks
                    foreach (var atkobj in this._entities.OfType<Projectile>()) {
                        // Projectiles with an empty hurtbox are skipped. They hit every player
                        // except one they are a child of, and every NPC with no ownership check.
                        Rectangle atkHurtbox = DalnoToMinigame.GetSpriteHurtboxGlobal(atkobj);

                        if (atkHurtbox.Width <= 0 || atkHurtbox.Height <= 0) {
                            continue;
                        }

                        foreach (var victimobj in this._entities.OfType<Player>()) {

                            // Skip the player that owns this projectile
                            Rectangle victimHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(victimobj);

                            if (!atkobj.IsChildOf(victimobj) && atkHurtbox.Intersects(victimHitbox))
                                victimobj.GetHurtBy(atkobj);
                        }

                        foreach (var victimobj in this._entities.OfType<NPC>()) {

                            Rectangle victimHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(victimobj);

                            if (atkHurtbox.Intersects(victimHitbox))
                                victimobj.GetHurtBy(atkobj);
                        }

                        // We only use this for grapples
                        if (atkobj.IsGrapple && !atkobj.IsGrapplingSomething || atkobj.DestroyedOnImpact) {
                            // Check for resulting collisions when being grappled in the level.
                            foreach (var platform in this._entities.OfType<Platform>()) {
                                // A free grapple attaches to each overlapping platform that is
                                // neither passable nor a death zone; a destroy-on-impact
                                // projectile that is not a free grapple collides with any
                                // overlapping platform, death zones and passable ones included.
                                if ( atkobj.IsGrapple && !atkobj.IsGrapplingSomething) {
                                    if (platform.IsPassable() || platform.IsDeathZone()) {
                                        continue;
                                    }

                                    var platformHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(platform);

                                    if (platformHitbox.Intersects(atkHurtbox))
                                        atkobj.GrappleEntity(platform);
                                }
                                else if (atkobj.DestroyedOnImpact) {
                                    var platformHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(platform);
                                    if (platformHitbox.Intersects(atkHurtbox)) {
                                        atkobj.Collide(platform, atkHurtbox, platformHitbox);
                                    }
                                }
                            }
                        }
                    }

                    // NPC handling
                    foreach (var npc in this._entities.OfType<NPC>()) {
                        // An NPC's hurtbox against a player's hitbox hurts the player and records
                        // that player on the NPC; the NPC's hitbox against a player's hurtbox
                        // hurts the NPC. Empty boxes skip their check.
                        var hurtbox = DalnoToMinigame.GetSpriteHurtboxGlobal(npc);
                        var npcHitbox = npc.GetHitboxGlobal();

                        foreach (var player in this._entities.OfType<Player>()) {

                            // Check if player hits NPC
                            if (hurtbox.Width > 0 && hurtbox.Height > 0) {
                                var playerHitbox = DalnoToMinigame.GetSpriteHitboxGlobal(player);
                                if (hurtbox.Intersects(playerHitbox)) {
                                    player.GetHurtBy(npc);
                                    npc.RegisterAttackedPlayer(player);
                                }
                            }

                            // Check if NPC gets hurt
                            if (npcHitbox.Width > 0 && npcHitbox.Height > 0) {
                                var playerHurtbox = DalnoToMinigame.GetSpriteHurtboxGlobal(player);
                                if (playerHurtbox.Width > 0 && playerHurtbox.Height > 0 && npcHitbox.Intersects(playerHurtbox)) {
                                    npc.GetHurtBy(player);
                                }
                            }
                        }
                    }

                    // After the end the camera stays where it is and stops following.
                    if (gameEnd) {
                        _game.SetScreenPosition(_game.GetScreenPosition());
                        _game.useTargetScreenPosition = false;
                    }
                    else {
                        // Update the fighting game "camera" (1/3)

                        var center = _game.GetCenterOfScreen();

                        // Queued sounds are played with volume falling linearly with distance from
                        // the screen centre: 0.9 at the centre, 0 at 700 px or more, so 350 px
                        // gives 0.45.
                        float maxDistFromFocus = 700f;
                        /* Move audio source based on distance from 'camera' focus */
                        foreach (var soundingEntity in GetAllSoundableEntities()) {
                            if (soundingEntity == null) continue;

                            // Drains every queued sound name for the entity this frame; each cue
                            // returned is kept on the entity so pausing and resuming can reach it.
                            while (true) {
                                if (!soundingEntity.sounds.TryDequeue(out string soundName))
                                    break; // Exit while loop, and move onto the next sounding entity

                                // Position is taken at the time the sound is played, not when it
                                // was queued.
                                var entityHitbox = soundingEntity.GetHitboxGlobal();
                                Vector2 entityPosition;
                                // An entity with a hitbox is placed by its hitbox's center.
                                // Otherwise its position is used.
                                if (!soundingEntity.GetHitboxGlobal().IsEmpty)
                                    entityPosition = entityHitbox.Center.ToVector2();
                                else
                                    entityPosition = soundingEntity.position;
                                var linearVolume = 1.0f;
                                var entityDist = Vector2.Distance(entityPosition, center);
                                if (entityDist > maxDistFromFocus)
                                    entityDist = maxDistFromFocus;
                                linearVolume = 0.0f + 0.9f * ((maxDistFromFocus - entityDist) / maxDistFromFocus);
                                if (linearVolume > 1.0f)
                                    linearVolume = 1.0f;

                                ICue cue = Audio.PlaySound(soundName, linearVolume, true);
                                if (cue != null)
                                    soundingEntity.soundCues.Add(cue);
                            }
                        }

                        var cameraPos = _game.GetScreenPosition();
                        float screenWidth = _game.screenWidth;
                        float screenHeight = _game.screenHeight;


                        // With both targets set their midpoint is followed. The camera moves only
                        // when the point leaves a box around the screen centre: 16 px either side
                        // horizontally, and vertically between 122 px and 32 px above the centre.
                        if (firstPlayerPosition != Vector2.Zero && secondPlayerPosition != Vector2.Zero) {
                            if ((secondPlayerPosition.X + firstPlayerPosition.X) / 2 > cameraPos.X + screenWidth / 2 + 16) {
                                cameraPos.X = (secondPlayerPosition.X + firstPlayerPosition.X) / 2 - screenWidth / 2 - 16;
                            }
                            if ((secondPlayerPosition.X + firstPlayerPosition.X) / 2 < cameraPos.X + screenWidth / 2 - 16) {
                                cameraPos.X = (secondPlayerPosition.X + firstPlayerPosition.X) / 2 - screenWidth / 2 + 16;
                            }
                            if ((secondPlayerPosition.Y + firstPlayerPosition.Y) / 2 < cameraPos.Y + screenHeight / 2 - (16 * 7 + 10)) {
                                cameraPos.Y = (secondPlayerPosition.Y + firstPlayerPosition.Y) / 2 - screenHeight / 2 + (16 * 7 + 10);
                            }
                            if ((secondPlayerPosition.Y + firstPlayerPosition.Y) / 2 > cameraPos.Y + screenHeight / 2 - 16 * 2) {
                                cameraPos.Y = (secondPlayerPosition.Y + firstPlayerPosition.Y) / 2 - screenHeight / 2 + 16 * 2;
                            }
                        }
                        else if (firstPlayerPosition != Vector2.Zero) {
                            // With one target the same box applies, except that its lower limit is
                            // 16 px above the centre instead of 32.
                            if (firstPlayerPosition.X > cameraPos.X + screenWidth / 2 + 16) {
                                cameraPos.X = firstPlayerPosition.X - screenWidth / 2 - 16;
                            }
                            if (firstPlayerPosition.X < cameraPos.X + screenWidth / 2 - 16) {
                                cameraPos.X = firstPlayerPosition.X - screenWidth / 2 + 16;
                            }
                            if (firstPlayerPosition.Y < cameraPos.Y + screenHeight / 2 - (16 * 7 + 10)) {
                                cameraPos.Y = firstPlayerPosition.Y - screenHeight / 2 + (16 * 7 + 10);
                            }
                            if (firstPlayerPosition.Y > cameraPos.Y + screenHeight / 2 - 16) {
                                cameraPos.Y = firstPlayerPosition.Y - screenHeight / 2 + 16;
                            }
                        }
                        else if (secondPlayerPosition != Vector2.Zero) {
                            if (secondPlayerPosition.X > cameraPos.X + screenWidth / 2 + 16) {
                                cameraPos.X = secondPlayerPosition.X - screenWidth / 2 - 16;
                            }
                            if (secondPlayerPosition.X < cameraPos.X + screenWidth / 2 - 16) {
                                cameraPos.X = secondPlayerPosition.X - screenWidth / 2 + 16;
                            }
                            if (secondPlayerPosition.Y < cameraPos.Y + screenHeight / 2 - (16 * 7 + 10)) {
                                cameraPos.Y = secondPlayerPosition.Y - screenHeight / 2 + (16 * 7 + 10);
                            }
                            if (secondPlayerPosition.Y > cameraPos.Y + screenHeight / 2 - 16) {
                                cameraPos.Y = secondPlayerPosition.Y - screenHeight / 2 + 16;
                            }
                        }




                        // The target is passed to _game, camera following is switched on, and the
                        // result is clamped to the death-zone borders.
                        _game.MoveTowardsScreenPosition(cameraPos);
                        _game.useTargetScreenPosition = true;

                        this.MoveScreenFromBoundaries();

                        // Move through the particles faster if visible
                        foreach (var particle in this._entities.OfType<Particle>()) {
                            // Same screen-fixing of 'eliminated' particles as in the paused
                            // branch, applied after the camera moved this frame.
                            if (particle.name.ToLower().Contains("eliminated")) {
                                particle.position.X += _game.GetScreenPosition().X - _game.GetPrevScreenPosition().X;
                                particle.position.Y += _game.GetScreenPosition().Y - _game.GetPrevScreenPosition().Y;
                                DalnoToMinigame.monitor.Log((_game.GetScreenPosition() - _game.GetPrevScreenPosition()).ToString(), LogLevel.Trace);
                            }
                        }

                        // Check enter button to pause game
                        foreach (var player in this._entities.OfType<Player>()) {
                            // Pause requests are checked last, after this frame's movement and
                            // camera update.
                            if (player.IsPausing()) {
                                PauseGame(player);
                            }
                        }
                    }
                }
            }
        }

        public bool MultiplePlayersOrTeamsLeft(int playersLeft) {
            // False when nobody is left, or when only one is left while _entities still holds more
            // than one player: two players with one out of stock give playable 1 and 2 players, so
            // the match ends. A level holding a single player keeps going with one.
            if (playersLeft == 0 || (playersLeft <= 1 && this._entities.OfType<Player>().Count() > 1)) {
                return false;
            }

            // If it's a team match parse if either team has no players left
            if (coop) {
                // In coop, players still in are counted by team, teamIndex 0 against any other
                // value; Infinite and Time count everyone, and every player needs a character
                // plate here.
                int team1 = 0;
                int team2 = 0;
                foreach (var player in this.GetAllPlayers()) {
                    if (gameMode == GameModes.Stamina || gameMode == GameModes.SuddenDeathStamina) {
                        if (player.HasHadStaminaDepleyed) {
                            continue;
                        }
                    }

                    if (gameMode == GameModes.Stock || gameMode == GameModes.SuddenDeathStock) {
                        if (player.LivesLeft <= 0) {
                            continue;
                        }
                    }

                    if (player.characterPlate.teamIndex == 0)
                        team1 += 1;
                    else
                        team2 += 1;
                }

                if (team1 <= 0 || team2 <= 0) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps the camera 256 px inside the left and right death edges and 128 px inside the top
        /// and bottom ones. The right and bottom limits are applied before the left and top ones,
        /// so the latter win when the arena is too small for both. With death_left 0, death_right
        /// 1200 and a 480 px wide screen, the camera x stays between 256 and 464.
        /// </summary>
        public void MoveScreenFromBoundaries() {
            var pos = _game.GetScreenPosition();
            float width = _game.screenWidth;
            float height = _game.screenHeight;
            int borderX = 256;
            int borderY = 128;
            if (pos.X + width > this.death_right - borderX)
                pos.X = this.death_right - width - borderX;
            if (pos.X < this.death_left + borderX)
                pos.X += this.death_left - pos.X + borderX;
            if (pos.Y < this.death_top + borderY)
                pos.Y = this.death_top + borderY;
            if (pos.Y + height > this.death_bottom - borderY)
                pos.Y = this.death_bottom - height - borderY;

            _game.SetScreenPosition(pos);
        }

        public void Draw(SpriteBatch b) {
            // While halted, only the error text is drawn, in place of the level.
            if (CunnyFightingGame._game.gameHalted) {
                _game.drawText(b, _game.TextFont, $"ERROR RELOADING ASSETS", 10, 50, true, 8, 8, 16);
                _game.drawText(b, _game.TextFont, $"PLEASE FIX ANY ISSUES AND RELOAD (F12)", 10, 62, true, 8, 8, 16);
                _game.drawText(b, _game.TextFont, $"OR RETURN TO DEBUG MENU (F5)", 10, 74, true, 8, 8, 16);
            }
            else {
                if (_level == null)
                    return;

                // Draw the level first
                // Draw background layers
                foreach (var layer in this._layersBackground) {
                    // Draw order: background layers, behind layers, particles not flagged to be in
                    // front, then players with their overhead marker and the remaining entities,
                    // front layers, and finally the HUD or the pause overlay.
                    DrawMapLayer(b, layer, layer.ParallaxFactor);
                }

                // Behind layers
                foreach (var layer in this._layersBehind) {
                    DrawMapLayer(b, layer, layer.ParallaxFactor);
                }

                // Draw entities
                List<Entity> toDrawPass2 = new();
                // Only visible, on-screen entities are drawn.
                foreach (var entity in this._entities) {
                    if (entity.IsVisible() && entity.IsOnScreen()) {
                        // Draw all particles
                        if (entity.GetType() == typeof(Particle) && !((Particle)entity).DrawInFrontOfPlayers()) {
                            // The type test is exact, so subclasses of Particle go to the second
                            // pass with the other entities.
                            entity.Draw(b);
                        }
                        else {
                            toDrawPass2.Add(entity);
                        }
                    }
                }


                foreach (var entity in toDrawPass2) {
                    // Draw Character prefix
                    if (entity.GetType() == typeof(Player)) {
                        var entityAsCharacter = (Player)entity;
                        var prefixPos = entityAsCharacter.position;
                        // The overhead marker is centred horizontally on the sprite and 35 px
                        // above its vertical middle, tinted with the plate colour when the player
                        // has one.
                        prefixPos.X += entityAsCharacter.resolution.X / 2 - entityAsCharacter.overheadTexture.Width / 2;
                        prefixPos.Y += entityAsCharacter.resolution.Y / 2 - 35;
                        b.Draw(entityAsCharacter.overheadTexture, prefixPos - _game.GetScreenPosition(), entityAsCharacter.characterPlate == null ? Color.White : entityAsCharacter.characterPlate.GetPrimaryColor());
                    }

                    entity.Draw(b);
                }

                // Front layers
                foreach (var layer in this._layersFront) {
                    DrawMapLayer(b, layer, layer.ParallaxFactor);
                }

                // Draw* UI stuff after
                if (!this.gamePaused) {
                    // The HUD and HUD items are hidden while paused and replaced by the pause
                    // overlay.
                    this.DrawUI(b);

                    // Draw anything that's child of HudItem
                    foreach (var entity in this._entities.OfType<HudItem>()) {
                        entity.Draw(b);
                    }
                }
                else {
                    b.Draw(this.textures["pause_overlay"], Vector2.Zero, Color.White);
                }
            }
        }

        // Call this in a mod's debug hook
        public void DrawDebug(SpriteBatch b) {

            // Shows each player's state string near the player; nothing is drawn until loading has
            // finished.
            if (assetLoadingTask != null && !assetLoadingTask.IsCompleted || !assetsLoaded)
                 return;

            foreach (var player in this._entities.OfType<Player>()) {
                var playerPosition = new Point((int)(player.GetGlobalHitboxCenterPos().X - _game.GetScreenPosition().X), (int)(player.position.Y - _game.GetScreenPosition().Y - 64 + _game.screenHeight / 2));
                _game.drawText(b, _game.TextFont, player.GetStateString(), playerPosition.X, playerPosition.Y, true, 8, 8, 16);
            }
        }

        // ##################################
        // ~~~~ Map/Level File Structures ~~~~
        //

        public class Map {
            public string MapPath;
            public int Width;
            public int Height;
            public int TileWidth;
            public int TileHeight;
            public string Name;
            public string Folder;

            public List<TileSheet> TileSheets = new List<TileSheet>();
            public List<Layer> Layers = new List<Layer>();

            public bool Infinite = false;

            /// <summary>
            /// Reads width, height and tile size from &lt;map&gt;, loads each referenced tileset
            /// through TileSheet, then parses each &lt;layer&gt;'s CSV data into a [column, row]
            /// Tile grid. A cell with gid 0 stays null and is skipped when drawing.
            /// </summary>
            public Map(string path) {
                XmlDocument mapDoc = new XmlDocument();
                mapDoc.Load(path);

                XmlNode mapNode = mapDoc.SelectSingleNode("/map");
                Width = int.Parse(mapNode.Attributes["width"].Value);
                Height = int.Parse(mapNode.Attributes["height"].Value);
                TileWidth = int.Parse(mapNode.Attributes["tilewidth"].Value);
                TileHeight = int.Parse(mapNode.Attributes["tileheight"].Value);

                Infinite = int.Parse(mapNode.Attributes["tileheight"].Value) == 0;

                XmlNodeList tilesetNodes = mapDoc.SelectNodes("/map/tileset");

                Folder = Path.GetDirectoryName(path);
                Name = Path.GetFileNameWithoutExtension(path);

                // Each <tileset> needs source and firstgid attributes; one without a source
                // attribute throws here.
                foreach (XmlNode tileset in tilesetNodes) {
                    string filename = tileset.Attributes["source"].Value;
                    int firstGid = int.Parse(tileset.Attributes["firstgid"].Value);

                    // Sheets are added in file order, which the gid search below relies on to find
                    // the owning sheet.
                    TileSheet tilesheet = new TileSheet(Folder, filename, Name, firstGid);
                    TileSheets.Add(tilesheet);
                }

                XmlNodeList layerNodes = mapDoc.SelectNodes("/map/layer");
                foreach (XmlNode layerNode in layerNodes) {
                    Layer layer = new Layer();
                    foreach (XmlAttribute attr in layerNode.Attributes) { 
                        switch (attr.Name) {
                            case "id":
                                layer.Id = layerNode.Attributes["id"].Value;
                                break;
                            case "name":
                                layer.Name = layerNode.Attributes["name"].Value;
                                break;
                            case "width":
                                layer.Width = int.Parse(layerNode.Attributes["width"].Value);
                                break;
                            case "height":
                                layer.Height = int.Parse(layerNode.Attributes["height"].Value);
                                break;
                            case "offsetx":
                                layer.OffsetX = int.Parse(layerNode.Attributes["offsetx"].Value);
                                break;
                            case "offsety":
                                layer.OffsetY = int.Parse(layerNode.Attributes["offsety"].Value);
                                break;
                        }
                    }

                    // Layer data is read as CSV text split on CRLF line breaks; each non-empty
                    // line is one row, and the first row's value count sets the column count for
                    // all rows.
                    string tileIndices = layerNode.SelectSingleNode("data").InnerText;
                    string[] allRows = tileIndices.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

                    int rows = allRows.Length;
                    int cols = allRows[0].Split(',', StringSplitOptions.RemoveEmptyEntries).Length;

                    // Indexed [column, row] to match DrawMapLayer's map_tiles[x, y].
                    Tile[,] layerTiles = new Tile[cols, rows];
                    for (int row = 0; row < rows; row++) {
                        string[] tileRows = allRows[row].Split(',', StringSplitOptions.RemoveEmptyEntries);
                        for (int col = 0; col < cols; col++) {
                            int tileIndexInMap = int.Parse(tileRows[col]);
                            int tileIndex = tileIndexInMap;
                            if (tileIndexInMap == 0) {
                                layerTiles[col, row] = null; // Invisible tile
                                continue;
                            }

                            TileSheet sourceTileSheet = null;
                            AnimatedTile animatedTile = null;
                            // Sheets are checked from last to first, and the first one whose
                            // FirstGID is not above the gid owns it; the gid minus FirstGID is the
                            // local index, so with sheets starting at 1 and 65, gid 70 becomes
                            // index 5 of the second sheet.
                            for (int i = TileSheets.Count - 1; i >= 0; i--) {
                                if (tileIndexInMap > TileSheets[i].FirstGID - 1) {
                                    if (!TileSheets[i].AnimatedTiles.TryGetValue(tileIndexInMap, out animatedTile))
                                        animatedTile = null;

                                    sourceTileSheet = TileSheets[i];
                                    tileIndex -= (TileSheets[i].FirstGID);
                                    break;
                                }
                            }

                            // A gid below every sheet's FirstGID throws and fails the map load.
                            if (sourceTileSheet == null)
                                throw new Exception($"Error reading {this.MapPath}: Could not find tile sheet for tile {tileIndex} (X:{col}, Y:{row})");

                            layerTiles[col, row] = (new Tile(sourceTileSheet, tileIndex, tileIndexInMap));
                        }
                    }

                    layer.Tiles = layerTiles;

                    // Read layer properties
                    XmlNodeList propertiesNode = layerNode.SelectNodes("properties");
                    // Each <properties> element is read only through its first <property>:
                    // 'parallax' sets ParallaxFactor, and any other name throws and fails the map.
                    foreach (XmlNode propertyNode in propertiesNode) {

                        // Parse tile properties
                        switch (propertyNode.FirstChild.Attributes["name"].Value)
                        {
                            case "parallax":
                                layer.ParallaxFactor = float.Parse(propertyNode.FirstChild.Attributes["value"].Value);
                                break;
                            default:
                                throw new Exception($"Error in {nameof(Map)}: Invalid map property '{propertyNode.Attributes["name"]}' in Layer '{layer.Name}' in Map {path}");
                        }
                    }

                    // Set a background layer to move 10% as fast as the camera to give a parallax effect by default
                    if (layer.ParallaxFactor == 0 && layer.Name.ToLower().Contains("background")) {
                        layer.ParallaxFactor = 0.1f;
                    }

                    Layers.Add(layer);
                }
            }

            /// <summary>
            /// Exact, case-sensitive name match.
            /// </summary>
            public bool HasLayer(string layerName) {
                foreach (Layer layer in Layers) {
                    if (layer.Name == layerName)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Same match as HasLayer, but a missing layer throws instead of returning null.
            /// </summary>
            public Layer GetLayer(string layerName) {
                foreach (Layer layer in Layers) {
                    if (layer.Name == layerName)
                        return layer;
                }
                throw new Exception("Error in GetLayer: Could not get map layer " + layerName);
            }

            /// <summary>
            /// Finds the sheet the same way as the constructor, but the index is idInMap minus
            /// (FirstGID - 1); with one sheet starting at 1, id 5 gives index 5. An id below every
            /// sheet's FirstGID throws ArgumentException.
            /// </summary>
            public Tile GetTileFromIdInMap(int idInMap) {
                int tileIndex = -1;
                TileSheet sourceTileSheet = null;
                for (int i = TileSheets.Count - 1; i >= 0; i--) {
                    if (idInMap > TileSheets[i].FirstGID - 1) {
                        tileIndex = (idInMap - (TileSheets[i].FirstGID - 1));
                        sourceTileSheet = TileSheets[i];
                        break;
                    }
                }

                if (tileIndex < 0 || sourceTileSheet == null) {
                    throw new ArgumentException($"Error in {nameof(GetTileFromIdInMap)}: Could not find tile sheet/ID for tile {idInMap}.");
                }

                return new Tile(sourceTileSheet, tileIndex, idInMap);
            }

            /// <summary>
            /// One placed tile: its sheet, its index within that sheet, and the map-wide id it came
            /// from.
            /// </summary>
            public class Tile {
                public TileSheet TileSheet;
                public int TileIndex;

                public int TileIndexInMap;

                public Tile(TileSheet tileSheet, int tileIndex, int tileIndexInMap) {
                    TileSheet = tileSheet;
                    TileIndex = tileIndex;
                    TileIndexInMap = tileIndexInMap;
                }
            }

            /// <summary>
            /// Built from an external tileset XML: tile size, count, columns, animations and the
            /// image. The image's texture is stored in _game.textures under
            /// '&lt;map&gt;.tilesheet.&lt;name&gt;' and loaded only when that key is missing.
            /// </summary>
            public class TileSheet {
                public string Id;
                public string ImageSource;
                public string MapName;
                public Texture2D Texture;
                public string InternalTextureName;

                public string Filename;
                public string Name;
                public int FirstGID;

                public int TileWidth;
                public int TileHeight;
                public int TileCount;
                public int Columns;

                public int ImgWidth;
                public int ImgHeight;

                // tileindex, tile
                public Dictionary<int, AnimatedTile> AnimatedTiles = new Dictionary<int, AnimatedTile>();

                public TileSheet() {

                }

                /// <summary>
                /// folder is the map's folder, so the tileset file and its image path are resolved
                /// relative to the map.
                /// </summary>
                public TileSheet(string folder, string filename, string mapName, int firstGid) {
                    Filename = filename;
                    FirstGID = firstGid;
                    MapName = mapName;

                    XmlDocument doc = new XmlDocument();
                    doc.Load(Path.Combine(folder, filename));

                    XmlNode tilesetNode = doc.SelectSingleNode("/tileset");

                    // Get TS info
                    Name = tilesetNode.Attributes["name"].Value;
                    TileWidth = int.Parse(tilesetNode.Attributes["tilewidth"].Value);
                    TileHeight = int.Parse(tilesetNode.Attributes["tileheight"].Value);
                    TileCount = int.Parse(tilesetNode.Attributes["tilecount"].Value);
                    Columns = int.Parse(tilesetNode.Attributes["columns"].Value);

                    // Get TS animation
                    XmlNodeList tile_nodes = doc.SelectNodes("/tileset/tile");
                    // Every <tile> element gets an AnimatedTile, keyed by its local id; frames are
                    // added only when it has any.
                    foreach (XmlNode tile_node in tile_nodes) {
                        int tile_node_id = int.Parse(tile_node.Attributes["id"].Value);
                        this.AnimatedTiles[tile_node_id] = new AnimatedTile(tile_node_id, this.Name);

                        XmlNodeList frame_nodes = tile_node.SelectNodes("animation/frame");
                        foreach (XmlNode frame_node in frame_nodes) {
                            int tile_id = int.Parse(frame_node.Attributes["tileid"].Value);
                            int duration = int.Parse(frame_node.Attributes["duration"].Value);
                            this.AnimatedTiles[tile_node_id].AddFrame(duration / 1000.0f, tile_id);
                        }
                    }

                    // Get Texture info
                    XmlNode imageNode = doc.SelectSingleNode("/tileset/image");
                    this.ImageSource = Path.Combine(folder, imageNode.Attributes["source"].Value);
                    // The map name is lower-cased here but the sheet name is not, so the key keeps
                    // the sheet name's case.
                    this.InternalTextureName = this.MapName.ToLower() + ".tilesheet." + Name;
                    if (!DalnoToMinigame._game.textures.ContainsKey(InternalTextureName)) {
                        DalnoToMinigame._game.textures[InternalTextureName] = DalnoToMinigame.LoadAsset<Texture2D>(this.ImageSource);
                    }
                    Texture = DalnoToMinigame._game.textures[this.InternalTextureName];

                    ImgWidth = Texture.Width;
                    ImgHeight = Texture.Height;
                }

                /// <summary>
                /// Row-major lookup with the column count taken from the image width, so sheets
                /// must have no margin or spacing: a 128 px wide image with 16 px tiles puts id 10
                /// at column 2, row 1, that is (32, 16).
                /// </summary>
                public Rectangle GetTileImageBounds(int tileId) {
                    int row = tileId / (ImgWidth / TileWidth);
                    int col = tileId % (ImgWidth / TileWidth);
                    int x = col * TileWidth;
                    int y = row * TileHeight;
                    return new Rectangle(x, y, TileWidth, TileHeight);
                }
            }

            /// <summary>
            /// One tile layer: its id, name, size in tiles, pixel offset, parallax factor and tile
            /// grid.
            /// </summary>
            public class Layer {
                public string Id;
                public string Name;
                public int Width;
                public int Height;
                public int OffsetX;
                public int OffsetY = 0;

                /// <summary>
                /// 0 keeps the layer fixed to the map; DrawMapLayer shifts a layer by this fraction
                /// of the camera's distance from the death-zone centre.
                /// </summary>
                public float ParallaxFactor = 0;

                public Tile[,] Tiles;

                public Layer(string Id, string Name, int Width, int Height, int OffsetX = 0, int OffsetY = 0, float ParallaxFactor = 0) {
                    this.Id = Id;
                    this.Name = Name;
                    this.Width = Width;
                    this.Height = Height;
                    this.OffsetX = OffsetX;
                    this.OffsetY = OffsetY;
                    this.ParallaxFactor = ParallaxFactor;
                }

                public Layer() {
                    Id = "";
                    Name = "";
                    Width = -1;
                    Height = -1;
                    OffsetX = 0;
                    OffsetY = 0;
                    ParallaxFactor = 0;
                }
            }
        }

        /// <summary>
        /// Infinite and Time give infinite lives, Stock counts lives and Stamina counts stamina;
        /// the two sudden-death values are set only by loadPlayersForSuddenDeath.
        /// </summary>
        public enum GameModes {
            Infinite,
            Time,
            Stock,
            Stamina,
            SuddenDeathStamina,
            SuddenDeathStock,
        }

        /// <summary>
        /// Base for HUD sprites: draws the current frame scaled by zoom around its own centre, so a
        /// zoom of 2 on a 100 x 40 graphic at (78, 56) draws 200 x 80 at (28, 36).
        /// </summary>
        public class HudItem : AnimatedSprite {
            /// <summary>
            /// Scale about the sprite's centre; 1 draws at native size.
            /// </summary>
            public float zoom = 1.0f;

            public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null) {
                // Draw based on texture width and height (2D array)
                int _srcX = animation.GetCurrentAnimationFrame() * (int)resolution.X;
                // The source frame is picked as column = animation frame and row = animation
                // index, each one resolution wide or tall.
                int _srcY = animation.GetCurrentAnimationIndex() * (int)resolution.Y;

                float _width = resolution.X * zoom;
                float _height = resolution.Y * zoom;
                float _x = (position.X) - ((_width - resolution.X) / 2);
                float _y = (position.Y) - ((_height - resolution.Y) / 2);

                Rectangle drawToRect = new Rectangle((int)Math.Round(_x), (int)Math.Round(_y), (int)Math.Round(_width), (int)Math.Round(_height));

                Rectangle srcRect = new Rectangle(_srcX, _srcY, (int)resolution.X, (int)resolution.Y);

                Color _color = Color.White;
                if (color != null)
                    _color = color.Value;

                b.Draw(this.texture, drawToRect, srcRect, _color);
            }
        }

        // huge countdown game thing
        public class BigGame : HudItem {

            /// <summary>
            /// Shows the 'game!' graphic, starting at zoom 2 and shrinking by 0.25 per update, so
            /// it settles at 1 after four updates.
            /// </summary>
            public BigGame(Point position) {
                this.texture = CunnyFightingGame._game.textures["game!"];

                Audio.StopTrack();

                base._Initialize(new Vector2(position.X, position.Y), Vector2.Zero, new Vector2(texture.Width, texture.Height), texture, true);
                base._InitBoxes(new Rectangle(0, 0, texture.Width, texture.Height), Rectangle.Empty);
                this.zoom = 2;
            }

            protected override void _Update(float time) {
                if (this.zoom > 1) {
                    this.zoom -= 0.25f;
                }
                else {
                    this.zoom = 1;
                }
                base._Update(time);
            }

            public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null) {
                base._Draw(b, centeredAtPosition, color);
            }
        }

        /// <summary>
        /// Counts 3, 2, 1 then 'go!' at match start, or 5 down to 1 then 'time!' near the end of a
        /// timed match. count falls by the elapsed seconds once the delay has run out; each new
        /// image resets zoom to 2, and in start mode each number plays a tick.
        /// </summary>
        public class BigCountdown : HudItem {
            private bool startGame;
            float count = 0;
            float delay = 0;
            /// <summary>
            /// The start countdown is destroyed once count drops below -1.5, so 'go!' stays for 1.5
            /// s; the end countdown is never destroyed here.
            /// </summary>
            private float lifetime = -1.5f;
            public BigCountdown(Point position, bool startGame, float delay = 0f) {
                this.startGame = startGame;
                if (startGame) {
                    this.count = 3;
                    this.texture = CunnyFightingGame._game.textures["countdown_3"];
                }
                else {
                    this.texture = CunnyFightingGame._game.textures["countdown_5"];
                    this.count = 5;
                }
                base._Initialize(new Vector2(position.X, position.Y), Vector2.Zero, new Vector2(texture.Width, texture.Height), texture, true);
                base._InitBoxes(new Rectangle(0, 0, texture.Width, texture.Height), Rectangle.Empty);
                this.texture = DalnoToMinigame.EMPTY_TEXTURE; // It will add to the 'count' field if we don't do this shenanagins
                this.delay = delay;
            }

            public float getCount() {
                return this.count;
            }

            protected override void _Update(float time) {
                this.delay -= time;
                // While the delay lasts nothing advances and _Draw draws nothing.
                if (this.delay > 0)
                    return;
                this.count -= time;

                if (this.zoom > 1) {
                    this.zoom -= 0.25f;
                }
                else {
                    this.zoom = 1;
                }

                var volume = 0.7f;
                // count above 4 shows 5, above 3 shows 4, and so on down to above 0 showing 1; 0
                // or below shows the final image. In start mode a count of 2.4 shows 3.
                if (count > 4) {
                    TransitionTexture(CunnyFightingGame._game.textures["countdown_5"]);
                }
                else if (count > 3) {
                    TransitionTexture(CunnyFightingGame._game.textures["countdown_4"]);
                }
                else if (count > 2) {
                    if (TransitionTexture(CunnyFightingGame._game.textures["countdown_3"]))
                        if (startGame)
                            Audio.PlaySound("count", volume);
                }
                else if (count > 1) {
                    if (TransitionTexture(CunnyFightingGame._game.textures["countdown_2"]))
                        if (startGame)
                            Audio.PlaySound("count", volume);
                }
                else if (count > 0) {
                    if (TransitionTexture(CunnyFightingGame._game.textures["countdown_1"]))
                        if (startGame)
                            Audio.PlaySound("count", volume);
                }
                else {
                    // Start mode shows 'go!', which also reveals the timer; end mode shows 'time!'
                    // with the end sound and stops the track.
                    if (startGame) {
                        if (TransitionTexture(CunnyFightingGame._game.textures["go!"])) {
                            Level._level.ShowTimer();

                            // Music starts once, at the first 'go!', only when the level has a
                            // non-empty track.
                            if (!Level._level.levelMusicStarted && Level._level.levelMusic != null && Level._level.levelMusic != "") {
                                Audio.PlaySound("count_finish", volume);
                                Audio.PlayTrack(Level._level.levelMusic, true);
                                Level._level.levelMusicStarted = true;
                            }
                        }
                    }
                    else {
                        if (TransitionTexture(CunnyFightingGame._game.textures["time!"])) {
                            Audio.PlaySound("cooked", 1f, true);
                            Audio.StopTrack();
                        }
                    }
                }

                if (this.startGame && this.count < this.lifetime) {
                    Destroy();
                }
                base._Update(time);
            }

            /// <summary>
            /// Returns true only when the image actually changes, so sounds and the 'go!' effects
            /// fire once per number instead of every frame.
            /// </summary>
            private bool TransitionTexture(Texture2D newTexture) {
                var changed = false;
                if (!newTexture.Equals(this.texture)) {
                    zoom = 2;
                    changed = true;
                }
                this.texture = newTexture;
                return changed;
            }

            public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null) {
                if (this.delay > 0)
                    return;
                else
                    base._Draw(b, centeredAtPosition, color);
            }
        }

        /// <summary>
        /// A +1 or -1 graphic that rises into its HUD slot at 8 px per update, holds for 3 s, then
        /// sinks at 3 px per update and is destroyed once it is more than 75 px below the slot.
        /// </summary>
        public class ScorePlusOrMinusDisplay : HudItem {
            private const float startOffsetY = 50;
            float lifetime = 3; // s
            Point displayDestination;
            bool isPlus;
            bool startHold = false;
            bool startFall = false;

            public ScorePlusOrMinusDisplay(Point position, bool plus) {
                this.isPlus = plus;

                Texture2D texture = CunnyFightingGame._game.textures["score_plus_one"];
                if (!plus) {
                    texture = CunnyFightingGame._game.textures["score_minus_one"];
                }

                this.displayDestination = position;

                // Starts 150 px below the slot: 50 + 25 in the initial position plus the 75 added
                // below.
                base._Initialize(new Vector2(position.X, position.Y + startOffsetY + 25), Vector2.Zero, new Vector2(texture.Width, texture.Height), texture, true);
                base._InitBoxes(new Rectangle(0, 0, texture.Width, texture.Height), Rectangle.Empty);
                this.position.Y += 75;
            }

            protected override void _Update(float time) {
                // Overshooting the slot while rising snaps the graphic onto it and starts the
                // hold.
                if (!startHold) {
                    this.position.Y -= 8;
                    if (this.position.Y < this.displayDestination.Y) {
                        this.position.Y = this.displayDestination.Y;
                        startHold = true;
                    }
                }
                else if (!startFall) {
                    this.lifetime -= time;
                    if (lifetime <= 0)
                        startFall = true;
                }
                else {
                    this.position.Y += 3;
                    if (this.position.Y > this.displayDestination.Y + startOffsetY + 25) {
                        Destroy();
                    }

                }

                base._Update(time);
            }

            public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null) {
                base._Draw(b);
            }
        }
        /// <summary>
        /// Loops a list of tile ids, each with its own duration; time grows without wrapping and
        /// GetCurrentId takes it modulo the total duration.
        /// </summary>
        public class AnimatedTile {
            public string tilesheet_id;
            public int id;
            public int framePos = 0;
            public List<int> tileIds = new();
            public List<float> frameDurations = new();

            public float totalDuration = 0;
            public float time = 0;

            public AnimatedTile(int id, string tilesheet_id) {
                this.id = id;
                this.tilesheet_id = tilesheet_id;
            }

            /// <summary>
            /// Frames play in the order they are added; the total is recomputed on every add.
            /// </summary>
            public void AddFrame(float duration, int id) {
                this.frameDurations.Add(duration);
                this.tileIds.Add(id);
                UpdateTotalDuration();
            }

            public void Update(float time) {
                this.time += time;
            }

            private void UpdateTotalDuration() {
                this.totalDuration = 0;

                foreach (var duration in this.frameDurations) {
                    this.totalDuration += duration;
                }
            }

            /// <summary>
            /// Returns 0 when there are no frames. Example: frames of 0.25 s and 0.5 s at time 1.0
            /// give 1.0 % 0.75 = 0.25, which is not below 0.25, so the second frame's id is
            /// returned.
            /// </summary>
            public int GetCurrentId() {
                if (this.totalDuration == 0 || this.frameDurations.Count == 0) {
                    return 0;
                }

                var currentTime = this.time % this.totalDuration;
                var newTime = 0.0f;

                for (int i = 0; i < this.frameDurations.Count; i++) { 
                    newTime += this.frameDurations[i];
                    if (currentTime < newTime)
                        return tileIds[i];
                }
                return tileIds[0];
            }

        }

        /// <summary>
        /// Spawns one projectile or NPC from a fixed point after a random time between
        /// randomSpawnMin and randomSpawnMax seconds, and can ask the level for an off-screen
        /// warning shortly before.
        /// </summary>
        public class EntitySpawner {
            Projectile.ProjectileDef projectiledef = default;
            private NPC.NPCDef npcDef = null;
            /// <summary>
            /// The last projectile spawned; NPC spawns never set it, so the one-at-a-time rule
            /// applies only to projectiles.
            /// </summary>
            AnimatedSprite entity;

            public string name;

            float randomSpawnMin;
            float randomSpawnMax;
            /// <summary>
            /// Seconds until the next spawn, redrawn from the min-max range after every spawn.
            /// </summary>
            float randomSpawnTimer;
            bool facingRight;
            bool offscreenWarning;
            public Vector2 position;
            private bool oneOnly = true; // Only allow one of this entity to be spawned at once
            private bool shownWarningAlready = false;

            public EntitySpawner(Vector2 position, Projectile.ProjectileDef projectiledef, float randomSpawnMin,
                float randomSpawnMax, bool facingRight, bool offscreenwarning = false) {
                this.position = position;
                this.projectiledef = projectiledef;
                this.randomSpawnMin = randomSpawnMin;
                this.randomSpawnMax = randomSpawnMax;
                this.facingRight = facingRight;
                this.offscreenWarning = offscreenwarning;
                this.name = projectiledef.name;
                this.entity = null;

                randomSpawnTimer = DalnoToMinigame.rndf(randomSpawnMin, randomSpawnMax);
            }

            public EntitySpawner(Vector2 position, NPC.NPCDef npcDef, float randomSpawnMin, float randomSpawnMax, bool facingRight, bool offscreenwarning = false) {
                this.position = position;
                this.npcDef = npcDef;
                this.randomSpawnMin = randomSpawnMin;
                this.randomSpawnMax = randomSpawnMax;
                this.facingRight = facingRight;
                this.offscreenWarning = offscreenwarning;
                this.name = npcDef.name;
                this.entity = null;

                randomSpawnTimer = DalnoToMinigame.rndf(randomSpawnMin, randomSpawnMax);
            }

            public void Update(float delta) {
                // The timer is frozen while the previous projectile exists; on the update that
                // finds it destroyed, the reference is dropped and counting resumes.
                if (this.entity != null && this.entity.IsDestroyed())
                    this.entity = null;
                else if (oneOnly && this.entity != null)
                    return;

                randomSpawnTimer -= delta;

                // The warning is raised once per cycle when under 2 s remain; if the random time
                // itself is under 2 s it is raised on the first update.
                if (randomSpawnTimer < 2.0f && offscreenWarning && !this.shownWarningAlready) {
                    Level._level.ShowOffscreenWarning(this.position);
                    shownWarningAlready = true;
                }
                // A spawner built with an NPC definition spawns NPCs; otherwise it spawns
                // projectiles.
                if (randomSpawnTimer < 0) {
                    if (npcDef == null)
                        this.SpawnProjectile();
                    else
                        this.SpawnNPC();
                }
            }

            // Force the level spawner to spawn
            public void ForceSpawn() {
                if (npcDef == null)
                    this.SpawnProjectile();
                else
                    this.SpawnNPC();
            }

            /// <summary>
            /// Every NPC from this spawner is built from the same npcDef object, and the next spawn
            /// time is drawn afterwards.
            /// </summary>
            private void SpawnNPC() {
                Level._monitor.Log($"Level Spawning NPC {this.npcDef.name} at {this.position}", LogLevel.Trace);
                NPC npc = new NPC(this.npcDef, Level._level);

                Level._level.AddEntity(npc);
                randomSpawnTimer = DalnoToMinigame.rndf(randomSpawnMin, randomSpawnMax);
                this.shownWarningAlready = false;
            }

            private void SpawnProjectile() {
                Level._monitor.Log($"Level Spawning projectile {this.projectiledef.name} at {this.position}", LogLevel.Trace);
                Vector2 atkVelocity = Vector2.Zero;
                atkVelocity.X = this.projectiledef.velocity.X;
                atkVelocity.Y = this.projectiledef.velocity.Y;

                var knockAngle = this.projectiledef.knockAngle;
                // Facing left mirrors the velocity and the knock angle, so 30 degrees becomes 150.
                if (!facingRight) {
                    atkVelocity.X *= -1;
                    knockAngle = 180 - knockAngle;
                }

                // parent is null, so the projectile belongs to no player and its hit test skips
                // nobody.
                this.entity = new Projectile(this.position, atkVelocity, this.projectiledef.resolution,
                    this.projectiledef.texture, this.projectiledef.trailingTexture, this.projectiledef.hurtboxes,
                    this.projectiledef.lifetime, this.projectiledef.projectileType, this.projectiledef.damage,
                    DalnoToMinigame.AngleToVector(knockAngle, this.projectiledef.knockMagnitude), facingRight,
                    parent: null, destroyOnImpact: this.projectiledef.destroyOnImpact, impactParticle: this.projectiledef.impactParticle, soundName: this.projectiledef.soundName,
                    soundDelay: this.projectiledef.soundDelay, hitSoundName: this.projectiledef.hitSoundName);

                entity.animation.AddAnimation("Default", this.projectiledef.animation);
                entity.animation.SetAnimation("Default", true, 0, 1f, true);

                // Spawn it
                randomSpawnTimer = DalnoToMinigame.rndf(randomSpawnMin, randomSpawnMax);
                // Added through AddEntity, so the projectile appears on the next full update.
                Level._level.AddEntity(this.entity);

                this.shownWarningAlready = false;
            }
        }

        /// <summary>
        /// One object from a map object group, with its typed properties in four dictionaries keyed
        /// by property name; the AddProperty overloads pick the dictionary by the value's type.
        /// </summary>
        struct MapObject {
            public int id;
            public string name;
            public bool visible;

            public float x;
            public float y;

            public float width;
            public float height;

            public Dictionary<string, bool> properties_b;

            public Dictionary<string, int> properties_i;

            public Dictionary<string, string> properties_s;

            public Dictionary<string, float> properties_f;


            /// <summary>
            /// A struct must assign all its fields in the constructor; the four dictionaries are
            /// created here so AddProperty can write into them, and copies of the struct share the
            /// same dictionaries.
            /// </summary>
            public MapObject(int id, string name, float x, float y, float width, float height) {
                visible = true;
                this.height = 0;

                this.properties_b = new Dictionary<string, bool>();
                this.properties_i = new Dictionary<string, int>();
                this.properties_s = new Dictionary<string, string>();
                this.properties_f = new Dictionary<string, float>();


                this.id = id;
                this.name = name;
                this.x = x;
                this.y = y;
                this.width = width;
                this.height = height;
            }

            /// <summary>
            /// A property added twice keeps the last value.
            /// </summary>
            public void AddProperty(string name, bool property) {
                this.properties_b[name] = property;
            }

            public void AddProperty(string name, int property) {
                this.properties_i[name] = property;
            }

            public void AddProperty(string name, string property) {
                this.properties_s[name] = property;
            }

            public void AddProperty(string name, float property) {
                this.properties_f[name] = property;
            }
        }
    }
}
