/*
 * Runs a character selection screen with four player plates and a grid of character portraits.
 * Pressing an empty plate claims it for the pressing input, either as that input's own player slot
 * or as a CPU. StartSelectingCharacter then moves the input into the grid; picking a cell calls
 * SelectCharacter to name the plate and send the input back, and backing out calls
 * UnfocusCharacterChoice to clear it. Both return paths read the per-input entries that
 * StartSelectingCharacter records, so it must run first for that input. When an event type is set,
 * Update drives a virtual input through the same presses to fill the plates and then calls
 * StartBehavior, which moves on once at least two plates are filled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Netcode;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Minigames;
using System.Collections.Generic;
using static ObsaRel.Menu;

namespace ObsaRel
{
    /// <summary>
    /// The grid is added to buttons before the plates, so it sits at button index 0 and the plates
    /// follow at indices 1 to 4. StartSelectingCharacter and the scripted event steps in Update
    /// depend on that order.
    /// </summary>
    internal class CharacterSelectMenu : Menu
    {
        /// <summary>
        /// Values 0 to 3 line up with input player slots; Press and GetNextPlayerType convert
        /// between them by casting, so a slot's numeric value picks the matching type.
        /// </summary>
        public enum PlayerType : int
        {
            P1 = 0,
            P2 = 1,
            P3 = 2,
            P4 = 3,
            CPU = 4,
            None = 5
        }
        /// <summary>
        /// One player's slot on the screen. It holds the owner (a player type plus the owning
        /// input), the chosen character as the button's name, a ready flag, and a color index that
        /// tints what it draws.
        /// </summary>
        public class CharacterPlate : BitmapChoiceButton
        {
            public PlayerType playerType;
            /// <summary>
            /// Input that claimed this plate; set back to null whenever the plate is cleared
            /// through SetPlayer(PlayerType.None, null).
            /// </summary>
            public Input? inputter;
            public string character;
            private CharacterSelectMenu parent;
            /// <summary>
            /// True while the owning input is in the character grid; Draw then shows the white
            /// outline even when the plate is not selected.
            /// </summary>
            public bool isChoosingCharacter = false;
            /// <summary>
            /// Only read through IsReady, which also demands an owner and a name; SetPlayer does
            /// not reset it.
            /// </summary>
            private bool isReady = false;
            /// <summary>
            /// Index into the three static color tables, fixed at construction and kept within 0 to
            /// 3.
            /// </summary>
            private int colorIndex = 0;
            private int skinIndex = 0;
            /// <summary>
            /// Team number set by the menu: the plate's own index, or in coop 0 for the first two
            /// plates and 1 for the last two.
            /// </summary>
            public int teamIndex = 0;

            /// <summary>
            /// When set, replaces the player-number badge Draw would pick from playerType;
            /// StartSelectingCharacter sets it in event mode.
            /// </summary>
            public Texture2D? forcedPlayerTypeTexture = null;

            private Texture2D plateTex = DalnoToMinigame._game.textures["character_menu_plate"];
            private Texture2D outlineTex = DalnoToMinigame._game.textures["character_menu_plate_outline"];
            private Texture2D arrowsTex = DalnoToMinigame._game.textures["character_menu_plate_arrows"];
            private Texture2D player1Tex = DalnoToMinigame._game.textures["character_menu_plate_p1"];
            private Texture2D player2Tex = DalnoToMinigame._game.textures["character_menu_plate_p2"];
            private Texture2D player3Tex = DalnoToMinigame._game.textures["character_menu_plate_p3"];
            private Texture2D player4Tex = DalnoToMinigame._game.textures["character_menu_plate_p4"];
            private Texture2D playerCPUTex = DalnoToMinigame._game.textures["character_menu_plate_cpu"];
            private Texture2D playerNoneTex = DalnoToMinigame._game.textures["character_menu_plate_none"];

            private Texture2D transitionTop = DalnoToMinigame._game.textures["title_slice_left"];
            private Texture2D transitionBottom = DalnoToMinigame._game.textures["title_slice_right"];

            /// <summary>
            /// Pixel offsets from the plate's top-left position for the layers Draw places; the
            /// ready outline sits 2 pixels up and left so it frames the plate.
            /// </summary>
            private Point plateBackdropOffset = new Point(6, 36);
            private Point platePlayerNumOffset = new Point(2, 2);
            private Point platePlayerNameOffset = new Point(6, 87);
            private Point plateReadyOutlineOffset = new Point(-2, -2);
            private Point plateArrowsOffset = new Point(2, 48);

            /// <summary>
            /// Grey tints used for the layers while the plate has no owner.
            /// </summary>
            private Color primaryNoneColor = new Color(109, 117, 141, 255);
            private Color secondaryNoneColor = new Color(74, 84, 98, 255);

            /// <summary>
            /// Parallel tables with four entries each, indexed by colorIndex: plate fill, darker
            /// detail tint, and the ready color used for the outline and the grid cursor.
            /// </summary>
            public static Color[] primaryColors = new Color[] { new Color(180, 32, 42, 255), new Color(40, 92, 196, 255), new Color(249, 163, 27, 255), new Color(20, 160, 46, 255) };
            public static Color[] secondaryColors = new Color[] { new Color(115, 23, 45, 255), new Color(20, 52, 100, 255), new Color(250, 106, 10, 255), new Color(26, 122, 62, 255) };
            public static Color[] readyColors = new Color[] { new Color(223, 62, 35, 255), new Color(36, 159, 222, 255), new Color(255, 213, 65, 255), new Color(89, 193, 53, 255) };
            /// <summary>
            /// The base button gets no textures because Draw paints every layer of the plate
            /// itself.
            /// </summary>
            public CharacterPlate(PlayerType playerType, int colorIndex, string name, Point position, CharacterSelectMenu parent, Input? inputter) : base(name, position, null, null)
            {
                this.parent = parent;
                this.playerType = playerType;
                this.inputter = inputter;
                // Above 3 there is no entry in the four-entry color tables, so construction fails
                // at once instead of later in Draw.
                if (colorIndex > 3) { throw new System.Exception($"Error in {nameof(CharacterPlate)} index {colorIndex} out of range"); }
                this.colorIndex = colorIndex;
            }

            /// <summary>
            /// Size of the plate background texture; the menu uses its width to space plates apart.
            /// </summary>
            public Point GetResolution()
            {
                return new Point(this.plateTex.Width, this.plateTex.Height);
            }

            public Color GetPrimaryColor()
            {
                return primaryColors[this.colorIndex];
            }

            public Color GetSecondaryColor()
            {
                return secondaryColors[this.colorIndex];
            }
            public Color GetReadyColor()
            {
                return readyColors[this.colorIndex];
            }


            public PlayerType GetPlayerType()
            {
                return playerType;
            }

            /// <summary>
            /// Replaces owner, input, character name and skin together; with the defaults the name
            /// becomes empty, so this clears a plate except for its ready flag.
            /// </summary>
            public void SetPlayer(PlayerType playerType, Input? inputter, string name = "", int skinIndex = 0)
            {
                this.inputter = inputter;
                this.playerType = playerType;
                this.name = name;
                this.skinIndex = skinIndex;
            }

            /// <summary>
            /// Sets only the character name and keeps the current owner, which SelectCharacter
            /// relies on after Press has set the owner.
            /// </summary>
            public void SetPlayer(string name)
            {
                this.name = name;
            }

            public void SetReady()
            {
                this.isReady = true;
            }

            public void UnsetReady()
            {
                this.isReady = false;
            }

            /// <summary>
            /// True once the plate has an owner and a non-empty name, whether or not it is ready.
            /// </summary>
            public bool HasChosenCharacter()
            {
                if (this.playerType != PlayerType.None && this.name != "")
                {
                    return true;
                }
                else return false;
            }

            /// <summary>
            /// An unowned or unnamed plate never counts as ready, even if isReady was left true by
            /// an earlier owner.
            /// </summary>
            public bool IsReady()
            {
                if (playerType == PlayerType.None || this.name == "") return false;
                else return this.isReady;
            }

            /// <summary>
            /// Pressing a CPU plate or one whose type matches the input's slot releases it;
            /// pressing an unowned plate claims it and opens the grid; a plate owned by another
            /// human slot ignores the press. Example: an input with slot value 1 pressing a P2
            /// plate clears it, while slot 0 pressing it does nothing.
            /// </summary>
            public override void Press(Input input)
            {
                // Presses are ignored while any input is focused on this plate.
                if (this.focusedBy.Count > 0) return;
                if (this.playerType == PlayerType.CPU || this.playerType == (PlayerType)input.PlayerSlot)
                {
                    this.UnsetReady();
                    this.SetPlayer(PlayerType.None, null);
                }
                else if (this.playerType == PlayerType.None)
                {
                    // Claiming a second plate from a slot that already has one makes it a CPU
                    // plate owned by that same input.
                    this.playerType = parent.GetNextPlayerType((int)input.PlayerSlot);
                    this.inputter = input;
                    this.isChoosingCharacter = true;
                    parent.StartSelectingCharacter(this, input);
                    // Being in focusedBy makes the check at the top reject further presses while
                    // the input is choosing.
                    if (!this.focusedBy.Contains(input)) this.focusedBy.Add(input);
                }
            }

            /// <summary>
            /// Draws back to front: tinted plate, character backdrop, player-number badge, name
            /// with a shadow, outlines, then the character portrait and arrows on top; every layer
            /// is multiplied by fade.
            /// </summary>
            public override void Draw(SpriteBatch b)
            {
                Color primaryColor = primaryNoneColor;
                Color secondaryColor = secondaryNoneColor;
                Color readyColor = secondaryNoneColor;
                if (!(playerType == PlayerType.None))
                {
                    primaryColor = primaryColors[this.colorIndex];
                    secondaryColor = secondaryColors[this.colorIndex];
                    readyColor = readyColors[this.colorIndex];
                }

                b.Draw(this.plateTex, this.position.ToVector2(), primaryColor * this.fade);
                if (this.name != "")
                {
                    // The backdrop key is the lower-cased name plus "backdrop", drawn at twice its
                    // size with the secondary tint.
                    Texture2D plateBackdrop = DalnoToMinigame._game.textures[this.name.ToLower() + "backdrop"];
                    Rectangle plateBackdropDest = new Rectangle(this.position + this.plateBackdropOffset, new Point(plateBackdrop.Width * 2, plateBackdrop.Height * 2));
                    b.Draw(plateBackdrop, plateBackdropDest, secondaryColor * this.fade);
                }
                Texture2D plateTexToUse;
                switch (playerType)
                {
                    case PlayerType.P1:
                        plateTexToUse = player1Tex;
                        break;

                    case PlayerType.P2:
                        plateTexToUse = player2Tex;
                        break;

                    case PlayerType.P3:
                        plateTexToUse = player3Tex;
                        break;

                    case PlayerType.P4:
                        plateTexToUse = player4Tex;
                        break;

                    case PlayerType.CPU:
                        plateTexToUse = playerCPUTex;
                        break;

                    default:
                        plateTexToUse = playerNoneTex;
                        break;
                }

                // A forced badge wins over the type-based choice, including for a None plate.
                if (forcedPlayerTypeTexture != null) plateTexToUse = forcedPlayerTypeTexture;

                b.Draw(plateTexToUse, (this.position + this.platePlayerNumOffset).ToVector2(), secondaryColor * this.fade);

                if (!(playerType == PlayerType.None))
                {
                    // The upper-cased name is drawn first in black one pixel right and down, then
                    // in normal color on top, giving a drop shadow.
                    DalnoToMinigame._game.drawTextColor(b, DalnoToMinigame._game.TextFont, name.ToUpper(), (this.position + this.platePlayerNameOffset).X + 1, (this.position + this.platePlayerNameOffset).Y + 1, Color.Black, true, 8, 8, 16);
                    DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, name.ToUpper(), (this.position + this.platePlayerNameOffset).X, (this.position + this.platePlayerNameOffset).Y, true, 8, 8, 16);
                    if (this.isReady)
                    {
                        b.Draw(this.outlineTex, (this.position + this.plateReadyOutlineOffset).ToVector2(), readyColor * this.fade);
                    }
                }
                // Drawn after the ready outline at the same spot, so a selected or choosing plate
                // shows white over the ready color.
                if (IsSelected() || isChoosingCharacter)
                {
                    b.Draw(this.outlineTex, (this.position + this.plateReadyOutlineOffset).ToVector2(), Color.White * this.fade);
                }
                if (this.name != "" && !(this.playerType == PlayerType.None))
                {
                    // Takes the top-left 80 by 80 frame of the character texture and draws it at
                    // 160 by 160, shifted 46 pixels left and 32 up so it overhangs the plate.
                    Point characterOffset = new Point(-46, -32);
                    Texture2D characterTex = DalnoToMinigame._game.textures[this.name.ToLower()];
                    Rectangle characterTexSrc = new Rectangle(new Point(0, 0), new Point(80, 80));
                    Rectangle characterTexDest = new Rectangle(this.position + characterOffset, new Point(160, 160));
                    b.Draw(characterTex, characterTexDest, characterTexSrc, Color.White * this.fade);

                    // Arrows only appear while some input is focused on a plate that already has a
                    // character.
                    if (IsFocusedByAnyone())
                    {
                        b.Draw(arrowsTex, (this.position + this.plateArrowsOffset).ToVector2(), Color.White * this.fade);
                    }
                }
            }
        }

        public string mode;
        public bool coop;
        public int lives;
        public int timeLimit;
        public int staminaAmount;

        public List<CharacterPlate> characterPlates = new List<CharacterPlate>();
        /// <summary>
        /// Plate each input is currently choosing for; StartSelectingCharacter adds the entry and
        /// SelectCharacter or UnfocusCharacterChoice removes it.
        /// </summary>
        public Dictionary<Input, CharacterPlate> activeCharacterPlates = new Dictionary<Input, CharacterPlate>();
        /// <summary>
        /// The plate index each choosing input started from, so its choice ends back on that plate.
        /// </summary>
        private Dictionary<Input, int> activeCharacterIndexInButtonList = new Dictionary<Input, int>();
        /// <summary>
        /// Grid of character cells, kept at button index 0.
        /// </summary>
        public BitmapGridChoice characterChoice;

        public Menu.BitmapLabel overlay;
        /// <summary>
        /// Virtual P1 input the scripted event sequence presses buttons on; only assigned when an
        /// event type is set.
        /// </summary>
        Input fakeInput;

        /// <summary>
        /// Makes the event's opening speech line play once.
        /// </summary>
        private bool needToFirstSpeak = true;
        /// <summary>
        /// Seconds before event input is accepted and the speech plays; counted down every Update
        /// and allowed to go negative.
        /// </summary>
        private float startSelectingCharacterTimer = 0.5f;

        //Tutorial moving-automatically
        private bool tutorialNeedsFirstAPress = true;
        private bool hasStartedSelectingCharacter = false;

        //Event moving-automatically
        float[] tutInputDelays = new float[] { 0.7f, 0.3f, 0.3f, 0.8f };
        MinigameButtons[] tutInputButtons = new MinigameButtons[] { MinigameButtons.Right, MinigameButtons.A, MinigameButtons.A, MinigameButtons.Start };

        /// <summary>
        /// Set after the first character is picked in event mode; from then on Update scripts the
        /// remaining plates and HandleInput drops inputs[0].
        /// </summary>
        private bool eventLocked = false;

        /// <summary>
        /// Seconds until the next scripted step; the first wait is random between 1 and 2.5.
        /// </summary>
        float eventNextInputDelay = Helper.RandomFloat(1, 2.5f);
        /// <summary>
        /// Index into _game.eventPlayers of the character being scripted; its plate is
        /// characterPlates[eventPlayerIndex + 1].
        /// </summary>
        int eventPlayerIndex = 0;
        int tutInputIndex = 0;

        /// <summary>
        /// Scripted step for the current plate: 0 walks to and claims the plate, 1 steers the grid
        /// cursor to the character, 2 moves on to the next plate.
        /// </summary>
        int eventCharacterPhase = 0;

        /// <summary>
        /// Column (X) and row (Y) of the target character in the grid, found in phase 0.
        /// </summary>
        int eventCurrentCharacterX = 0;
        int eventCurrentCharacterY = 0;

        /// <summary>
        /// Builds the grid and four plates, either empty or copied from earlier plates, and in
        /// event mode sets up the virtual input and plays the menu track.
        /// </summary>
        public CharacterSelectMenu(Menu prevMenu, List<CharacterPlate>? startingCharacters = null, string mode = "Infinite", int lives = 5, int timeLimit = 5, int staminaAmount = 100, bool coop = false) : base(prevMenu)
        {
            this.mode = mode;
            this.lives = lives;
            this.coop = coop;
            this.timeLimit = timeLimit;
            this.staminaAmount = staminaAmount;
            // A coop event forces coop whatever the argument says.
            if (_game.eventType == "coop") this.coop = true;

            if (_game.eventType != "")
            {
                // Reuses the first awaiting input as the scripted P1 input.
                fakeInput = awaitingInputs[0];
                fakeInput.isVirtual = true;
                fakeInput.playerSlot = PlayerSlot.P1;
            }

            SetMultiplayerInputs();
            // Left and right move between buttons, and so across plates, for these inputs until
            // one enters the grid.
            this.leftRightMovesThroughButtons[this.inputs[0]] = true;
            this.leftRightMovesThroughButtons[this.awaitingInputs[0]] = true;
            this.leftRightMovesThroughButtons[this.awaitingInputs[1]] = true;
            this.leftRightMovesThroughButtons[this.awaitingInputs[2]] = true;


            Point characterLeftTopOffset = new Point(113, 49);
            Point leftTop = new Point(86, 152);
            Point plateGap = new Point(10, 0);

            Texture2D whiteCursor = DalnoToMinigame._game.textures["character_menu_cursor_white"];
            Texture2D colorCursor = DalnoToMinigame._game.textures["character_menu_cursor_color"];
            Texture2D textureGridItem = DalnoToMinigame._game.textures["character_menu_grid_item"];
            Texture2D textureOverlay = DalnoToMinigame._game.textures["character_menu_overlay"];

            _game = CunnyFightingGame._game;
            this.characterChoice = new BitmapGridChoice("CharacterChoice", characterLeftTopOffset, whiteCursor, new Point(-2, -2), delegate (BitmapGridChoice c, Direction d, Input i)
            {
                this.UnfocusCharacterChoice(c, d, i);
            });
            // select character columns
            this.characterChoice.AddRow(8, textureGridItem);
            this.characterChoice.AddRow(8, textureGridItem);
            this.characterChoice.AddRow(6, textureGridItem);

            this.characterChoice.MakeUnselectable();
            // The three rows hold 8, 8 and 6 cells, 22 in all.
            int characterIndex = 0;
            foreach (string character in CunnyFightingGame._game.playerCharacters)
            {
                // Characters past the 22nd are logged and left out; the index still advances so
                // each further one is logged too.
                if (characterIndex >= 22)
                {
                    DalnoToMinigame.monitor.Log("Warning: Too many characters to display, ignoring " + character + ".", LogLevel.Warn);
                    characterIndex++;
                    continue;
                }
                // Cells fill row by row, 8 per row: index 17 lands in row 2, column 1.
                this.characterChoice.SetChoice(characterIndex / 8, characterIndex % 8, new BitmapGridItem(character, textureGridItem, CunnyFightingGame._game.textures[character + "button"], new Point(2, 2), delegate (BitmapGridItem c, Input i)
                {
                    this.SelectCharacter(c, i);
                }));
                characterIndex++;
            }
            // The cursor wraps around at row and column ends.
            this.characterChoice.loop_through_columns = true;
            this.characterChoice.loop_through_rows = true;
            this.characterChoice.SetCursorTextureForColor(colorCursor);
            this.buttons.Add(this.characterChoice);

            //If we already had characters selected from before, continue with them
            if (startingCharacters != null && startingCharacters.Count == 4 && startingCharacters[1] != null && startingCharacters[2] != null && startingCharacters[3] != null && startingCharacters[1] != null)
            {
                // Earlier plates are copied only when all four are present; the copies keep type,
                // name and input but get team and color indices from this menu's coop setting.
                int counter = 0;
                foreach (CharacterPlate plate in startingCharacters)
                {
                    int teamIndexToUse = counter;
                    if (this.coop)
                    {
                        if (counter < 2) teamIndexToUse = 0;
                        else teamIndexToUse = 1;
                    }
                    CharacterPlate characterPlate = new CharacterPlate(plate.playerType, teamIndexToUse, plate.GetName(), leftTop, this, startingCharacters[counter].inputter);
                    characterPlate.teamIndex = teamIndexToUse;
                    leftTop += plateGap;
                    leftTop.X += characterPlate.GetResolution().X;
                    // The ready flag is not copied, so CPU plates are marked ready again while
                    // human plates start unready.
                    if (characterPlate.playerType == PlayerType.CPU) characterPlate.SetReady();
                    characterPlates.Add(characterPlate);
                    this.buttons.Add(characterPlate);
                    counter++;
                }
            }
            else
            {
                // Four empty plates; in coop plates 0 and 1 share team and color 0, and plates 2
                // and 3 share 1.
                for (int i = 0; i < 4; i++)
                {
                    int teamIndexToUse = i;
                    if (this.coop)
                    {
                        if (i < 2) teamIndexToUse = 0;
                        else teamIndexToUse = 1;
                    }
                    CharacterPlate characterPlate = new CharacterPlate(PlayerType.None, teamIndexToUse, "", leftTop, this, null);
                    characterPlate.teamIndex = teamIndexToUse;
                    // Each plate sits one plate width plus 10 pixels right of the last: with width
                    // W the x positions are 86, 96+W, 106+2W and 116+3W.
                    leftTop += plateGap;
                    leftTop.X += characterPlate.GetResolution().X;
                    characterPlates.Add(characterPlate);
                    this.buttons.Add(characterPlate);
                }
            }



            this.overlay = new BitmapLabel("Overlay", Point.Zero, textureOverlay, 1f, false);
            this.labels.Add(this.overlay);
            // The grid starts inactive; StartSelectingCharacter activates it when a plate is
            // claimed.
            this.characterChoice.Deactivate(this.inputs[0]);


            this.background = DalnoToMinigame._game.textures["character_menu_bg"];
            this.backgroundVelocity = DEFAULT_BG_SCROLL;
            // Scrolls the background in the opposite horizontal direction to the default.
            backgroundVelocity.X *= -1;
            if (_game.eventType != "")
            {
                Audio.PlayTrack("character");
            }
        }

        /// <summary>
        /// Gives the slot's own player type unless a plate already has it, in which case the new
        /// plate becomes a CPU. Example: slot 0 while a P1 plate exists returns CPU.
        /// </summary>
        public PlayerType GetNextPlayerType(int slot)
        {
            foreach (CharacterPlate character in this.characterPlates)
            {
                if ((int)character.playerType == slot)
                {
                    return PlayerType.CPU;
                }
            }
            return (PlayerType)slot;
        }

        /// <summary>
        /// In event mode, runs one scripted step each time the delay runs out and releases the
        /// virtual buttons on the frames in between; then plays the event's opening line once and
        /// lets the base menu process input.
        /// </summary>
        public override void Update(float time)
        {
            if (eventLocked)
            {
                eventNextInputDelay -= time;
                if (eventNextInputDelay <= 0)
                {
                    // Later steps follow 0.2 to 0.4 seconds apart unless phase 2 sets another
                    // wait.
                    eventNextInputDelay = Helper.RandomFloat(0.2f, 0.4f);
                    switch (eventCharacterPhase)
                    {
                        case 0:
                            // Button position minus one is compared with eventPlayerIndex + 1, so
                            // the walk stops at button eventPlayerIndex + 2, which is
                            // characterPlates[eventPlayerIndex + 1]; for index 0 that is the
                            // second plate.
                            if (buttonPositions[fakeInput] - 1 < eventPlayerIndex + 1)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Right);
                            }
                            else if (buttonPositions[fakeInput] - 1 > eventPlayerIndex + 1)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Left);
                            }
                            else
                            {
                                // Pressing A claims the plate and moves the virtual input into the
                                // grid; the search then looks up the event character by
                                // case-insensitive name, and the phase only advances if a cell
                                // matches.
                                fakeInput.PressThisOnly(MinigameButtons.A);
                                eventCurrentCharacterX = 0;
                                eventCurrentCharacterY = 0;

                                for (int i = 0; i < this.characterChoice.GetChoices().Count; i++)
                                {
                                    for (int j = 0; j < this.characterChoice.GetChoices()[i].Count; j++)
                                    {
                                        if (this.characterChoice.GetChoices()[i][j].name.ToLower() == _game.eventPlayers[eventPlayerIndex].ToLower())
                                        {
                                            eventCurrentCharacterX = j;
                                            eventCurrentCharacterY = i;
                                            eventCharacterPhase = 1;
                                        }
                                    }
                                }
                            }

                            break;

                        case 1:
                            int cursorPosX = characterChoice.GetCursorPos(fakeInput).X;
                            // The cursor holds the row in X and the column in Y: the target row is
                            // reached first, then the column along it.
                            if (cursorPosX < eventCurrentCharacterY)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Down);
                            }
                            else if (cursorPosX > eventCurrentCharacterY)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Up);
                            }
                            else if (characterChoice.GetCursorPos(fakeInput).Y < eventCurrentCharacterX)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Right);
                            }
                            else if (characterChoice.GetCursorPos(fakeInput).Y > eventCurrentCharacterX)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.Left);
                            }
                            else if (characterChoice.GetCursorPos(fakeInput).Y == eventCurrentCharacterX)
                            {
                                fakeInput.PressThisOnly(MinigameButtons.A);
                                eventCharacterPhase = 2;
                            }
                            break;

                        case 2:
                            // Once every event character is placed, StartBehavior moves on to the
                            // match.
                            eventPlayerIndex++;
                            if (eventPlayerIndex >= _game.eventPlayers.Count)
                            {
                                StartBehavior();
                            }
                            else
                            {
                                // Plates beyond eventPlayersAmount follow after a short 0.1-second
                                // wait, the others after 1 to 2 seconds.
                                if (eventPlayerIndex >= _game.eventPlayersAmount) eventNextInputDelay = 0.1f;
                                else eventNextInputDelay = Helper.RandomFloat(1f, 2f);
                                eventCharacterPhase = 0;
                            }
                            break;
                    }
                }
                else
                {
                    // Releasing the virtual buttons between steps makes each scripted press last a
                    // single step.
                    fakeInput.ClearVirtualHeldButtons();
                }
            }

            startSelectingCharacterTimer -= time;

            // The two event types each speak their opening line once the start timer has run out.
            if (_game.eventType == "tutorial" && needToFirstSpeak && startSelectingCharacterTimer <= 0)
            {
                needToFirstSpeak = false;
                _game.characterSpeak("fighting_game_tutorial.choose_character");
            }

            if (_game.eventType == "beebzmatch" && needToFirstSpeak && startSelectingCharacterTimer <= 0)
            {
                needToFirstSpeak = false;
                _game.characterSpeak("fighting_game_beebzmatch.choose_character");
            }
            base.Update(time);
        }

        /// <summary>
        /// In event mode, input is dropped until the start timer ends; the first input after that
        /// gets A injected so it claims the plate it is on, and once the script runs inputs[0] is
        /// ignored.
        /// </summary>
        public override void HandleInput(Input input)
        {

            if (_game.eventType != "")
            {
                if (startSelectingCharacterTimer > 0) return;
                if (startSelectingCharacterTimer <= 0 && tutorialNeedsFirstAPress)
                {
                    input.justPressed.Add(MinigameButtons.A);
                    base.HandleInput(input);
                    tutorialNeedsFirstAPress = false;
                }
                else if (eventLocked)
                {
                    if (input.Equals(inputs[0])) return;
                    base.HandleInput(input);
                }
                else base.HandleInput(input);
            }
            else base.HandleInput(input);
        }

        /// <summary>
        /// Event mode ignores back. Inside the grid, back cancels the choice; otherwise it releases
        /// every plate this input owns and leaves the menu only if no plate was owned beforehand,
        /// so leaving a filled screen takes a second press.
        /// </summary>
        public override void BackBehavior(Input input)
        {
            if (_game.eventType != "") return;
            bool anyPlateOwned = false;
            if (!this.buttons[this.buttonPositions[input]].IsFocused(input))
            {
                foreach (CharacterPlate c in this.characterPlates)
                {
                    if (!(c.GetPlayerType() == PlayerType.None)) anyPlateOwned = true;
                    if (c.inputter != null && c.inputter.Equals(input))
                    {
                        c.SetPlayer(PlayerType.None, null);
                    }
                }
            }
            else if (this.buttons[this.buttonPositions[input]].IsFocused(input))
            {
                // No grid is passed here; UnfocusCharacterChoice does not read that argument.
                this.UnfocusCharacterChoice(null!, Direction.None, input);
                return;
            }
            if (!anyPlateOwned)
            {
                Audio.StopTrack();
                base.BackBehavior(input);
            }
        }

        /// <summary>
        /// Waits while anyone is choosing in the grid, then counts ready CPU plates and human
        /// plates with a character. Two or more start the tutorial or beebzmatch match, or else
        /// open the level select menu.
        /// </summary>
        public override void StartBehavior()
        {
            if (characterChoice.IsFocusedByAnyone()) return;
            List<CharacterPlate> chosenCharacters = new List<CharacterPlate>();
            foreach (CharacterPlate c in this.characterPlates)
            {
                if (c.playerType == PlayerType.CPU && c.IsReady())
                {
                    chosenCharacters.Add(c);
                }
                else if ((c.playerType == PlayerType.P1 || c.playerType == PlayerType.P2 || c.playerType == PlayerType.P3 || c.playerType == PlayerType.P4) && c.HasChosenCharacter())
                {
                    chosenCharacters.Add(c);
                }
            }
            if (chosenCharacters.Count > 1)
            {
                if (_game.eventType == "tutorial")
                {
                    CunnyFightingGame._game.StartTransition(CunnyFightingGame.GameStates.TutorialMatch);
                }
                else if (_game.eventType == "beebzmatch")
                {
                    CunnyFightingGame._game.StartTransition(CunnyFightingGame.GameStates.BeebzMatch);
                }
                else
                {
                    // Stored on the game and handed to LevelSelectMenu.
                    _game.lastCharacterSelectMenu = this;
                    if (_game.eventType != "") Audio.PlaySound("menu_go");
                    LevelSelectMenu nextMenu = new LevelSelectMenu(_game.lastCharacterSelectMenu);
                    CunnyFightingGame._game.GoToMenu(nextMenu, true);
                }
            }
        }

        /// <summary>
        /// Records which plate the input is choosing for and the button it came from, then moves
        /// the input onto the grid at button 0, tints its cursor with the plate's ready color and
        /// presses the grid so it takes focus.
        /// </summary>
        public void StartSelectingCharacter(CharacterPlate forSlot, Input input)
        {
            this.leftRightMovesThroughButtons[input] = false;
            this.activeCharacterPlates[input] = forSlot;
            this.activeCharacterPlates[input].isChoosingCharacter = true;
            this.activeCharacterIndexInButtonList[input] = this.buttonPositions[input];

            this.characterChoice.Activate();
            this.characterChoice.SetColorForInput(input, this.activeCharacterPlates[input].GetReadyColor());
            this.ChangeButtonSelectionTo(0, input);
            this.buttons[this.buttonPositions[input]].Press(input);
            if (_game.eventType != "")
            {
                // For plates 1 to eventPlayersAmount, the plate being claimed shows the badge for
                // its own position, so plate index 1 uses character_menu_plate_p2 even though the
                // virtual input is P1.
                for (int i = 1; i < CunnyFightingGame._game.eventPlayersAmount + 1; i++)
                {
                    if (forSlot.Equals(this.characterPlates[i])) this.characterPlates[i].forcedPlayerTypeTexture = DalnoToMinigame._game.textures["character_menu_plate_p" + (i + 1).ToString()];
                }
            }
        }

        /// <summary>
        /// Cancels a choice: returns the input to the plate it left, clears that plate back to
        /// unowned and drops the input's entry. It needs an earlier StartSelectingCharacter for the
        /// same input, or the dictionary lookups throw.
        /// </summary>
        public void UnfocusCharacterChoice(BitmapGridChoice choiceGrid, Direction fromDirection, Input input)
        {
            this.leftRightMovesThroughButtons[input] = true;
            this.characterChoice.Deactivate(input);
            this.ChangeButtonSelectionTo(this.activeCharacterIndexInButtonList[input], input);
            this.activeCharacterPlates[input].isChoosingCharacter = false;
            this.activeCharacterPlates[input].SetPlayer(PlayerType.None, null);
            this.activeCharacterPlates[input].Unfocus(input);
            this.activeCharacterPlates[input].Select(input);
            this.activeCharacterPlates.Remove(input);
        }

        /// <summary>
        /// Completes a choice: returns the input to its plate, names the plate after the chosen
        /// cell while keeping its owner, readies CPU plates at once and drops the input's entry.
        /// </summary>
        public void SelectCharacter(BitmapGridItem choice, Input input)
        {
            this.leftRightMovesThroughButtons[input] = true;
            this.characterChoice.Deactivate(input);
            this.ChangeButtonSelectionTo(this.activeCharacterIndexInButtonList[input], input);
            this.activeCharacterPlates[input].isChoosingCharacter = false;
            this.activeCharacterPlates[input].SetPlayer(choice.name);
            if (this.activeCharacterPlates[input].playerType == PlayerType.CPU) this.activeCharacterPlates[input].SetReady();
            this.activeCharacterPlates[input].Unfocus(input);
            this.activeCharacterPlates[input].Select(input);
            this.activeCharacterPlates.Remove(input);
            if (_game.eventType != "")
            {
                // The first completed pick in event mode hands the remaining plates to the
                // scripted sequence in Update.
                eventLocked = true;
            }
        }

        public override void Draw(SpriteBatch b)
        {
            base.Draw(b);
        }
    }
}
