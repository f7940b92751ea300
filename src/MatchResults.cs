/*
 * Builds the post-match results menu in two phases. The constructor lays out a podium scene: the
 * winner, or both coop teammates at indices 0 and 1, with backdrop, win pose, laurel and name, and
 * the remaining participants stacked from last place upward with losing pose, nameplate and place
 * badge. ShowDetails later covers that scene with a per-player stats table. StartBehavior drives
 * the order: its first call opens the table, and a call after the table's effects finish reports
 * the outcome to any running event and moves on. itemsToHide collects the podium labels that the
 * table fades out, and the nested PlayerSlotLabel draws the tinted plate and player sign used in
 * both phases.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaRel
{
    class MatchResults : Menu
    {
        /// <summary>
        /// Own copy of the ranking, index 0 first; ShowDetails rewrites it in place by team in
        /// coop, so the caller's list is left as given.
        /// </summary>
        private Player[] participantsSorted;
        public BitmapLabel overlay;
        private string stageName;
        private bool coop;
        /// <summary>
        /// Screen anchors for the loser column; the slot, place, nameplate and sprite offsets below
        /// are added to whichever per-loser anchor the constructor computes.
        /// </summary>
        private Point offsetLosersStart = new Point(193, 27);
        private Point offsetLosersStartCoop = new Point(186, 74);
        private Point offsetLosersPlaceCoop = new Point(120, 224);
        private Point offsetLoserSlot = new Point(0, 0);
        private Point offsetLoserPlace = new Point(-11, 27);
        private Point offsetLoserNamePlate = new Point(-55, 46);
        private Point offsetLoserSprite = new Point(-48, -15);

        /// <summary>
        /// Step between losers: each worse place sits this far from the one before it, so the
        /// column runs down and to the left from second place.
        /// </summary>
        private Point offsetBetweenLosers = new Point(-22, 84);
        private Point offsetWinnerSlot = new Point(419, 15);
        /// <summary>
        /// Instance initialisers run after the static ones, so winnerXAxis already holds 349 here
        /// even though it is declared further down.
        /// </summary>
        private Point offsetWinnerLaurel = new Point(winnerXAxis, 186);
        private Point offsetWinnerName = new Point(winnerXAxis, 240);
        private Point offsetWinnerSprite = new Point(winnerXAxis, 100);
        /// <summary>
        /// Horizontal shift used to pull the two coop winners' sprites apart.
        /// </summary>
        private int offsetCoopWinnerSpriteDiff = 44;
        private Point offsetWinnerBackdrop = new Point(425, 189);
  
        /// <summary>
        /// Looked up once, when the class is first used, so the game object and its texture table
        /// must be ready by then and must hold every key named here.
        /// </summary>
        private static Texture2D edgesTex = DalnoToMinigame._game.textures["results_edges"];
        private static Texture2D player1TextTex = DalnoToMinigame._game.textures["results_player_1"];
        private static Texture2D player2TextTex = DalnoToMinigame._game.textures["results_player_2"];
        private static Texture2D player3TextTex = DalnoToMinigame._game.textures["results_player_3"];
        private static Texture2D player4TextTex = DalnoToMinigame._game.textures["results_player_4"];
        private static Texture2D cpuTextTex = DalnoToMinigame._game.textures["results_player_cpu"];
        private static Texture2D slotPlateLongTex = DalnoToMinigame._game.textures["results_plate_long"];
        private static Texture2D slotPlateShortTex = DalnoToMinigame._game.textures["results_plate_short"];
        private static Texture2D separatorTex = DalnoToMinigame._game.textures["results_seperator"];
        private static Texture2D firstTexBig = DalnoToMinigame._game.textures["results_1st_big"];
        private static Texture2D firstTex = DalnoToMinigame._game.textures["results_1st"];
        private static Texture2D secondTex = DalnoToMinigame._game.textures["results_2nd"];
        private static Texture2D thirdTex = DalnoToMinigame._game.textures["results_3rd"];
        private static Texture2D fourthTex = DalnoToMinigame._game.textures["results_4th"];
        private static Texture2D loserNameplateTex = DalnoToMinigame._game.textures["results_name_plate_small"];
        private static Texture2D subOverlayTex = DalnoToMinigame._game.textures["results_sub_overlay"];
        private static Texture2D teambacktex = DalnoToMinigame._game.textures["results_team_back"];
        private static Texture2D team1fronttex = DalnoToMinigame._game.textures["results_team_1"];
        private static Texture2D team2fronttex = DalnoToMinigame._game.textures["results_team_2"];
        private static int winnerXAxis = 349;

        /// <summary>
        /// Reassigned on each pass of the winner loop, so in coop they hold the labels for index 1;
        /// StartBehavior and ShowDetails read them afterwards.
        /// </summary>
        private PlayerSlotLabel winnerSlotLabel;
        private BitmapLabel winnerLaurel;
        private BitmapLabel stagePreviewLabel;
        private BitmapLabel winnerBackdrop;
        private BitmapTextLabel winnerNameLabel;
        private BitmapLabel winnerPose;

        private Texture2D stagePreview = DalnoToMinigame.EMPTY_TEXTURE;

        private Level levelPlayed;

        /// <summary>
        /// Set once ShowDetails has built the table; StartBehavior uses it to choose between
        /// opening the table and leaving the menu.
        /// </summary>
        private bool showingDetails = false;
        private bool noContest;
        /// <summary>
        /// Podium labels that ShowDetails fades out; the poses and shadows are deliberately not
        /// added here.
        /// </summary>
        private List<MenuItem> itemsToHide = new List<MenuItem>();

        public MatchResults(List<Player> participantsSorted, bool noContest, Level.GameModes gameMode, bool coop, string stageName, Level levelPlayed) : base(null)
        {
            this.noContest = noContest;
            this.coop = coop;
            // The copy keeps this menu's order independent of the list passed in.
            this.participantsSorted = new Player[participantsSorted.Count];
            participantsSorted.CopyTo(this.participantsSorted);
            this.stageName = stageName;
            overlay = new BitmapLabel("Overlay", Point.Zero, edgesTex, 1, false);

            stagePreview = LevelSelectMenu.GetPreviewTextureForLevel(stageName);

            this.levelPlayed = levelPlayed;


            // Number of leading entries shown as winners: one, or two in coop. The loser loop
            // starts right after them.
            int maxPlayer = 1;
            if(coop)
            {
                maxPlayer = 2;
            }

            // With no participants, no winner labels are built and winnerSlotLabel stays null,
            // which StartBehavior checks for.
            if(participantsSorted.Count > 0)
            {
                // Shifted left by width / 2.75 so the preview is partly off the left edge; a
                // 550-wide preview starts at x -200.
                stagePreviewLabel = new BitmapLabel("Preview Stage " + stageName, new Point((int)(stagePreview.Width / 2.75f) * -1, 0), stagePreview, 1, false);
                labels.Add(stagePreviewLabel);

                for(int i = 0; i < maxPlayer; i++)
                {

                    // These offsets are fields, so the shifts carry from one pass to the next:
                    // index 0 draws its sprite at x 349 + 44 = 393, then index 1 moves its slot
                    // down 24 (y 39), its backdrop left 146 (x 279) and its sprite back 88 (x
                    // 305).
                    if(coop && i == 0)
                    {
                        offsetWinnerSprite.X += offsetCoopWinnerSpriteDiff;
                    }
                    if(coop && i == 1)
                    {
                        offsetWinnerSlot.Y += 24;
                        offsetWinnerBackdrop.X -= 146;
                        offsetWinnerSprite.X -= offsetCoopWinnerSpriteDiff * 2;
                    }

                    Player p = participantsSorted[i];

                    CharacterSelectMenu.PlayerType type = CharacterSelectMenu.PlayerType.None;
                    Color primaryColor = Color.White;
                    Color secondaryColor = Color.Black;
                    // A player without a character plate gets no sign type and a white plate with
                    // a black sign.
                    if (p.characterPlate != null)
                    {
                        type = p.characterPlate.GetPlayerType();
                        primaryColor = p.characterPlate.GetPrimaryColor();
                        secondaryColor = p.characterPlate.GetSecondaryColor();
                    }
                    winnerSlotLabel = new PlayerSlotLabel(type, primaryColor, secondaryColor, "Player Plate " + p.debugName, offsetWinnerSlot, this);

                    winnerLaurel = new BitmapLabel("Winner Laurel", offsetWinnerLaurel, firstTexBig, 1, false);
                    winnerLaurel.MakeCentered();

                    string name = p.charactername;
                    // In coop the name shown is the team text rather than the character, and
                    // ShowDetails later tests it for "2".
                    if (coop && p.characterPlate.teamIndex == 0) name = "TEAM 1"; else if (coop) name = "TEAM 2";

                    winnerNameLabel = new BitmapTextLabel(name , offsetWinnerName, Color.White, 2, 0, null, 8, 8, 16);
                    winnerNameLabel.SetBigText(false);
                    winnerNameLabel.MakeCentered();

                    // Backdrop key is the lowercased character name followed by "backdrop".
                    Texture2D backdropTex = DalnoToMinigame._game.textures[p.charactername.ToLower() + "backdrop"];
                    winnerBackdrop = new BitmapLabel(p.charactername + " Backdrop", offsetWinnerBackdrop, backdropTex, 3, false);
                    winnerBackdrop.MakeCentered();
                    // Multiplying a Color by 0.55 scales every channel, alpha included, so the
                    // backdrop draws at 55% strength.
                    winnerBackdrop.SetColor(Color.White * 0.55f);


                    winnerPose = new BitmapLabel(p.charactername + " Win Pose", offsetWinnerSprite, p.winningPoseTexture, 4, false);
                    winnerPose.MakeCentered();

                    // Same pose shifted 4 px right and down; added to labels before the pose so it
                    // sits behind it.
                    BitmapLabel winnerPoseShadow = new BitmapLabel(p.charactername + " Win Pose", offsetWinnerSprite + new Point(4, 4), p.winningPoseShadowTexture, 4, false);
                    winnerPoseShadow.MakeCentered();

                    //try to see if this is a fake coop
                    if (CunnyFightingGame._game.eventType != "" && type != CharacterSelectMenu.PlayerType.None)
                    {
                        winnerSlotLabel.typeOverrideText = GetFakePlayerTextureFor(p.charactername);
                    }

                    // On a no-contest result the winner labels are built but never shown, yet they
                    // still go into itemsToHide below.
                    if (!noContest)
                    {
                        labels.Add(winnerBackdrop);
                        labels.Add(winnerPoseShadow);
                        labels.Add(winnerPose);
                        labels.Add(winnerLaurel);
                        labels.Add(winnerNameLabel);
                        labels.Add(winnerSlotLabel);
                    }

                    itemsToHide.Add(winnerBackdrop);
                    itemsToHide.Add(winnerSlotLabel);
                    itemsToHide.Add(winnerLaurel);
                    itemsToHide.Add(winnerNameLabel);


                }

                // The results track only starts when there is at least one participant.
                Audio.PlayTrack("results2", true);
                
            }
            

            // In a free-for-all, second place always lands on offsetLosersStart and each worse
            // place is one step further on. With four players the anchor starts at (193,27) + 2 ×
            // (-22,84) = (149,195) for fourth, then moves to (171,111) for third and (193,27) for
            // second.
            Point pointOff = offsetLosersStart + new Point(offsetBetweenLosers.X * (participantsSorted.Count - 2), offsetBetweenLosers.Y * (participantsSorted.Count - 2));
            // In coop, the first loser drawn starts one step past the coop anchor: with four
            // players that is (164,158) for index 3 and (186,74) for index 2.
            if (coop) pointOff = offsetLosersStartCoop + offsetBetweenLosers;

            // Walks from the last index down to just after the winners, so index 0, plus index 1
            // in coop, is never drawn here.
            for (int i = participantsSorted.Count - 1; i > maxPlayer - 1; i--)
            {
                Player p = participantsSorted[i];

                CharacterSelectMenu.PlayerType type = CharacterSelectMenu.PlayerType.None;
                Color primaryColor = Color.White;
                Color secondaryColor = Color.Black;
                if(p.characterPlate != null)
                {
                    type = p.characterPlate.GetPlayerType();
                    primaryColor = p.characterPlate.GetPrimaryColor();
                    secondaryColor = p.characterPlate.GetSecondaryColor();
                }

                Texture2D place = secondTex;

                // Badge follows the index: 1 gives second, 2 third and anything higher fourth.
                // Index 0 never reaches this loop.
                if (i == 1) place = secondTex; 
                else if( i == 2) place = thirdTex;
                else place = fourthTex;

                PlayerSlotLabel slotLabel = new PlayerSlotLabel(type, primaryColor, secondaryColor, p.charactername, pointOff + offsetLoserSlot, this);

                BitmapLabel namePlateAsset = new BitmapLabel("Nameplate "+ p.debugName, pointOff + offsetLoserNamePlate, loserNameplateTex, 1, false);
                BitmapLabel posePlateAsset = new BitmapLabel("Loserpose " + p.debugName, pointOff + offsetLoserSprite, p.losingPoseTexture, 2, true);
                BitmapLabel placeLabel = new BitmapLabel("Loser place " + i.ToString(), pointOff + offsetLoserPlace, place, 1, false);

                // The name text is placed 2 px right and 1 px down from the nameplate's own
                // position.
                BitmapTextLabel loserName = new BitmapTextLabel(p.charactername, namePlateAsset.position + new Point(2, 1), Color.White, 1, 0, null, 8, 8, 16);
                loserName.SetLittleText(8);

                if (!noContest)
                {
                    labels.Add(posePlateAsset);
                    labels.Add(namePlateAsset);
                    // Coop losers get no individual badge; one shared second-place badge is added
                    // after the loop.
                    if (!coop) labels.Add(placeLabel);
                    labels.Add(slotLabel);
                    labels.Add(loserName);
                }

                if (CunnyFightingGame._game.eventType != "" && type != CharacterSelectMenu.PlayerType.None)
                {
                    slotLabel.typeOverrideText = GetFakePlayerTextureFor(p.charactername);
                }

                itemsToHide.Add(namePlateAsset);
                if (!coop) itemsToHide.Add(placeLabel);
                itemsToHide.Add(slotLabel);
                itemsToHide.Add(loserName);

                // Subtracting the step moves the anchor up and right, toward the better-placed
                // slot.
                pointOff -= offsetBetweenLosers;
            }

            //if coop display "2" again
            if (coop)
            {
                // Single second-place badge for the losing coop team, at a fixed position.
                BitmapLabel label = new BitmapLabel("Loser place 2", offsetLosersPlaceCoop, secondTex, 1, false);
                labels.Add(label);
                itemsToHide.Add(label);
            }

            background = DalnoToMinigame._game.textures["character_menu_bg"];
            // Reuses the default scroll speed with its horizontal direction reversed.
            backgroundVelocity = DEFAULT_BG_SCROLL;
            backgroundVelocity.X *= -1;

            if (noContest)
            {
                BitmapTextLabel noContestLabel = new BitmapTextLabel("No Contest", new Point((int)CunnyFightingGame._game.screenWidth / 2, (int)CunnyFightingGame._game.screenHeight / 2), Color.White, 2, 0, null, 8, 8, 16);
                noContestLabel.SetBigText(false);
                noContestLabel.MakeCentered();
                labels.Add(noContestLabel);
            }

            // showingDetails is still false here, so StartBehavior goes straight to ShowDetails,
            // and a no-contest result opens the stats table under the "No Contest" label.
            if (noContest)
            {
                StartBehavior();
            }
        }

        /// <summary>
        /// Return the player sign used for a given name
        /// In the case of a fakecoop this might return a different sign like CPU while the playing actually P1
        /// </summary>
        /// <param name="playerName"></param>
        /// <returns></returns>
        private Texture2D GetFakePlayerTextureFor(string playerName)
        {
            // Defaults to the CPU sign. Every roster entry is checked, and the last
            // case-insensitive match decides: a name matching eventPlayers[1] gives
            // "results_player_3".
            string name = "cpu";
            for (int i = 0; i < CunnyFightingGame._game.eventPlayersAmount; i++)
            {
                //if finds the given player return id, offset by 2 to match the name of the texture
                if (CunnyFightingGame._game.eventPlayers[i].ToLower() == playerName.ToLower()) name = (i + 2).ToString();
            }

            return DalnoToMinigame._game.textures["results_player_" + name];
        }

        public override void StartBehavior()
        {
            // The first call, and any call while the table's effects are still running, goes to
            // ShowDetails. Only once showingDetails is set and AreMenuItemsEffectsDone returns
            // true does the menu move on.
            if(showingDetails && AreMenuItemsEffectsDone())
            {
                //in case of beebz match, reset everything
                if(CunnyFightingGame._game.eventType == "tutorial" || CunnyFightingGame._game.eventType == "beebzmatch")
                {
                    // Clears held, pressed and released state on every input so the input that
                    // closed this screen does not carry into the next stage.
                    foreach (Input i in inputs)
                    {
                        i.ClearVirtualHeldButtons();
                        i.pressed.Clear();
                        i.justPressed.Clear();
                        i.justPressedKeys.Clear();
                        i.justReleased.Clear();
                    }

                    //every match will continue to next stage
                    if (winnerSlotLabel != null)
                    {
                        // The name is matched case-insensitively against "player 1". The winner's
                        // slot label was named "Player Plate " plus its debugName, so the result
                        // depends on that debugName. Without a winner label, false is passed.
                        string name = winnerSlotLabel.GetName();
                        if (name.ToLower().Contains("player 1"))
                            CunnyFightingGame._game.advanceEventFromBeebzMatch(true);
                        else
                            CunnyFightingGame._game.advanceEventFromBeebzMatch(false);
                    }
                    else
                    {
                        CunnyFightingGame._game.advanceEventFromBeebzMatch(false);
                    }
                }
                else
                {
                    // Reports "0" when the winner's slot name contains "player 1" and "1"
                    // otherwise. With no winner label, nothing is reported.
                    if (CunnyFightingGame._game.eventType == "duel")
                    {
                        //we want to know who won in the case of an fakecoop
                        if (winnerSlotLabel != null)
                        {
                            string name = winnerSlotLabel.GetName();
                            if (name.ToLower().Contains("player 1"))
                                CunnyFightingGame._game.advanceEventFromMatch("0");
                            else
                                CunnyFightingGame._game.advanceEventFromMatch("1");
                        }
                    }

                    else if(CunnyFightingGame._game.eventType == "coop")
                    {
                        if (winnerSlotLabel != null)
                        {
                            // Reads the name label, which holds "TEAM 1" or "TEAM 2" in coop and
                            // belongs to the second winner pass.
                            string name = winnerNameLabel.GetName();
                            if (name.ToLower().Contains("team 1"))
                                CunnyFightingGame._game.advanceEventFromMatch("0");
                            else
                                CunnyFightingGame._game.advanceEventFromMatch("1");
                        }
                    }
                    // With no event, advanceEventFromMatch has quit the minigame.
                    if (CunnyFightingGame._game == null) return;

                    //get the cpu levels, these are getting reset when starting a new level
                    List<CharacterSelectMenu.CharacterPlate> levelsCPU = new List<CharacterSelectMenu.CharacterPlate>();
                    foreach (Player p in levelPlayed.GetAllPlayers())
                    {
                        //store levels
                        levelsCPU.Add(p.characterPlate);
                    }

                    // Plays the confirm sound and stops the results track before switching menus.
                    Audio.PlaySound("menu_go");
                    Audio.StopTrack();
                    // A match started from the debug menu has no character select to go back to.
                    if (CunnyFightingGame._game.lastCharacterSelectMenu == null)
                        CunnyFightingGame._game.reset();
                    else
                        CunnyFightingGame._game.GoToMenu(CunnyFightingGame._game.lastCharacterSelectMenu, true);
                }
            }
            else
            {
                // ShowDetails returns at once if the table is already built, so a press during the
                // fade does nothing.
                ShowDetails();
            }
        }


        public void ShowDetails()
        {
            // Without this guard a repeat call would add every label again and reorder
            // participantsSorted a second time.
            if (showingDetails) return;

            // Fade length shared by every detail label and by the fade-out of itemsToHide.
            float time = 0.2f;
            Texture2D overLayLeft = DalnoToMinigame._game.textures["title_slice_left"];
            Texture2D overLayRight = DalnoToMinigame._game.textures["title_slice_right"];

            // The left slice starts fully above and left of the origin; the right one starts down
            // and right by its own width and height.
            Point startPos = new Point(overLayLeft.Width * -1, overLayLeft.Height * -1);
            Point startPos2 = new Point(overLayRight.Width, overLayRight.Height);

            BitmapLabel overlayOne = new BitmapLabel("", startPos, overLayLeft, 1, false);
            BitmapLabel overlayTwo = new BitmapLabel("", startPos2, overLayRight, 1, false);

            float startT = 0;
            float inBetween = 0.05f;

            // Two motions are queued per slice: one toward the origin and one back to its start
            // position, the second keyed at startT + inBetween (0.05).
            overlayOne.AddMotion(0, startT, new Point(0, 0), null, "Motion");
            overlayTwo.AddMotion(0, startT, new Point(0, 0), null, "Motion");

            overlayOne.AddMotion(startT + inBetween, startT, startPos, null, "Motion");
            overlayTwo.AddMotion(startT + inBetween, startT, startPos2, null, "Motion");

            BitmapLabel blackFade = new BitmapLabel("Details Overlay", Point.Zero, subOverlayTex, 1, false);

            // Unlike the other fades, which use 1, the darkening sheet uses 0.85, and it runs over
            // 0.01 instead of time.
            blackFade.AddFade(startT, 0.01f, 0.85f, 0, "Fade");
            labels.Add(blackFade);

            overlay.AddFade(startT, time, 1, 0, "Fade");
            labels.Add(overlay);

            BitmapLabel bitmapLabel = new BitmapLabel("Details Sep", new Point(9, 160), separatorTex, 1, false);
            bitmapLabel.AddFade(startT, time, 1, 0, "Fade");
            labels.Add(bitmapLabel);

            // Column layout: player i sits at x = 173 + 85 × i, which gives 173, 258, 343 and 428
            // for four players.
            int topOffset = 173;
            int advance = 85;

            //pictures
            int detailOffset = 18;
            int textOffset = 42;

            //stats
            int statsOffset = 74;
            int statsAdvance = 36;
            int betweenStatsJump = 5;

            //total
            int totalOffset = 70;
            int totalAdvance = 235;

            int currentAdvance = statsOffset;
            int textSize = 1;

            // Row headers, drawn at x 70 to the left of the player columns.
            for(int i = 0; i < 4; i++)
            {
                string text = "KOs";

                if(i == 1)
                {
                    text = "FALLS";
                }

                if(i == 2)
                {
                    text = "SDs";
                }

                if (i == 3)
                {
                    currentAdvance += betweenStatsJump;
                    text = "TOTAL";
                }

                BitmapTextLabel blKOsTotal = new BitmapTextLabel(text, new Point(totalOffset, currentAdvance), Color.White, textSize, 0, null, 8, 8, 16);
                blKOsTotal.MakeCentered();
                blKOsTotal.SetBigText(true);
                blKOsTotal.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(blKOsTotal);

                currentAdvance += statsAdvance;
            }


            //order players by team
            if (coop)
            {
                // Team 0 players are inserted at the front and the rest appended, which reverses
                // team 0's relative order: with the team index in brackets, A(1), B(0), C(0), D(1)
                // becomes C(0), B(0), A(1), D(1).
                List<Player> listP = new List<Player>();
                foreach(Player p in participantsSorted)
                {
                    if (p.characterPlate.teamIndex == 0)
                        listP.Insert(0, p);
                    else
                        listP.Add(p);
                }
                // Writes the new order back into the same array, so the columns, laurels and team
                // colors below all follow it.
                listP.CopyTo(participantsSorted);
            }

            for (int i = 0; i < participantsSorted.Length; i++)
            {
                Player p = participantsSorted[i];

                CharacterSelectMenu.PlayerType type = CharacterSelectMenu.PlayerType.None;
                Color primaryColor = Color.White;
                Color secondaryColor = Color.Black;
                if (p.characterPlate != null)
                {
                    type = p.characterPlate.GetPlayerType();
                    primaryColor = p.characterPlate.GetPrimaryColor();
                    secondaryColor = p.characterPlate.GetSecondaryColor();
                }
                // Each column's slot label sits at its column x and at y 42.
                PlayerSlotLabel slotLabel = new PlayerSlotLabel(type, primaryColor, secondaryColor, p.charactername, new Point(topOffset + advance * i, textOffset), this);
                
                slotLabel.MakeCentered();
                slotLabel.AddFade(startT, time, 1, 0, "Fade");

                if (CunnyFightingGame._game.eventType != "" && type != CharacterSelectMenu.PlayerType.None)
                {
                    slotLabel.typeOverrideText = GetFakePlayerTextureFor(p.charactername);
                }

                // In coop the individual slot is not shown; the team badges added further down
                // take its place in that row.
                if (!coop) labels.Add(slotLabel);

                // Icon key is the lowercased character name followed by "icon".
                BitmapLabel charPic = new BitmapLabel("Icon" + p.charactername, new Point(topOffset + advance * i, detailOffset), DalnoToMinigame._game.textures[p.charactername.ToLower() + "icon"], 2, false);
                charPic.MakeCentered();
                charPic.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(charPic);


                int currentAdvanceP = statsOffset;

                BitmapTextLabel blKOsTotal = new BitmapTextLabel(p.GetKnockoutsMade().ToString(), new Point(topOffset + advance * i, currentAdvanceP), Color.White, textSize, 0, null, 8, 8, 16);
                blKOsTotal.MakeCentered();
                blKOsTotal.SetBigText(false);
                blKOsTotal.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(blKOsTotal);

                currentAdvanceP += statsAdvance;

                // The FALLS row shows GetTimesKnockedOutByAnotherPlayer, while self-destructs get
                // their own SDs row.
                BitmapTextLabel blKOsFalls = new BitmapTextLabel(p.GetTimesKnockedOutByAnotherPlayer().ToString(), new Point(topOffset + advance * i, currentAdvanceP), Color.White, textSize, 0, null, 8, 8, 16);
                blKOsFalls.MakeCentered();
                blKOsFalls.SetBigText(false);
                blKOsFalls.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(blKOsFalls);

                currentAdvanceP += statsAdvance;

                BitmapTextLabel blKOsSD = new BitmapTextLabel(p.SelfDestructs.ToString(), new Point(topOffset + advance * i, currentAdvanceP), Color.White, textSize, 0, null, 8, 8, 16);
                blKOsSD.MakeCentered();
                blKOsSD.SetBigText(false);
                blKOsSD.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(blKOsSD);

                // The extra 5 keeps the total aligned with the TOTAL header.
                currentAdvanceP += statsAdvance + betweenStatsJump;

                BitmapTextLabel blKOsResult = new BitmapTextLabel(p.GetKOScore().ToString(), new Point(topOffset + advance * i, currentAdvanceP), Color.White, textSize, 0, null, 8, 8, 16);
                blKOsResult.MakeCentered();
                blKOsResult.SetBigText(false);
                blKOsResult.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(blKOsResult);


                Texture2D placeTex;
                // Laurels follow the column index, which outside coop is still the original
                // ranking.
                if (i == 0) placeTex = firstTex; else if(i == 1) placeTex = secondTex; else if (i == 2) placeTex = thirdTex; else placeTex = fourthTex;

                BitmapLabel blPlace = new BitmapLabel("Laurel " + p.charactername, new Point(topOffset + advance * i, totalAdvance), placeTex, 1, false);
                blPlace.MakeCentered();
                blPlace.AddFade(0, time, 1, 0, "Fade");
                // Only a decided free-for-all shows per-player laurels; coop shows two team
                // laurels instead.
                if (!noContest && !coop) labels.Add(blPlace);
            }

            // Fades out the podium labels collected by the constructor, timed from each item's
            // GetRunTime() and with the last two fade values reversed from the fade-ins. Poses and
            // shadows were never collected and are left as they are.
            foreach(MenuItem menuItem in itemsToHide)
            {
                menuItem.AddFade(menuItem.GetRunTime(), time, 0, 1, "Fade");
            }



            if (coop)
            {
                Color winnerColor = Color.Gray;
                Color loserColor = Color.Gray;
                foreach(Player p in participantsSorted)
                {
                    // winnerColor ends up as the primary color of the last team 0 player seen and
                    // loserColor as that of the last other-team player, whichever team won. Gray
                    // remains if a team has nobody.
                    if (p.characterPlate.teamIndex == 0) winnerColor = p.characterPlate.GetPrimaryColor();
                    else loserColor = p.characterPlate.GetPrimaryColor();
                }

                // Team badges sit midway between paired columns: 173 + 42 = 215 between columns 0
                // and 1, and 173 + 170 + 42 = 385 between columns 2 and 3, which matches the
                // team-0-first order.
                int p1offset = topOffset + advance/2;
                int p2offset = topOffset + advance*2 + advance / 2;

                BitmapLabel team1Back = new BitmapLabel("a", new Point(p1offset, textOffset), teambacktex, 1, false);
                team1Back.MakeCentered();
                team1Back.SetColor(winnerColor);
                team1Back.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(team1Back);

                BitmapLabel team2Back = new BitmapLabel("a", new Point(p2offset, textOffset), teambacktex, 1, false);
                team2Back.MakeCentered();
                team2Back.SetColor(loserColor);
                team2Back.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(team2Back);

                BitmapLabel team1Front = new BitmapLabel("a", new Point(p1offset, textOffset), team1fronttex, 1, false);
                team1Front.MakeCentered();
                team1Front.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(team1Front);

                BitmapLabel team2Front = new BitmapLabel("a", new Point(p2offset, textOffset), team2fronttex, 1, false);
                team2Front.MakeCentered();
                team2Front.AddFade(startT, time, 1, 0, "Fade");
                labels.Add(team2Front);

                Texture2D firstP = firstTex;
                Texture2D secondP = secondTex;

                // When the name text contains "2" (TEAM 2), the two laurels swap so the second
                // badge shows first place.
                if(winnerNameLabel.GetName().Contains("2"))
                {
                    firstP = secondTex;
                    secondP = firstTex;
                }

                if (!noContest)
                {
                    BitmapLabel team1Laurel = new BitmapLabel("Laurel 1", new Point(p1offset, totalAdvance), firstP, 1, false);
                    team1Laurel.MakeCentered();
                    team1Laurel.AddFade(0, time, 1, 0, "Fade");
                    labels.Add(team1Laurel);

                    BitmapLabel team2Laurel = new BitmapLabel("Laurel 2", new Point(p2offset, totalAdvance), secondP, 1, false);
                    team2Laurel.MakeCentered();
                    team2Laurel.AddFade(0, time, 1, 0, "Fade");
                    labels.Add(team2Laurel);
                }
            }

            // The slices go on last so they are drawn over the table.
            labels.Add(overlayOne);
            labels.Add(overlayTwo);

            // Set only after every label exists, so StartBehavior can move on once their effects
            // finish.
            showingDetails = true;
        }


        /// <summary>
        /// This class displays a player slot which shows its type via a sign on the left hand side
        /// </summary>
        public class PlayerSlotLabel : BitmapLabel
        {
            public CharacterSelectMenu.PlayerType playerType;
            private Texture2D plateTex;
            private Color primaryColor;
            private Color secondaryColor;

            //this is needed for fake coops where the player are technically all CharacterSelectMenu.PlayerType.P1/P2 which are set here in these two bitmaps
            public Texture2D typeOverrideText = null;
            public Texture2D plateOverrideText = null;

            /// <summary>
            /// Sign offsets from the plate's corner: the CPU sign sits 2 px further left than the
            /// P1 to P4 signs.
            /// </summary>
            private Point offsetTextCpu = new Point(2, 4);
            private Point offsetText = new Point(4, 4);

            /// <summary>
            /// Passes no texture to the base label because Draw renders the plate and sign itself.
            /// CPU players get the long plate and everyone else the short one.
            /// </summary>
            public PlayerSlotLabel(CharacterSelectMenu.PlayerType playerType, Color primaryColor, Color secondaryColor, string name, Point position, MatchResults parent) : base(name, position, null, 1, false)
            {
                this.playerType = playerType;
                if (playerType == CharacterSelectMenu.PlayerType.CPU)
                    plateTex = slotPlateLongTex;
                else
                    plateTex = slotPlateShortTex;
                this.primaryColor = primaryColor;
                this.secondaryColor = secondaryColor;
            }

            public override void Draw(SpriteBatch b)
            {

                // An override sign also re-picks the plate by checking whether the texture's Name
                // contains "cpu", so an event player shown as CPU still gets the long plate.
                if(typeOverrideText != null)
                {
                    if (typeOverrideText.Name.ToLower().Contains("cpu"))
                        plateTex = slotPlateLongTex;
                    else
                        plateTex = slotPlateShortTex;
                }

                Vector2 adjustment = new Vector2(0, 0);
                // When centered, both draws shift by half the plate size so the sign keeps its
                // place on the plate.
                if (centered)
                {
                    adjustment = new Vector2(this.plateTex.Width / 2f, this.plateTex.Height / 2f);
                }
                // The plate is tinted with the primary color and the sign with the secondary; both
                // are multiplied by fade, so the label's fades affect both parts.
                b.Draw(plateTex, position.ToVector2() - adjustment, primaryColor * fade);
                
                Texture2D typeTex;
                Point textOffsetDraw = offsetText;
                switch(playerType)
                {
                    case CharacterSelectMenu.PlayerType.P1:
                        typeTex = player1TextTex;

                        break;
                    case CharacterSelectMenu.PlayerType.P2:
                        typeTex = player2TextTex;
                        break;
                    case CharacterSelectMenu.PlayerType.P3:
                        typeTex = player3TextTex;
                        break;
                    case CharacterSelectMenu.PlayerType.P4:
                        typeTex = player4TextTex;
                        break;
                    // CPU, None and any other type all get the CPU sign and its offset.
                    default:
                        textOffsetDraw = offsetTextCpu;
                        typeTex = cpuTextTex;
                        break;
                }

                // The override replaces only the sign texture; the offset chosen from playerType
                // above still applies.
                if (typeOverrideText != null) typeTex = typeOverrideText;
                b.Draw(typeTex, (position + textOffsetDraw).ToVector2() - adjustment, secondaryColor * fade);
            }
        }


    }
}
