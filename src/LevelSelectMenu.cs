/*
 * Builds a stage-select screen: a grid of four rows of three map slots, with a preview image, a
 * name label and a translucent backdrop that follow the cursor. The constructor fills the grid
 * from the game's map list and seeds the labels from the first selection. Update compares the
 * selected name before and after the base update and refreshes the labels only when it changes.
 * Picking a slot stores it in chosenMap and starts a transition to level loading. The public
 * StartMap reads chosenMap, unless a map name is forced, along with the previous menu's character
 * plates and match settings, and starts the level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaRel {
    internal class LevelSelectMenu : Menu {
        BitmapLabel stagePreview;
        BitmapLabel stageBackdrop;
        BitmapTextLabel stageNameLabel;

        /// <summary>
        /// These instance textures are fetched from the game's texture dictionary each time a menu
        /// is constructed.
        /// </summary>
        Microsoft.Xna.Framework.Graphics.Texture2D stage_menu_grid_item = DalnoToMinigame._game.textures["stage_menu_grid_item"];
        Microsoft.Xna.Framework.Graphics.Texture2D stage_menu_temp_thumbnail = DalnoToMinigame._game.textures["stage_menu_temp_thumbnail"];

        CharacterSelectMenu prevMenu;
        /// <summary>
        /// The static textures are loaded once and shared, because the static
        /// GetPreviewTextureForLevel needs the mask without an instance.
        /// </summary>
        static Microsoft.Xna.Framework.Graphics.Texture2D stage_menu_preview_mask = DalnoToMinigame._game.textures["stage_menu_preview_mask"];
        static Microsoft.Xna.Framework.Graphics.Texture2D stage_menu_temp_preview = DalnoToMinigame._game.textures["stage_menu_temp_preview"];
        Microsoft.Xna.Framework.Graphics.Texture2D stage_menu_temp_backdrop = DalnoToMinigame._game.textures["stage_menu_temp_backdrop"];

        BitmapGridChoice stageChoice;
        Microsoft.Xna.Framework.Graphics.Texture2D cursor_tex = DalnoToMinigame._game.textures["stage_menu_cursor"];

        BitmapGridItem chosenMap;

        public LevelSelectMenu(CharacterSelectMenu prevMenu = null) : base(prevMenu) {
            this.prevMenu = prevMenu;

            stagePreview = new BitmapLabel("StagePreview", new Microsoft.Xna.Framework.Point(9, 0), stage_menu_temp_preview, 1f);
            stageBackdrop = new BitmapLabel("StageBackdrop", new Microsoft.Xna.Framework.Point(147, 193), stage_menu_temp_backdrop, 2f);
            // The backdrop is drawn at 75% of full white, so it shows faintly behind the grid.
            stageBackdrop.SetColor(Microsoft.Xna.Framework.Color.White * 0.75f);
            labels.Add(stagePreview);
            labels.Add(stageBackdrop);

            stageChoice = new BitmapGridChoice("StageChoice", new Microsoft.Xna.Framework.Point(251, 31), cursor_tex, new Microsoft.Xna.Framework.Point(-2, -2));
            // Four rows of three give 12 slots, which is the limit enforced by the "Too many
            // levels" check below.
            stageChoice.AddRow(3, stage_menu_grid_item);
            stageChoice.AddRow(3, stage_menu_grid_item);
            stageChoice.AddRow(3, stage_menu_grid_item);
            stageChoice.AddRow(3, stage_menu_grid_item);

            var bigNamePos = new Microsoft.Xna.Framework.Point(22, 32);
            stageNameLabel = new BitmapTextLabel("", bigNamePos, Microsoft.Xna.Framework.Color.White, 1f, 0f);
            stageNameLabel.SetBigText(false);
            labels.Add(stageNameLabel);

            buttons.Add(stageChoice);

            // x is the column and y the row; maps fill the grid left to right, then top to bottom.
            int x = 0;
            int y = 0;
            foreach (string mapName in _game.GetMaps()) {
                // Maps whose names start with "_hidden" take no slot and do not count toward the
                // 12.
                if (mapName.StartsWith("_hidden")) continue;
                // The check runs before placement: after 12 maps y has reached 4, equal to the row
                // count, so a 13th visible map throws.
                if (stageChoice.GetChoices().Count <= y) {
                    throw new Exception("Too many levels");
                }
                Microsoft.Xna.Framework.Graphics.Texture2D mapIcon = stage_menu_temp_thumbnail;
                // TryGetValue sets mapIcon to null when no thumbnail exists, so a miss puts the
                // placeholder back.
                if (!CunnyFightingGame._game.textures.TryGetValue(mapName.ToLower() + ".thumbnail", out mapIcon)) mapIcon = stage_menu_temp_thumbnail;
                // Every slot's callback routes to the private StartMap overload with the chosen
                // item and the input that picked it.
                stageChoice.SetChoice(y, x, new BitmapGridItem(mapName, stage_menu_grid_item, mapIcon, new Microsoft.Xna.Framework.Point(2, 2), (c, i) => StartMap(c, i)));

                x++;
                // After the third item in a row, x is 3, equal to the row length, so the next map
                // goes to column 0 of the next row.
                if ((stageChoice.GetChoices()[y]).Count() <= x) {
                    y++;
                    x = 0;
                }
            }
            stageChoice.Select(inputs[0]);
            stageChoice.Focus(inputs[0]);

            background = _game.textures["character_menu_bg"];
            backgroundVelocity = DEFAULT_BG_SCROLL;
            // Update refreshes the labels only when the selection changes, so the initial
            // selection has to be shown here.
            UpdateSelectedLevel(stageChoice.GetSelectedChoice(inputs[0]).name);
        }

        public override void Update(float time) {
            // The name is captured before base.Update so labels and textures are rebuilt only on
            // frames where the selection actually moved.
            string curName = stageChoice.GetSelectedChoice(inputs[0]).name;
            base.Update(time);
            if(stageChoice.GetSelectedChoice(inputs[0]).name != curName)
                UpdateSelectedLevel(stageChoice.GetSelectedChoice(inputs[0]).name);
        }

        void StartMap(BitmapGridItem chosenMap, Input input) {
            // The level is not started here; the chosen item is kept for the public StartMap to
            // read.
            this.chosenMap = chosenMap;
            CunnyFightingGame._game.StartTransition(CunnyFightingGame.GameStates.LoadingLevel, 0.3f, 0.1f);
        }

        /// <summary>
        /// An empty forceMap means the stored grid pick is used; with no previous menu, nothing
        /// happens at all.
        /// </summary>
        public void StartMap(string forceMap = "") {
            if(prevMenu != null) {
                List<string> characterNames = new List<string>();
                List<CharacterSelectMenu.CharacterPlate> characterPlates = new List<CharacterSelectMenu.CharacterPlate>();
                var cpuOnly = true;

                // Human plates are inserted at the front and CPU plates appended, while None
                // plates are dropped, so P1, CPU, P2 becomes P2, P1, CPU; cpuOnly stays true only
                // if no human plate was seen.
                foreach(var characterPlate in prevMenu.characterPlates) {
                    if(characterPlate.playerType != CharacterSelectMenu.PlayerType.CPU && characterPlate.playerType != CharacterSelectMenu.PlayerType.None) {
                        cpuOnly = false;
                        characterNames.Insert(0, characterPlate.GetName());
                        characterPlates.Insert(0, characterPlate);
                    } else if(characterPlate.playerType == CharacterSelectMenu.PlayerType.CPU) {
                        characterNames.Add(characterPlate.GetName());
                        characterPlates.Add(characterPlate);
                    }
                }

                var map = forceMap;
                if (forceMap == "")
                    map = chosenMap.name;
                    
                // These events need at least two fighters in the lists, otherwise indexing [1]
                // throws. The player's plate leads (humans come first) and the scripted opponent's
                // second becomes the CPU.
                if(_game.eventType == "tutorial" || _game.eventType == "beebzmatch") {
                    characterPlates[1].playerType = CharacterSelectMenu.PlayerType.CPU;
                    characterPlates[0].playerType = CharacterSelectMenu.PlayerType.P1;
                    characterPlates[0].SetName("Player");
                }

                // beebzmatch forces one stock life and a time limit of 5; any other non-empty
                // event copies the game's event limits. These values are written onto the previous
                // menu and stay there.
                if (_game.eventType == "beebzmatch") {
                    prevMenu.lives = 1;
                    prevMenu.mode = "stock";
                    prevMenu.timeLimit = 5;
                } else if (_game.eventType != "") {
                    prevMenu.lives = _game.eventStockLimit;
                    prevMenu.mode = _game.eventGameMode;
                    prevMenu.timeLimit = _game.eventTimeLimit;
                }

                Audio.PlaySound("menu_go", 0.5f);
                CunnyFightingGame._game.StartLevel(map, cpuOnly, prevMenu.mode, prevMenu.coop, prevMenu.lives, prevMenu.timeLimit, prevMenu.staminaAmount, characterNames.ToArray(), characterPlates.ToArray());
            }
        }

        /// <summary>
        /// Returns the stage's preview with pixels cleared wherever the mask's alpha is 0, or the
        /// empty texture if no ".preview" texture exists. SetData writes into the dictionary's own
        /// texture, so the masking changes the shared texture.
        /// </summary>
        public static Microsoft.Xna.Framework.Graphics.Texture2D GetPreviewTextureForLevel(string stageName) {
            Microsoft.Xna.Framework.Graphics.Texture2D stagePreview = DalnoToMinigame.EMPTY_TEXTURE;
            if (CunnyFightingGame._game.textures.TryGetValue(stageName.ToLower() + ".preview", out stagePreview)) {
                Microsoft.Xna.Framework.Color[] data = new Microsoft.Xna.Framework.Color[stagePreview.Height * stagePreview.Width];
                Microsoft.Xna.Framework.Color[] maskdata = new Microsoft.Xna.Framework.Color[stage_menu_preview_mask.Height * stage_menu_preview_mask.Width];
                stagePreview.GetData(data);
                stage_menu_preview_mask.GetData(maskdata);
                // The mask is applied only when both textures hold the same pixel count; otherwise
                // the preview is returned unmasked.
                if (data.Length == maskdata.Length) { 
                    for(int i = 0; i < data.Length; i++) {
                        if (maskdata[i].A == 0)
                            data[i] = Microsoft.Xna.Framework.Color.Transparent;
                    }
                    stagePreview.SetData(data);
                }
            }
            else stagePreview = DalnoToMinigame.EMPTY_TEXTURE;
            return stagePreview;
        }

        /// <summary>
        /// Sets the name label, backdrop and preview for the given stage, using lowercased names
        /// for all lookups.
        /// </summary>
        void UpdateSelectedLevel(string stageName) {
            Dictionary<string, string> mapMetaDict;
            string bigName = "";
            var bigBackdrop = stage_menu_temp_backdrop;
            // All four lookups must succeed to get a backdrop, and the name sticks even if a later
            // one fails. For example, metadata with "Name" but no "SourceCharacter" shows the name
            // with no backdrop. The backdrop key has no dot, unlike ".preview".
            if (!(CunnyFightingGame._game._mapMetadata.TryGetValue(stageName.ToLower(), out mapMetaDict)
                && mapMetaDict.TryGetValue("Name", out bigName)
                && mapMetaDict.TryGetValue("SourceCharacter", out string character)
                && CunnyFightingGame._game.textures.TryGetValue(character.ToLower() + "backdrop", out bigBackdrop))) {
                bigBackdrop = null;
            }
            stageNameLabel.SetName(bigName);
            stageBackdrop.SetTexture(bigBackdrop);

            Microsoft.Xna.Framework.Graphics.Texture2D stagePreview = stage_menu_temp_preview;
            // The lookup only tests whether a preview exists; the texture actually shown is the
            // masked one from GetPreviewTextureForLevel.
            if (CunnyFightingGame._game.textures.TryGetValue(stageName.ToLower() + ".preview", out stagePreview)) {
                this.stagePreview.Activate();
                this.stagePreview.SetTexture(GetPreviewTextureForLevel(stageName.ToLower()));
            } else {
                this.stagePreview.Deactivate(inputs[0]);
            }
        }

        public override void BackBehavior(Input input) {
            // While an event is running, back does nothing, so the player stays on stage select.
            if (_game.eventType != "") return;
            if (prevMenu != null) {
                CunnyFightingGame._game.GoToMenu(prevMenu, true);
            }
        }

        public override void StartBehavior() {
            // Adds A to the first input's forced presses; the same input drives the grid.
            inputs[0].forcePressed.Add(MinigameButtons.A);
        }
    }
}
