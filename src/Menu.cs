/*
 * Runs a game menu made of text labels and selectable items, and defines the item types
 * themselves. Each frame, Update scrolls the background and selects the first usable button once.
 * It then forwards time to any open popup and, after a short delay, passes presses through
 * HandleInput: from one input, or in multiplayer mode from every input that has joined.
 * HandleInput either moves an input's selection or passes cursor moves to the item that input has
 * focused. Selection is recorded in two places that must change together: buttonPositions maps
 * each input to a button index, and each item lists the inputs that select or focus it. Items run
 * timed fade and motion effects on their own clock, and Draw paints a tiled scrolling background,
 * then the items, then any popup, then a debug overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using xTile.Format;

namespace ObsaRel
{
	internal abstract class Menu {
		/// <summary>
		/// This is a static initializer, so it runs once, when the Menu type is first used.
		/// DalnoToMinigame._game and its "cherry_cursor" texture must exist by then. Every button
		/// type draws this texture as its selection cursor.
		/// </summary>
		protected static Texture2D cursor = DalnoToMinigame._game.textures["cherry_cursor"];
		/// <summary>
		/// BitmapGridChoice uses this to tell its unfocus callback which edge the cursor left
		/// through. None is only the default argument of Focus.
		/// </summary>
		public enum Direction {
			Up,
			Down,
			Left, 
			Right,
			None
		}

		/// <summary>
		/// Update adds the velocity to the position once per call, without scaling it by elapsed
		/// time. DrawBitmapStyle uses the position to offset the background tiles.
		/// </summary>
		protected Vector2 backgroundVelocity;
		protected Vector2 backgroundPosition;
		protected Vector2 DEFAULT_BG_SCROLL = new Vector2(-0.5f, 0.5f);
		


		protected CunnyFightingGame _game;
		/// <summary>
		/// Slot 0 holds the shared omniInput until SetMultiplayerInputs replaces it. awaitingInputs
		/// holds the P2 to P4 inputs that have not joined yet; Update moves each one into inputs
		/// once it reports IsActive.
		/// </summary>
		public List<Input> inputs = new List<Input>();
		public List<Input> awaitingInputs = new List<Input>();
		/// <summary>
		/// Seconds left before input is handled at all. Update counts it down, and ClosePopup
		/// resets it to 0.1, so nothing is read for the first 0.1 seconds after creation or after a
		/// popup closes.
		/// </summary>
		public float ignoreInputTimer = 0.1f;

		protected int buttonPosP2 = 0;
		protected int buttonPosP3 = 0;
		protected int buttonPosP4 = 0;
		public List<TextLabel> labels = new List<TextLabel>();
		public List<SelectableMenuItem>  buttons = new List<SelectableMenuItem>();

		protected Texture2D background = null;
		protected Menu previousMenu = null;
		/// <summary>
		/// While true, input handling is blocked even after the timer has run out; items and labels
		/// still update.
		/// </summary>
		public bool forceIgnoreInput = false;


		/// <summary>
		/// When the value for an input is true and its selected item is not focused, Left and Right
		/// move through the buttons the way Up and Down do. Otherwise they go to the item's
		/// CursorLeft and CursorRight. The constructor sets every value to false.
		/// </summary>
		protected Dictionary<Input, bool> leftRightMovesThroughButtons = new Dictionary<Input, bool>();

		/// <summary>
		/// Index into buttons of each input's current selection. Lookups use the indexer, so any
		/// input passed to HandleInput, NextButton or PrevButton must already have an entry; the
		/// constructor and SetMultiplayerInputs add them.
		/// </summary>
		protected Dictionary<Input, int> buttonPositions = new Dictionary<Input, int>();

		/// <summary>
		/// While this is non-null, the popup gets Update and Draw calls, and this menu's own input
		/// handling is skipped.
		/// </summary>
		protected PopupSubMenu? activePopupSubMenu = null;
		protected bool multiplayerSelection = false;
		/// <summary>
		/// Set once the first selection has been made. It stays false while buttons is empty, so
		/// Update tries again every frame.
		/// </summary>
		protected bool hasInit = false;
		
		

		public Menu(Menu prevMenu = null) {
			

			if(prevMenu != null) {
				previousMenu = prevMenu;
			}
			// The omniInput is the first input, so it owns slot 0 in both dictionaries filled in
			// below.
			inputs.Add(CunnyFightingGame._game.omniInput);

			// Currently four players need slots
			awaitingInputs.Add(new Input(false, PlayerSlot.P2));
			awaitingInputs.Add(new Input(false, PlayerSlot.P3));
			awaitingInputs.Add(new Input(false, PlayerSlot.P4));



			// Every input, joined or waiting, gets a false flag and position 0 up front, because
			// later code reads these entries with the indexer.
			leftRightMovesThroughButtons[inputs[0]] = false;
			leftRightMovesThroughButtons[awaitingInputs[0]] = false;
			leftRightMovesThroughButtons[awaitingInputs[1]] = false;
			leftRightMovesThroughButtons[awaitingInputs[2]] = false;

			buttonPositions[inputs[0]] = 0;
			buttonPositions[awaitingInputs[0]] = 0;
			buttonPositions[awaitingInputs[1]] = 0;
			buttonPositions[awaitingInputs[2]] = 0;
			_game = CunnyFightingGame._game;
			background = _game.textures["menubg1"];
			

			backgroundPosition = new Vector2(0, 0);
			backgroundVelocity = new Vector2(0, 0);
		}


		/// <summary>
		/// Switches Update to the per-player path. The first selection in Update goes to whatever
		/// input is in inputs[0] at that moment, so calling this before the first Update gives that
		/// selection to the new P1 input.
		/// </summary>
		public void SetMultiplayerInputs() {
			multiplayerSelection = true;
			// Replacing slot 0 drops the omniInput from inputs; the new P1 input gets its own
			// entries in both dictionaries, as every input does in the constructor.
			inputs[0] = new Input(false, PlayerSlot.P1, true);
			leftRightMovesThroughButtons[inputs[0]] = false;
			buttonPositions[inputs[0]] = 0;
		}

		/// <summary>
		/// The index must not be negative; an index at or past buttons.Count is ignored. The target
		/// is not checked for IsActive or IsSelectable, so this can select an item that keyboard
		/// stepping would skip.
		/// </summary>
		public void ChangeButtonSelectionTo(int index, Input input) {
			if(buttons.Count > index) {
				buttons[buttonPositions[input]].Deselect(input);
				buttonPositions[input] = index;
				buttons[buttonPositions[input]].Select(input);
			}
		}
		/// <summary>
		/// Deselects the current item, then steps forward with wrap-around until it reaches an item
		/// that is both active and selectable, and selects that. For example, with four buttons,
		/// position 3 and button 0 inactive, the steps are 3 to 0 (skipped) to 1. At least one such
		/// item must exist, because the loop has no other exit.
		/// </summary>
		public void NextButton(Input input) {
			buttons[buttonPositions[input]].Deselect(input);
			do {
				buttonPositions[input] = (buttonPositions[input] + 1) % buttons.Count;
			} while(!buttons[buttonPositions[input]].IsActive() || !buttons[buttonPositions[input]].IsSelectable());
			buttons[buttonPositions[input]].Select(input);
		}
		/// <summary>
		/// This mirrors NextButton going backward: -1 wraps to the last index. If the current item
		/// is the only usable one, a full lap brings the selection back to it.
		/// </summary>
		public void PrevButton(Input input) {
			buttons[buttonPositions[input]].Deselect(input);
			do {
				buttonPositions[input]--;
				if(buttonPositions[input] < 0) {
					buttonPositions[input] = buttons.Count - 1;
				}
			} while(!buttons[buttonPositions[input]].IsActive() || !buttons[buttonPositions[input]].IsSelectable());
			buttons[buttonPositions[input]].Select(input);
		}

		/// <summary>
		/// Returns true only if no label and no button has an effect that is still running; empty
		/// lists count as done.
		/// </summary>
		public bool AreMenuItemsEffectsDone() {
			foreach(TextLabel i in labels) {
				if(!i.AreEffectsDone()) {
					return false;
				}
			}

			foreach(SelectableMenuItem i in buttons) {
				if(!i.AreEffectsDone()) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only the first matching press, checked in the order written, acts on each call. Up and
		/// Down go to the item's cursor while the item is focused and otherwise move the selection.
		/// A, B and Start need no cursor movement, and B and Start work even when the menu has no
		/// buttons.
		/// </summary>
		public virtual void HandleInput(Input input) {
			/* LEFT */
			if(input.JustPressedOneOfThese(MinigameButtons.Left) && buttons.Count > 0) {
				if(!buttons[buttonPositions[input]].IsFocused(input) && leftRightMovesThroughButtons[input]) {
					PrevButton(input);
				}
				else {
					buttons[buttonPositions[input]].CursorLeft(input);
				}
			}
			/* RIGHT */
			else if(input.JustPressedOneOfThese(MinigameButtons.Right) && buttons.Count > 0) {
				if(!buttons[buttonPositions[input]].IsFocused(input) && leftRightMovesThroughButtons[input]) {
					NextButton(input);
				}
				else {
					buttons[buttonPositions[input]].CursorRight(input);
				}
			}
			/* UP - PREV BUTTON */
			else if(input.JustPressedOneOfThese(MinigameButtons.Up) && buttons.Count > 0) {
				if(buttons[buttonPositions[input]].IsFocused(input)){
					buttons[buttonPositions[input]].CursorUp(input);
				}
				else {
					PrevButton(input);
				}
			}
			/* DOWN - NEXT BUTTON */
			else if(input.JustPressedOneOfThese(MinigameButtons.Down) && buttons.Count > 0) {
				if(buttons[buttonPositions[input]].IsFocused(input)) {
					buttons[buttonPositions[input]].CursorDown(input);
				}
				else {
					NextButton(input);
				}
			}
			/* A - PRESS BUTTON */
			else if(input.JustPressedOneOfThese(MinigameButtons.A) && buttons.Count > 0) {
				// A inactive item ignores A. For a BitmapGridChoice, the first press only focuses
				// it, and later presses run the chosen cell.
				if(buttons[buttonPositions[input]].IsActive())
					buttons[buttonPositions[input]].Press(input);
			}
			/* B - BACK */
			else if(input.JustPressedOneOfThese(MinigameButtons.B)) {
				BackBehavior(input);
			}
			/* START */
			else if(input.JustPressedOneOfThese(MinigameButtons.Start)) {
				StartBehavior();
			}
		}
		public virtual void Update(float time) {
			backgroundPosition += backgroundVelocity;
			if(!hasInit) {
				// ix starts at -1 so the first loop step lands on (-1 + 1) % Count = 0. If buttons
				// exist but none is active and selectable, this loop never ends.
				int ix = 0;
				// Gets to the first selectable button
				if(buttons.Count > ix) {
					ix--;
					do {
						ix = (ix + 1) % buttons.Count;
					} while(!buttons[ix].IsActive() || !buttons[ix].IsSelectable());

					// Only inputs[0] gets this first selection. Inputs that join later start from
					// their stored position, which is 0.
					buttons[ix].Select(inputs[0]);
					hasInit = true;
					buttonPositions[inputs[0]] = ix;
				}
			}

			// The popup is updated before the input gate. The timer below keeps running while the
			// popup is open, and ClosePopup then resets it.
			if(activePopupSubMenu != null) {
				activePopupSubMenu.Update(time);
			}
			ignoreInputTimer -= time;
			if(ignoreInputTimer <= 0 && !forceIgnoreInput && activePopupSubMenu == null) {
				if(!multiplayerSelection) {
					// single menu input logic
					HandleInput(inputs[0]);
				}
				else {
					// multiplayer menu input logic

					List<Input> activated = new List<Input>();
					/* Duplicate buttons and logic for buttons P2/P3/P4 */
					foreach(var input in awaitingInputs) {
						input.Update(time);
						if(input.IsActive()) {
							activated.Add(input);
						}
					}
					foreach(Input input in activated) {
						awaitingInputs.Remove(input);
						inputs.Add(input);
						// A joining input with left/right stepping enabled moves to the next item,
						// then keeps stepping while that item is selected by another player or is
						// not selectable. The fail counter starts at the landing index and caps
						// the extra steps: landing on index 1 of 4 buttons allows at most three
						// more. In the other branch the joining input is not added to any item's
						// selectedBy here.
						if(buttons.Count > 0) {
							if(!buttons[buttonPositions[input]].IsFocused(input) && leftRightMovesThroughButtons[input]) {
								NextButton(input);
								int fail = buttonPositions[input];
								while((buttons[buttonPositions[input]].IsSelectedExceptBy(input) || !buttons[buttonPositions[input]].IsSelectable()) && fail < buttons.Count) {
									NextButton(input);
									fail++;
								}
							}
							else {
								buttons[buttonPositions[input]].CursorRight(input);
							}
						}
					}
					// for each player input
					foreach(Input input in inputs) {
						if(!input.Equals(DalnoToMinigame._game.omniInput))
							input.Update(time);
					}
					// Inputs are handled in list order (P1 first, then others in the order they
					// joined), so when two players press on the same frame, the earlier one acts
					// first.
					foreach(Input inp in inputs) {
						HandleInput(inp);
					}
				}
			}



			// Items and labels update every frame whether or not input is gated, so blinking and
			// effects keep running under a popup.
			foreach(TextLabel item in labels) {
				item.Update(time);
			}
			foreach(SelectableMenuItem button in buttons) {
				button.Update(time);
			}
		}
		/// <summary>
		/// Hook for subclasses; pressing Start does nothing unless a subclass overrides this.
		/// </summary>
		public virtual void StartBehavior() {

		}

		/// <summary>
		/// If this input's selected item is focused, B only unfocuses it; the base Unfocus also
		/// drops the input from that item's selectedBy. Otherwise B returns to previousMenu. With
		/// neither, B does nothing.
		/// </summary>
		public virtual void BackBehavior(Input input) {
			if(buttons.Count >0 && buttons[buttonPositions[input]].IsFocused(input)) {
				// place holder logic
				buttons[buttonPositions[input]].Unfocus(input);
			}
			else if(previousMenu != null) {
				CunnyFightingGame._game.GoToMenu(previousMenu, true);
			}
		}

		/// <summary>
		/// Returns the name of the first item, in list order, that any input selects, or "" when
		/// none is selected.
		/// </summary>
		public string GetSelectedButtonName() {
			foreach(SelectableMenuItem item in buttons) {
				if(item.IsSelected())
					return item.GetName();
			}
			return "";
		}
		public virtual void Draw(SpriteBatch b) {
			if(DalnoToMinigame._game.debug) {
				DrawBitmapStyle(b);
			}
			else {
				DrawBitmapStyle(b);
			}

		}
		public void SetPreviousMenu(Menu menu) {
			previousMenu = menu;
		}
		public Menu? GetActivePopupSubMenu() {
			return activePopupSubMenu;
		}
		/// <summary>
		/// Walks down nested popups to the deepest one: with this menu showing popup A, and A
		/// showing popup B, it returns B. Returns null when no popup is open.
		/// </summary>
		public Menu? GetLastPopupMenu() {
			Menu? currPop = GetActivePopupSubMenu();
			while(currPop != null && currPop.GetActivePopupSubMenu() != null) {
				currPop = currPop.GetActivePopupSubMenu();
			}
			return currPop;
		}
		protected void DrawBitmapStyle(SpriteBatch b) {
			float width = DalnoToMinigame._game.screenWidth;
			float height = DalnoToMinigame._game.screenHeight;


			// Tiling is used only when the background is smaller than the screen in both width and
			// height; otherwise the texture is stretched across the whole screen once.
			if(background != null && background.Width < width && background.Height < height) {
				// The extra slice and the loops starting at -1 cover the edge tiles exposed by the
				// scroll offset. For a 640-wide screen and a 100-wide tile there are ceil(6.4) + 1
				// = 8 slices, so i runs from -1 to 7 and spans x from -100 to 800 before the
				// offset is added.
				int horizontalSlices = (int)Math.Ceiling(width / background.Width) + 1;
				int verticalSlices = (int)Math.Ceiling(height / background.Height) + 1;
				for(int i = -1; i < horizontalSlices; i++) {
					for(int j = -1; j < verticalSlices; j++) {
						Vector2 backgroundTileDrawPos = new Vector2(i * background.Width, j * background.Height);
						// This is required because you can't mod a Vector2
						backgroundTileDrawPos.X += backgroundPosition.X % background.Width;
						backgroundTileDrawPos.Y += backgroundPosition.Y % background.Height;
						b.Draw(background, backgroundTileDrawPos, Color.White);
					}
				} 
			}
			else if(background != null) {
				b.Draw(background, new Rectangle(0, 0, (int)width, (int)height), Color.White);
			}


			// Only these three item types are drawn, and a BitmapGridChoice is drawn even when
			// inactive. Items, then labels, then the popup are painted in that order, so the popup
			// ends up on top.
			foreach(SelectableMenuItem button in buttons) {
				if(button is BitmapChoiceButton && button.IsActive()){
					button.Draw(b);
				}
				else if(button is BitmapButton && button.IsActive()) {
					button.Draw(b);
				}else if(button is BitmapGridChoice) {
					button.Draw(b);
				}
			}
			// BitmapTextLabel is tested first because it derives from BitmapLabel; either way the
			// label's own Draw override runs. Plain TextLabel instances are not drawn.
			foreach(TextLabel label in labels) {
				if(label is BitmapTextLabel && label.IsActive()) {
					label.Draw(b);
				}
				else if(label is BitmapLabel && label.IsActive()) {
					label.Draw(b);
				}
			}
			if(activePopupSubMenu != null) {
				activePopupSubMenu.Draw(b);
			}
			// The debug text is drawn after ending the batch and restarting it with no transform,
			// so it appears unscaled. The batch is then restarted with
			// Matrix.CreateScale(_game.Scale) and is left begun on return.
			if(DalnoToMinigame._game.debug) {
				Matrix scale = Matrix.CreateScale(_game.Scale);
				BlendState blend = BlendState.NonPremultiplied;
				b.End();
				b.Begin(SpriteSortMode.Immediate, blend, SamplerState.PointClamp, null, null, null, null);
				foreach(SelectableMenuItem button in buttons) {
					DalnoToMinigame._game.debugCursorX = 15;
					string selectionBy = "";
					string focusedBy = "";
					foreach(Input i in button.selectedBy) {
						selectionBy += i.PlayerSlot.ToString();
					}
					foreach(Input i in button.focusedBy) {
						focusedBy += i.PlayerSlot.ToString();
					}
					DalnoToMinigame._game.drawDebugText(b, $"=>{button.GetName()} ", false, Color.LightGreen);
					// A button's line turns CadetBlue as soon as any input selects or focuses it;
					// it stays gray otherwise.
					Color col = Color.Gray;
					if(selectionBy != "" || focusedBy != "")
						col = Color.CadetBlue;
					DalnoToMinigame._game.drawDebugText(b, $"Selected:({selectionBy}) Focused:({focusedBy})", true, col);
				}
				DalnoToMinigame._game.drawDebugText(b, "===========END MENU===========", true, Color.IndianRed);
				b.End();
				b.Begin(SpriteSortMode.Immediate, blend, SamplerState.PointClamp, null, null, null, scale);
			}
		}
		/// <summary>
		/// Plain text listing of the menu. Inactive items are skipped, "&gt; " marks an item that
		/// any input selects, and "* " marks focus by inputs[0] only.
		/// </summary>
		protected void DrawDebugStyle(SpriteBatch b) {
			DalnoToMinigame._game.debugCursorX = 15;
			DalnoToMinigame._game.debugCursorY = 15;
			foreach(TextLabel item in labels) {
				DalnoToMinigame._game.drawDebugText(b, item.GetName(), false);
				DalnoToMinigame._game.debugCursorX = 15;
				DalnoToMinigame._game.debugCursorY += 15;
			}
			foreach(SelectableMenuItem button in buttons) {
				

				if(!button.IsActive()) {
					continue;
				}
				else {
					if(button.IsSelected()) {
						DalnoToMinigame._game.drawDebugText(b, "> ", false);
					}
					else {
						DalnoToMinigame._game.drawDebugText(b, "  ", false);
					}
					DalnoToMinigame._game.drawDebugText(b, button.GetName(), false);
					if(button is TextChoiceButton) {
						if(button.IsFocused(inputs[0])) {
							DalnoToMinigame._game.drawDebugText(b, "* ", false);
						}
						else {
							DalnoToMinigame._game.drawDebugText(b, "  ", false);
						}
						DalnoToMinigame._game.drawDebugText(b, $" [{((TextChoiceButton)button).GetSelectedValue()}]", true);
					}
					if(button is BitmapGridChoice) {
						if(button.IsFocused(inputs[0])) {
							DalnoToMinigame._game.drawDebugText(b, "* ", false);
							// This line is reached only while inputs[0] focuses the grid. Focus
							// creates that input's cursor entry, so GetCursorPos and
							// GetSelectedChoice can find it.
							DalnoToMinigame._game.drawDebugText(b, $"Pos:{((BitmapGridChoice)button).GetCursorPos(inputs[0])} Selected: {((BitmapGridChoice)button).GetSelectedChoice(inputs[0]).name}", true);
						}
						else {
							DalnoToMinigame._game.drawDebugText(b, "  ", false);
						}
					}
					DalnoToMinigame._game.debugCursorX = 15;
					DalnoToMinigame._game.debugCursorY += 5;
				}
			}
		}

		/// <summary>
		/// Besides closing the popup, this restarts the 0.1-second input delay, so the press that
		/// closed the popup is not handled again by this menu.
		/// </summary>
		public virtual void ClosePopup() {
			activePopupSubMenu = null;
			ignoreInputTimer = 0.1f;
		}

		/// <summary>
		/// Base of all labels and items. It holds the name, position, fade, blink phases, a running
		/// clock and the list of effects, and Update drives the blink phases and the effects
		/// together.
		/// </summary>
		public abstract class MenuItem {
			protected string name;
			public Point position;
			/// <summary>
			/// blinkOnTime counts down the visible phase and blinkOffTime the hidden phase. Both
			/// phases last blinkTime seconds, and a blinkTime of 0 turns blinking off.
			/// </summary>
			protected float blinkOnTime, blinkOffTime;
			protected int textDisplayLimit = int.MaxValue;
			protected float blinkTime = 0;
			protected float time = 0;
			/// <summary>
			/// Drawing code multiplies colors by this value. FadeEffect writes it, and 1 means
			/// fully opaque.
			/// </summary>
			public float fade = 1f;
			protected bool centered = false;
			/// <summary>
			/// Effects are never removed; a finished one stays in the list with ended set.
			/// </summary>
			private ICollection<MenuEffect> menuEffects = new List<MenuEffect>();
			public MenuItem(string name, Point position) {
				this.name = name;
				this.position = position;
			}
			public virtual void Draw(SpriteBatch b) {

			}
			public String GetName() {
				return name;
			}
			public virtual void SetName(string newname) {
				name = newname;
			}
			public void SetTextDisplayLimit(int limit) {
				textDisplayLimit = limit;
			}
			/// <summary>
			/// Blinking restarts in the visible phase with a full blinkTime.
			/// </summary>
			public void SetBlink(float blinkTime) {
				blinkOnTime = this.blinkTime = blinkTime;
				blinkOffTime = 0;
			}

			public void MakeCentered() {
				centered = true;
			}

			public bool AreEffectsDone() {
				foreach(MenuEffect i in menuEffects) {
					if(!i.ended) {
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Returns true when no unfinished effect has this name, including when no effect has
			/// it at all. The default names "Fade" and "Motion" are shared by every effect of that
			/// kind.
			/// </summary>
			public bool IsEffectDone(string name) {
				foreach(MenuEffect mEffect in menuEffects) {
					if(mEffect.name == name && !mEffect.ended) {
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Leftover time carries into the next phase: with blinkTime 0.5, blinkOnTime 0.1 and
			/// delta 0.3, blinkOnTime reaches -0.2, so blinkOffTime becomes 0.5 - 0.2 = 0.3.
			/// </summary>
			public virtual void Update(float delta) {
				if(blinkTime > 0){
					if(blinkOnTime > 0) {
						blinkOnTime -= delta;
						if(blinkOnTime <= 0) {
							blinkOffTime = blinkTime + blinkOnTime;
							blinkOnTime = 0;
						}
					}
					else {
						blinkOffTime -= delta;
						if(blinkOffTime <= 0) {
							blinkOnTime = blinkTime + blinkOffTime;
							blinkOffTime = 0;
						}
					}
				}
				// The clock counts from the item's first Update, and effects compare their
				// startTime against it. An effect added with startTime 1 to an item that has
				// already run 2 seconds therefore starts on the next Update.
				time += delta;
				foreach(MenuEffect effect in menuEffects) {
					effect.Update(time, delta);
				}
			}

			public virtual bool IsActive() {
				return true;
			}

			public float GetRunTime() {
				return time;
			}
			// startOpacity == -1 grabs the opacity as of initiation
			public void AddFade(float startTime, float lifeTime, float endOpacity, float startOpacity = -1, string name="Fade") {
				FadeEffect effect = new FadeEffect(this, startTime, lifeTime, endOpacity, startOpacity, name);
				menuEffects.Add(effect);
			}
			// startPosition == null grabs the position as of initiation
			public void AddMotion(float startTime, float lifeTime, Point endPosition, Point? startPosition=null, string name = "Motion") {
				MotionEffect effect = new MotionEffect(this, startTime, lifeTime, endPosition, startPosition, name);
				menuEffects.Add(effect);
			}

			/// <summary>
			/// Both ends are fixed when the effect starts, from the position at that moment plus
			/// the offset: at (10,20) with offset (0,-5), the item moves to (10,15).
			/// </summary>
			public void AddMotionOffset(float startTime, float lifeTime, Point offset, string name = "Motion") {
				MotionEffect effect = new MotionEffect(this, startTime, lifeTime, offset, name);
				menuEffects.Add(effect);
			}

			/// <summary>
			/// Shared state for timed effects. timer holds seconds since the effect started and
			/// only begins to grow on the frame after it starts.
			/// </summary>
			abstract class MenuEffect {
				public bool started = false;
				public bool ended = false;
				public float startOpacity;
				public float endOpacity;
				public float startTime;
				public float lifeTime;
				MenuItem parent;
				public string name;
				public float timer = 0;
				public MenuEffect(MenuItem parent, float startTime, float lifeTime, string name = "Effect") {
					this.startTime = startTime;
					this.lifeTime = lifeTime;
					this.parent = parent;
					this.name = name;
				}
				public virtual void Update(float time, float delta_time) {}
			}

			class FadeEffect : MenuEffect{
				
				MenuItem parent;
				public FadeEffect(MenuItem parent, float startTime, float lifeTime, float endOpacity, float startOpacity = -1, string name = "Fade") : base(parent, startTime, lifeTime, name) {
					this.startOpacity = startOpacity;
					this.endOpacity = endOpacity;
					this.parent = parent;
				}
				/// <summary>
				/// Fade is interpolated linearly: from 1 to 0 over 2 seconds, at timer 0.5 fade is
				/// 1 + (0 - 1) * 0.25 = 0.75. A lifeTime of 0 jumps straight to endOpacity and ends
				/// at once.
				/// </summary>
				public override void Update(float time, float delta_time) {
					
					if(ended) return;
					// The timer only runs from the frame after start, so an effect that has not
					// started keeps writing its start opacity to fade, unless that is the -1 marker.
					if(started) timer+=delta_time;
					// With the -1 marker, the start value is taken from the item's fade on the
					// start frame. The timer is still 0 on that frame, so fade is unchanged.
					if(time >= startTime && !started) {
						if(startOpacity == -1f) startOpacity = parent.fade;
						started = true;
					}
					if(!started && startOpacity == -1f) return;
					// The timer is clamped so the last frame writes exactly endOpacity before the
					// effect is marked ended.
					if(timer > lifeTime) timer = lifeTime;
					if(lifeTime > 0) parent.fade = startOpacity + (endOpacity - startOpacity) * (timer / lifeTime);
					else parent.fade = endOpacity;

					if(timer >= lifeTime) ended = true;
				}
			}

			class MotionEffect : MenuEffect {
				public Point? startPosition;
				public Point endPosition;
				public Point? offset;
				MenuItem parent;
				public MotionEffect(MenuItem parent, float startTime, float lifeTime, Point endPosition, Point? startPosition, string name = "Motion") : base(parent, startTime, lifeTime, name) {
					this.startPosition = startPosition;
					this.endPosition = endPosition;
					this.parent = parent;
				}
				public MotionEffect(MenuItem parent, float startTime, float lifeTime, Point offset, string name = "Motion") : base(parent, startTime, lifeTime, name) {
					this.offset = offset;
					this.parent = parent;
				}
				/// <summary>
				/// Unlike FadeEffect, a motion that has not started leaves the position alone. On
				/// the start frame the timer is 0, so the item is placed at startPosition, and
				/// movement begins on the next frame.
				/// </summary>
				public override void Update(float time, float delta_time) {
					
					if(ended) return;
					if(started) timer += delta_time;
					else if(time >= startTime && !started) {
						if(offset != null) {
							startPosition = parent.position;
							endPosition = parent.position + offset.Value;
						}
						else if(startPosition != null) startPosition = startPosition.Value;
						else startPosition = parent.position;
						started = true;
					}
					else return;
					if(timer > lifeTime) timer = lifeTime;
					if(lifeTime > 0) {
						// Movement is linear, with each axis rounded by Math.Round, which sends .5
						// to the nearest even number. From (0,0) to (10,-4) at a quarter of the
						// lifetime this gives (round(2.5), round(-1)) = (2,-1).
						Point multBy = endPosition - startPosition.Value;
						parent.position = startPosition.Value + new Point((int)Math.Round(multBy.X * (timer / lifeTime)), (int)Math.Round(multBy.Y * (timer / lifeTime)));
					}else parent.position = endPosition;

					if(timer >= lifeTime) {
						ended = true;
					}
				}
			}
		}


		/// <summary>
		/// Several inputs can select or focus the same item at once; selectedBy and focusedBy
		/// record which ones. Select adds an input only once, and Deselect removes it.
		/// </summary>
		public abstract class SelectableMenuItem : MenuItem{
			public List<Input> selectedBy = new List<Input>();
			public List<Input> focusedBy = new List<Input>();
			protected bool selectable = true;
			public SelectableMenuItem(string name, Point position) : base(name, position) {
			}
			public void Select(Input input) {
				DalnoToMinigame.monitor.Log("Selected "+name, LogLevel.Debug);
				if(!selectedBy.Contains(input))
					selectedBy.Add(input);
				
			}
			public void MakeUnselectable() {
				selectable = false;
			}

			public bool IsSelectable() {
				return selectable;
			}
			public void Deselect(Input input) {
				selectedBy.Remove(input);
			}
			public bool IsSelected() {
				return selectedBy.Count > 0;
			}
			/// <summary>
			/// Returns true if any input other than the given one selects this item. NextButton
			/// uses it when a player joins, to avoid landing where another player already is.
			/// </summary>
			public bool IsSelectedExceptBy(Input input) {
				int countExclusive = 0;
				foreach(Input i in selectedBy) {
					if(!(i == input))
						countExclusive++;
				}
				return countExclusive > 0;
			}
			public bool IsSelectedBy(Input input) {
				return selectedBy.Contains(input);
			}
			public bool IsFocused(Input input) {
				return focusedBy.Contains(input);
			}
			public bool IsFocusedByAnyone() {
				return focusedBy.Count > 0;
			}
			public bool IsFocusedBy(Input input) {
				return focusedBy.Contains(input);
			}
			/// <summary>
			/// Leaving focus also drops the selection for that input. Subclasses that override this
			/// call it first.
			/// </summary>
			public virtual void Unfocus(Input input) {
				selectedBy.Remove(input);
				focusedBy.Remove(input);
			}
			
			/// <summary>
			/// Press must be implemented by each item type. Activate, Deactivate and the cursor
			/// methods are empty hooks that subclasses override as needed.
			/// </summary>
			public abstract void Press(Input input);
			public virtual void Activate() {

			}
			public virtual void Deactivate(Input input) {

			}
			public virtual void CursorLeft(Input input) {

			}
			public virtual void CursorRight(Input input) {

			}
			public virtual void CursorUp(Input input) {

			}
			public virtual void CursorDown(Input input) {

			}
		}
		public class TextLabel : MenuItem {
			public TextLabel(string name, Point position) : base(name, position) {
			}
		}



		/// <summary>
		/// Press logs the press and calls the stored callback with this button.
		/// </summary>
		public class TextMenuButton : SelectableMenuItem {
			protected Action<TextMenuButton> func;
			
			public TextMenuButton(string name, Point position, Action<TextMenuButton> func) : base(name, position) {
				this.func = func;
			}

			public override void Press(Input input){
				DalnoToMinigame.monitor.Log($"Pressing {GetType()} - {name}", LogLevel.Debug);
				func(this);
			}
		}

		/// <summary>
		/// The back texture is two frames stacked vertically, the upper half normal and the lower
		/// half selected: a 100x40 texture draws a 100x20 frame taken from y 0 or y 20.
		/// </summary>
		public class BitmapButton : TextMenuButton {
			Texture2D? backtexture = null;
			public BitmapButton(string name, Point position, Action<TextMenuButton> func, Texture2D? backtexture = null) : base(name, position, func) {
				this.backtexture = backtexture;
			}

			public override void Draw(SpriteBatch b) {
				Point pos = position;
				Color col = Color.White;
				if(backtexture != null) {
					Rectangle sourceRect = new Rectangle(0, 0, backtexture.Width, backtexture.Height / 2);
					if(IsSelected()) {
						sourceRect.Y = backtexture.Height / 2;
					}
					b.Draw(backtexture, new Rectangle(position, new Point(backtexture.Width, backtexture.Height / 2)), sourceRect, (col* fade));
				}
				string dn = name;
				// The shortened text is exactly textDisplayLimit characters long: with a limit of
				// 10, "Tournament Mode" becomes "Tournam...". A limit below 3 makes Substring
				// throw, and the default int.MaxValue never shortens.
				if(name.Length > textDisplayLimit) {
					dn = dn.Substring(0, textDisplayLimit - 3) + "...";
				}
				// The text is drawn twice: first in black one pixel down and right as a shadow,
				// then in white on top. The cursor below uses the same trick, placed cursor.Width
				// + 25 pixels left of the button and 2 up.
				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, dn, pos.X + 1, pos.Y + 1, Color.Black * fade, true, 8, 8, 16);
				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, dn, pos.X, pos.Y, col * fade, true, 8, 8, 16);

				if(IsSelected()) {
					Point cursorPos = position - new Point(cursor.Width + 25 , 2);
					b.Draw(cursor, new Rectangle(cursorPos.X + 1, cursorPos.Y + 1, cursor.Width, cursor.Height), Color.Black * fade);
					b.Draw(cursor, new Rectangle(cursorPos.X , cursorPos.Y , cursor.Width, cursor.Height), Color.White * fade);
				}
			}
		}
		/// <summary>
		/// Cycles through a list of string choices with wrap-around at both ends. min is always 0
		/// and max tracks the last index. It can be made active only while another choice button
		/// shows certain values.
		/// </summary>
		public class TextChoiceButton : SelectableMenuItem {
			String[]? parentActiveValues = null;
			List<String> choices = new List<String>();
			int min = 0;
			int max = 0;
			int selectedIndex = 0;
		
			protected Color color = Color.White;
			TextChoiceButton? parent = null;

			public TextChoiceButton(string name, Point position) : base(name, position) {
			}

			/// <summary>
			/// Appends choices and updates max; with no choices at all, max is -1.
			/// </summary>
			public void AddChoices(params string[] choices) {
				foreach(string choice in choices) {
					this.choices.Add(choice);
				}
				max = this.choices.Count - 1;
			}

			/// <summary>
			/// Both ends are included: (1,3) adds "1", "2" and "3".
			/// </summary>
			public void AddChoiceRange(int start, int end) {
				for(int i=start; i<end+1; i++) {
					choices.Add(i.ToString());
				}
				max = choices.Count - 1;
			}
			public override void Press(Input input) {
			}

			/// <summary>
			/// Both directions wrap: with three choices at index 2, Right goes to 0; at index 0,
			/// Left goes to 2.
			/// </summary>
			public override void CursorRight(Input input) {
				Increment();
			}

			public override void CursorLeft(Input input) {
				Decrement();
			}
			private void Increment() {
				
				if(selectedIndex < max) {
					selectedIndex++;
				}
				else {
					selectedIndex = min;
				}
				DalnoToMinigame.monitor.Log($"Incrementing {GetType()} - {name} to value {selectedIndex}", LogLevel.Debug);
			}

			/// <summary>
			/// Indexes at or past Count are ignored. The index must not be negative, since that is
			/// not checked.
			/// </summary>
			public void SetChoice(int index) {
				if(index < choices.Count){
					selectedIndex = index;
				}
			}

			public void SetColor(Color color) {
				this.color = color;
			}

			/// <summary>
			/// Selects the first choice equal to value and leaves the selection unchanged if there
			/// is no match.
			/// </summary>
			public void SetChoice(string value) {
				for(int i = 0; i < choices.Count; i++) {
					if(choices[i] == value) {
						selectedIndex = i;
						return;
					}
				}
			}

			public bool HasChoiceValue(string value) {
				for(int i = 0; i < choices.Count; i++) {
					if(choices[i] == value) {
						return true;
					}
				}
				return false;
			}

			private void Decrement() {
				if(selectedIndex > min) {
					
					selectedIndex--;
				}
				else {
					selectedIndex = max;
				}
				DalnoToMinigame.monitor.Log($"Decrementing {GetType()} - {name} to value {selectedIndex}", LogLevel.Debug);
			}

			/// <summary>
			/// While the parent's shown value matches none of validValues, IsActive is false.
			/// NextButton and PrevButton then skip this button, and DrawBitmapStyle does not draw a
			/// BitmapChoiceButton.
			/// </summary>
			public void MakeDependentOn(TextChoiceButton other, params string[] validValues) {
				parent = other;
				parentActiveValues = validValues;
			}

			/// <summary>
			/// Both bounds are included, as strings: (2,4) accepts "2", "3" and "4".
			/// </summary>
			public void MakeDependentOn(TextChoiceButton other, int minValidValue, int maxValidValue) {
				parent = other;
				List<string> validvalues = new List<string>();
				for(int i = minValidValue; i < maxValidValue + 1; i++) {
					validvalues.Add(i.ToString());
				}
				parentActiveValues = validvalues.ToArray();
			}

			public override bool IsActive() {
				if(parent != null) {
					foreach(string validValue in parentActiveValues) {
						if(parent.GetSelectedValue() == validValue)
							return true;
					}
					return false;
				}
				else
					return true;
			}

			public int GetSelectedIndex() {
				return selectedIndex;
			}
			/// <summary>
			/// Reads the list directly, so a button with no choices throws here.
			/// </summary>
			public string GetSelectedValue() {
				return choices[selectedIndex];
			}

			/// <summary>
			/// Any parse failure is logged and reported as false with choice 0: "12" gives 12 and
			/// true, while a non-numeric choice gives false.
			/// </summary>
			public bool TryGetSelectedValue(out int choice) {
				try {
					choice = int.Parse(choices[selectedIndex]);
					return true;
				} catch(Exception e) {
					DalnoToMinigame.monitor.Log($"Error in {nameof(TryGetSelectedValue)}: Failed to get choice integer at index {selectedIndex} in ChoiceButton {name}.\n{e}", LogLevel.Error);
					choice = 0;
					return false;
				}
			}

			public int GetNumberOfChoices() {
				return choices.Count;
			}
			/// <summary>
			/// This class draws nothing by itself; BitmapChoiceButton provides the drawing.
			/// </summary>
			public override void Draw(SpriteBatch b) {
				
			}
		}


		/// <summary>
		/// Draws one texture scaled by magnification. width and height are taken from the texture
		/// given to the constructor, and is_active controls whether DrawBitmapStyle draws the
		/// label.
		/// </summary>
		public class BitmapLabel : TextLabel {
			protected Texture2D? texture;
			int width;
			protected Color color;
			int height;
			protected float magnification;

			protected bool is_active = true;
			protected bool flipped = false;
			public BitmapLabel(string name, Point position, Texture2D texture, float magnification = 1, bool flipped = false) : base(name, position) {
				this.magnification = magnification;
				this.texture = texture;
				if(texture == null) {
					width = height = 0;
				}
				else {
					width = texture.Width;
					height = texture.Height;
				}
				color = Color.White;
				this.flipped = flipped;
			}

			public void SetMagnification(float magnification) {
				this.magnification = magnification;
			}

			public void SetColor(Color color) {
				this.color = color;
			}
			public void SetTexture(Texture2D texture) {
				this.texture = texture;
			}
			public void SetFlipped(bool flipped) {
				this.flipped = flipped;
			}

			/// <summary>
			/// Reactivating restarts the visible blink phase, then marks the label active again.
			/// </summary>
			public void Activate() {
				SetBlink(blinkTime);
				is_active = true;
			}

			public void Deactivate(Input input) {
				is_active = false;
			}

			public override bool IsActive() {
				return is_active;
			}
			/// <summary>
			/// When centered, position is the texture's middle: a 32x16 texture at magnification 2
			/// is shifted up and left by (32,16). flipped mirrors the image horizontally.
			/// </summary>
			public override void Draw(SpriteBatch b) {
				if(texture == null)
					return;
				Vector2 offsetForCentered = new Vector2(0, 0);
				if(centered) {
					offsetForCentered = new Vector2((texture.Width * magnification)/ 2, (texture.Height * magnification ) / 2);
				}
				
				Rectangle dest = new Rectangle(position.X -(int)offsetForCentered.X, position.Y - (int)offsetForCentered.Y, (int)Math.Round(width * magnification), (int)Math.Round(height * magnification));
				Rectangle source = new Rectangle(0, 0, width, height);
				if(!flipped)
					b.Draw(texture, dest, source, color * fade);
				else
					b.Draw(texture, dest, source, color * fade, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
			}
		}

		/// <summary>
		/// Draws the name as text in one of three modes: big glyph textures, little glyph textures,
		/// or a font sheet with a black shadow. The base gets a null texture, so its own image
		/// drawing does not apply.
		/// </summary>
		internal class BitmapTextLabel : BitmapLabel {
			Texture2D fontTexture = null;
			int charWidth;
			int charHeight;
			int charsPerRow;
			private bool alreadyWarnedAboutFailure = false;
			private bool bigText = false;
			protected bool canHaveLower = false;
			private bool littleText = false;
			private int characterLimit = int.MaxValue;
			private bool alreadyWarnedForBigTextError=false;
			private bool alreadyWarnedForLittleTextError=false;
			public BitmapTextLabel(string name, Point position, Color color, float magnification = 1, float blinkTime = 0, Texture2D fontTexture = null, int charWidth = 8, int charHeight = 8, int charsPerRow = 16) : base(name, position, null, 1, false){
				is_active = true;
				this.color = color;
				if(fontTexture == null)
					this.fontTexture = DalnoToMinigame._game.TextFont;
				else
					this.fontTexture = fontTexture;
				this.charWidth = charWidth;
				this.charHeight = charHeight;
				this.magnification = magnification;
				this.charsPerRow = charsPerRow;
				blinkOnTime = this.blinkTime = blinkTime;
			}

			/// <summary>
			/// The three mode setters are exclusive; each one turns the other modes off.
			/// </summary>
			public void SetBigText(bool canHaveLower = false) {
				this.canHaveLower = canHaveLower;
				bigText = true;
				littleText = false;
			}

			public void SetLittleText(int characterLimit = 8) {
				littleText = true;
				bigText = false;
				this.characterLimit = characterLimit;
			}

			public void SetDefaultText() {
				littleText = false;
				bigText = false;
			}

			/// <summary>
			/// Glyphs are looked up in this order: a named texture for the four special characters,
			/// then the character as written (only for lowercase when canHaveLower is set), then
			/// its uppercase form. For example, 'a' without canHaveLower looks up "ui_text_big_A".
			/// A missing glyph logs one warning per label.
			/// </summary>
			private Texture2D GetBigTextCharTexture(char c) {
				string cTexStr = c.ToString();
				bool useAlternate = true;
				switch(c) {
					case '/':
						cTexStr = "back_slash";
						break;
					case ':':
						cTexStr = "colon";
						break;
					case '"':
						cTexStr = "double_quote";
						break;
					case ' ':
						cTexStr = "space";
						break;
					default:
						useAlternate = false;
						break;
				}
				if(useAlternate && DalnoToMinigame._game.textures.TryGetValue("ui_text_big_"+cTexStr, out Texture2D texture)) {
					return texture;
				}
				else if(canHaveLower && Char.IsLower(c) && DalnoToMinigame._game.textures.TryGetValue("ui_text_big_"+cTexStr, out Texture2D texture2)){
					return texture2;
				}
				else if(DalnoToMinigame._game.textures.TryGetValue("ui_text_big_" + cTexStr.ToUpper(), out Texture2D texture3)) {
					return texture3;
				}
				else {
					if(!alreadyWarnedForBigTextError) {
						DalnoToMinigame.monitor.Log($"Error in {nameof(Menu)}.{nameof(GetBigTextCharTexture)}: Failed to draw character '{c}'.", LogLevel.Warn);
						alreadyWarnedForBigTextError = true;
					}
					// The shared blank 1x1 texture is returned for missing glyphs; the warning is
					// logged once per label.
					return DalnoToMinigame.EMPTY_TEXTURE;
				}
			}

			/// <summary>
			/// A space maps straight to the empty texture. Draw uppercases the text first, so only
			/// uppercase keys are looked up from there.
			/// </summary>
			private Texture2D GetLittleTextCharTexture(char c) {
				if(c == ' ') {
					return DalnoToMinigame.EMPTY_TEXTURE;
				}
				else if(DalnoToMinigame._game.textures.TryGetValue("ui_name_" + c.ToString(), out Texture2D texture)) {
					return texture;
				}
				else {
					if(!alreadyWarnedForLittleTextError)
						DalnoToMinigame.monitor.Log($"Error in {nameof(GetLittleTextCharTexture)}: Failed to draw character '{c}'.", LogLevel.Warn);
					alreadyWarnedForLittleTextError = true;
					return DalnoToMinigame.EMPTY_TEXTURE;
				}
			}

			/// <summary>
			/// Nothing is drawn during the hidden blink phase; with blinkTime 0 the text is always
			/// drawn.
			/// </summary>
			public override void Draw(SpriteBatch b) {
				bool hadaproblem = false;
				if(blinkTime == 0 || blinkOnTime > 0) {
					if(bigText) {
						// Consecutive big glyphs overlap by one magnified pixel: at magnification
						// 2 the fudge is -2, while at 0.5 it truncates to 0.
						int fudge = (int)(-1f * magnification);
						int textRender = position.X;
						Vector2 offsetForCentered = new Vector2(0, 0);
						if(centered) {
							// The centered width adds the fudge after every glyph, including the
							// last: three 8-wide glyphs at magnification 2 give 48 - 6 = 42, so
							// the text shifts left by 21. The height comes from 'A'.
							float textWidth = 0;
							offsetForCentered.Y = (GetBigTextCharTexture('A').Height * magnification) / 2;
							foreach(char c in name) {
								textWidth += GetBigTextCharTexture(c).Width * magnification;
								textWidth += fudge;
							}
							offsetForCentered.X = textWidth / 2;
						}
						
						foreach(char c in name) {
							Texture2D tex = GetBigTextCharTexture(c);
							b.Draw(
							tex,
							new Rectangle(textRender - (int)Math.Round(offsetForCentered.X), position.Y - (int)Math.Round(offsetForCentered.Y), (int)(tex.Width * magnification),
							(int)(tex.Height * magnification)),
							null,
							Color.White * fade);
							textRender += (int)(tex.Width * magnification) + fudge;
						}
					}
					else if(littleText) {
						
						int textRender = position.X;
						string realText = name.ToUpper();
						// This shortening adds "..." after characterLimit characters, so the
						// result is longer than the limit: with a limit of 8, "CHALLENGER" becomes
						// "CHALLENG...".
						if(realText.Length > characterLimit) {
							realText = realText.Substring(0, Math.Max(characterLimit, 0)) + "...";
						}
						Vector2 offsetForCentered = new Vector2(0, 0);
						
						if(centered) {
							offsetForCentered.Y = (GetLittleTextCharTexture('A').Height * magnification) / 2;
							float textWidth = 0;
							foreach(char c in realText) {
								Texture2D tex = GetLittleTextCharTexture(c);
								// A 1x1 texture (a space or a missing glyph) advances one
								// magnified pixel, and other glyphs advance their width plus a
								// one-pixel gap: a 5-wide glyph at magnification 2 advances 12.
								// Drawing below uses the same rule, so the centered width matches
								// what is drawn.
								if(tex.Width == 1 && tex.Height == 1)textWidth += (int)Math.Round(magnification);
								else textWidth += (int)Math.Round((tex.Width + 1) * magnification);
							}
							offsetForCentered.X = textWidth / 2;
						}
						foreach(char c in realText) {

							Texture2D tex = GetLittleTextCharTexture(c);


							b.Draw(
							tex, 
							new Rectangle(textRender - (int)Math.Round(offsetForCentered.X), 
							position.Y - (int)Math.Round(offsetForCentered.Y),
							(int)(tex.Width * magnification),
							(int)(tex.Height * magnification)), 
							new Rectangle(0, 0, tex.Width, tex.Height),
							color* fade);
							if(tex.Width == 1 && tex.Height == 1)textRender += (int)Math.Round(magnification);
							else textRender += (int)Math.Round((tex.Width + 1) * magnification);
						}
					}
					else {
						Vector2 offsetForCentered = new Vector2(0, 0);

						if(centered) {
							// This centering assumes 8x8 glyphs with a one-pixel gap, whatever
							// charWidth is: "HI" at magnification 1 gives an X shift of (1 + 16) /
							// 2 = 8.5 and a Y shift of 4.
							offsetForCentered.Y = 4 * magnification;
							offsetForCentered.X = (((name.Length - 1) * magnification) + ((name.Length) * 8 * magnification)) / 2;
						}


						// The shadow always comes from _game.TextFont in black, one magnified
						// pixel down and right. The label's own fontTexture and color are drawn on
						// top.
						DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, name, position.X + (int)Math.Round(magnification) - (int)Math.Round(offsetForCentered.X), position.Y + (int)Math.Round(magnification) - (int) Math.Round(offsetForCentered.Y), Color.Black * fade, true, charWidth, charHeight, charsPerRow, magnification);

						DalnoToMinigame._game.drawText(b, fontTexture, name, position.X - (int)Math.Round(offsetForCentered.X), position.Y - (int)Math.Round(offsetForCentered.Y), color *fade, true, charWidth, charHeight, charsPerRow, magnification);
						
						
					}
				}
				if(hadaproblem) alreadyWarnedAboutFailure = true;
			}
		}

		/// <summary>
		/// The change callback runs after every Left or Right step, wraps included, with the button
		/// already showing its new value.
		/// </summary>
		public class BitmapChoiceButton : TextChoiceButton {
			Texture2D? backtexture = null;
			Action<BitmapChoiceButton>? onChangeFunction = null;
			public BitmapChoiceButton(string name, Point position, Texture2D? backtexture, Action<BitmapChoiceButton>? onChangeFunction = null) : base(name, position) {
				this.backtexture = backtexture;
				this.onChangeFunction = onChangeFunction;
			}

			public override void CursorLeft(Input input) {
				base.CursorLeft(input);
				if(onChangeFunction != null)onChangeFunction(this);
			}

			public override void CursorRight(Input input) {
				base.CursorRight(input);
				if(onChangeFunction != null) onChangeFunction(this);
			}

			public override void Draw(SpriteBatch b) {
				Point pos = position;
				// The selected value is drawn 135 pixels to the right of the name; the cursor is
				// placed as in BitmapButton.
				Point pos2 = pos + new Point(135, 0);
				if(backtexture != null) {
					Rectangle sourceRect = new Rectangle(0, 0, backtexture.Width, backtexture.Height / 2);
					if(IsSelected()) {
						sourceRect.Y = backtexture.Height / 2;
					}
					b.Draw(backtexture, new Rectangle(position, new Point(backtexture.Width, backtexture.Height / 2)), sourceRect, color * fade);
				}
				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, name, pos.X + 1, pos.Y + 1, Color.Black, true, 8, 8, 16);
				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, GetSelectedValue(), pos2.X + 1, pos2.Y + 1, Color.Black, true, 8, 8, 16);

				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, name, pos.X, pos.Y, color, true, 8, 8, 16);
				DalnoToMinigame._game.drawText(b, DalnoToMinigame._game.TextFont, GetSelectedValue(), pos2.X, pos2.Y, color, true, 8, 8, 16);
				if(IsSelected()) {
					Point cursorPos = position - new Point(cursor.Width + 25, 2);
					b.Draw(cursor, new Rectangle(cursorPos.X + 1, cursorPos.Y + 1, cursor.Width, cursor.Height), Color.Black * fade);
					b.Draw(cursor, new Rectangle(cursorPos.X, cursorPos.Y, cursor.Width, cursor.Height), Color.White * fade);
				}
			}
		}

		
		/// <summary>
		/// One cell of a grid. The constructor that takes only a texture builds a placeholder named
		/// "EMPTY" that is inactive and has no content or callback. An inactive cell still draws
		/// its back texture but not its content.
		/// </summary>
		public class BitmapGridItem {
			public string name;
			
			public Texture2D backTexture;
			public Texture2D? contentTexture;
			public Action<BitmapGridItem, Input>? func;
			public Point contentOffset;
			public bool is_active;
			public BitmapGridItem(string name, Texture2D backTexture, Texture2D? contentTexture, Point contentOffset, Action<BitmapGridItem, Input>? func, bool is_active = true) {
				Set(name, backTexture, contentTexture, contentOffset, func, is_active);
			}

			public BitmapGridItem(Texture2D backTexture) {
				this.name = "EMPTY";
				this.backTexture = backTexture;
				contentTexture = null;
				func = null;
				is_active = false;
			}

			public bool ToggleActive() {
				is_active = !is_active;
				return is_active;
			}
			public bool IsActive() {
				return is_active;
			}

			public void Set(string name, Texture2D backTexture, Texture2D? contentTexture, Point contentOffset, Action<BitmapGridItem, Input>? func, bool is_active) {
				this.name = name;
				this.contentOffset = contentOffset;
				this.backTexture = backTexture;
				this.contentTexture = contentTexture;
				this.func = func;
				this.is_active = is_active;
			}

			/// <summary>
			/// A cell with no back texture reports a size of zero, so in Draw it adds only the
			/// padding to the row width.
			/// </summary>
			public Point GetResolution() {
				if(backTexture != null)
					return new Point(backTexture.Width, backTexture.Height);
				else return Point.Zero;
			}

			public Point GetContentResolution() {
				if(contentTexture != null)
					return new Point(contentTexture.Width, contentTexture.Height);
				else return Point.Zero;
			}
		}

		/// <summary>
		/// A grid of cells whose rows may differ in length. Each focused input has its own cursor
		/// stored as a Point whose X is the row and Y the column. When looping is off for an axis,
		/// stepping off that edge unfocuses the grid and calls unfocus_func with the direction.
		/// </summary>
		public class BitmapGridChoice : SelectableMenuItem {
			public Texture2D? cursorTexture { get; set; }
			public Texture2D? cursorTextureColor = null;
			/// <summary>
			/// Tint used for each input's colored cursor overlay; inputs without an entry get
			/// white.
			/// </summary>
			public Dictionary<Input, Color> cursorColor = new Dictionary<Input, Color> ();
			public Point cursorOffset { get; set; }
			public bool loop_through_rows { get; set; }
			public bool loop_through_columns { get; set; }
			List<List<BitmapGridItem>> choices;
			
			public int choice_padding_x { get; set; }
			public int choice_padding_y { get; set; }
			public Vector2 backgroundVelocity;
			public bool backgroundTiled = false;
			Action<BitmapGridChoice, Direction, Input>? unfocus_func;
			/// <summary>
			/// Set by a cursor method just before it calls Unfocus. An Unfocus coming from
			/// elsewhere, such as BackBehavior, passes the last stored value, which starts as Up,
			/// the enum's first member.
			/// </summary>
			Direction unfocusDirection;
			protected Dictionary<Input, Point> cursors = new Dictionary<Input, Point>();
			bool active = true;

			public BitmapGridChoice(string name, Point position, Texture2D cursorTexture, Point cursorOffset, Action<BitmapGridChoice, Direction, Input>? unfocus_func=null) : base(name, position) {
				cursorTextureColor = null;
				this.choices = new List<List<BitmapGridItem>>();
				this.loop_through_rows = this.loop_through_columns = true;
				this.unfocus_func = unfocus_func;
				this.cursorTexture = cursorTexture;
				this.cursorOffset = cursorOffset;
				this.choice_padding_x = this.choice_padding_y = 0;
			}

			public void SetCursorTextureForColor(Texture2D tex) {
				cursorTextureColor = tex;
			}
			public void SetColorForInput(Input input, Color color) {
				cursorColor[input] = color;
			}
			public override void Activate() {
				active = true;
			}

			/// <summary>
			/// Drops this input's focus and cursor without touching selectedBy and without calling
			/// unfocus_func.
			/// </summary>
			public override void Deactivate(Input input) {
				focusedBy.Remove(input);
				cursors.Remove(input);
			}

			public override bool IsActive() {
				return active;
			}

			public void SetChoicePadding(int x, int y) {
				this.choice_padding_x = x;
				this.choice_padding_y = y;
			}

			/// <summary>
			/// Adds a row, optionally filled with placeholder cells that use the given back
			/// texture.
			/// </summary>
			public void AddRow(int withEmptyColumns=0, Texture2D? itemBackTexture = null) {
				choices.Add(new List<BitmapGridItem>());
				for(int i = 0; i < withEmptyColumns; i++) {
					choices.Last().Add(new BitmapGridItem(itemBackTexture));
				}
			}
			
			/// <summary>
			/// The row must already exist; add rows with AddRow first, or this throws.
			/// </summary>
			public void AddChoice(int at_row, BitmapGridItem choice) {
				if(choices.Count > at_row) {
					choices[at_row].Add(choice);
				}
				else {
					throw new Exception($"Error in {nameof(AddChoice)}: Invalid argument '{at_row}', there are only {choices.Count} rows in this {nameof(BitmapGridChoice)}.");
				}
			}

			public void SetChoice(int row, int column, BitmapGridItem choice) {
				if(choices.Count > row && choices[row].Count > column) {
					choices[row][column] = choice;
				}
				else {
					throw new Exception($"Error in {nameof(BitmapGridChoice)}.{nameof(SetChoice)}.Invalid  row {row} and column {column}");
				}
			}

			/// <summary>
			/// The cursor always starts at (0,0), whatever direction is given, and focusing twice
			/// just resets it there.
			/// </summary>
			public void Focus(Input input, Direction direction = Direction.None) {
				if(!focusedBy.Contains(input)){
					focusedBy.Add(input);
				}
				if(direction == Direction.None) {
					cursors[input] = new Point(0, 0);
				}
				else {
					cursors[input] = new Point(0, 0);
				}
			}
			// Make sure these layout variables get reset after leaving a choice grid
			public override void Unfocus(Input input) {
				// The base call removes both selection and focus; the cursor entry is removed
				// before the callback runs.
				base.Unfocus(input);
				cursors.Remove(input);
				if(unfocus_func != null) {
					unfocus_func(this, unfocusDirection, input);
				}
			}

			/// <summary>
			/// When rows differ in length, the column is shifted by half the difference, rounded
			/// with .5 going to the nearest even number, to match Draw's centering of shorter rows.
			/// From column 1 of a 3-cell row to a 5-cell row, the shift is round(1) = 1, giving
			/// column 2. From a 2-cell row to a 5-cell row, the shift is round(1.5) = 2. The result
			/// is then clamped to the new row.
			/// </summary>
			public override void CursorUp(Input input) {
				int row = cursors[input].X;
				int column = cursors[input].Y;
				int oldrow = row;
				if(row == 0) {
					if(loop_through_rows) row = choices.Count - 1;
					else {
						unfocusDirection = Direction.Up;
						Unfocus(input);
						return;
					}
				}

				else {
					row--;
				}
				if(!(choices[row].Count == choices[oldrow].Count)) {
					int fudge = choices[row].Count - choices[oldrow].Count;
					fudge = (int)Math.Round(fudge / 2f);
					column += fudge;
				}
				if(!(column < choices[row].Count)) column = choices[row].Count - 1;else if(column < 0) column = 0;
				cursors[input] = new Point(row, column);
			}

			/// <summary>
			/// This mirrors CursorUp, moving toward the last row and wrapping to row 0 when looping
			/// is on.
			/// </summary>
			public override void CursorDown(Input input) {
				int row = cursors[input].X;
				int column = cursors[input].Y;
				int oldrow = row;
				if(row == choices.Count - 1) {
					if(loop_through_rows) row = 0;
					else {
						unfocusDirection = Direction.Down;
						// Leaving the bottom row without looping unfocuses, and the cursor is
						// not written back, so cursors keeps no entry for this input.
						Unfocus(input);
						return;
					}
				}

				else {
					row++;
				}
				if(!(choices[row].Count == choices[oldrow].Count)) {
					int fudge = choices[row].Count - choices[oldrow].Count;
					fudge = (int)Math.Round(fudge / 2f);
					column += fudge;
				}
				if(!(column < choices[row].Count)) column = choices[row].Count - 1; else if(column < 0) column = 0;
				cursors[input] = new Point(row, column);
			}

			/// <summary>
			/// Left and Right stay in the current row and either wrap or unfocus, with the matching
			/// direction, at the row's ends.
			/// </summary>
			public override void CursorLeft(Input input) {
				int row = cursors[input].X;
				int column = cursors[input].Y;
				if(column == 0) {
					if(loop_through_columns) column = choices[row].Count - 1;
					else {
						unfocusDirection = Direction.Left;
						Unfocus(input);
						return;
					}
				}

				else {
					column--;
				}
				cursors[input] = new Point(row, column);
			}

			public override void CursorRight(Input input) {
				int row = cursors[input].X;
				int column = cursors[input].Y;
				if(column == choices[row].Count - 1) {
					if(loop_through_columns) column = 0;
					else {
						unfocusDirection = Direction.Right;
						Unfocus(input);
						return;
					}
				}

				else {
					column++;
				}
				cursors[input] = new Point(row, column);
			}
			public Point GetCursorPos(Input input) {
				return cursors[input];
			}

			/// <summary>
			/// Counts every cell in all rows, placeholders included.
			/// </summary>
			public int GetChoicesAmount() {
				int length = 0;
				foreach(List<BitmapGridItem> choiceRow in choices) {
					foreach(BitmapGridItem choice in choiceRow) {
						length++;
					}
				}
				return length;

			}
			/// <summary>
			/// Returns the live list, so changes made through it change the grid directly.
			/// </summary>
			public List<List<BitmapGridItem>> GetChoices() {
				return choices;
			}
			/// <summary>
			/// Throws if the cursor lies outside the grid; an input with no cursor entry makes the
			/// dictionary lookup throw as well.
			/// </summary>
			public BitmapGridItem GetSelectedChoice(Input input) {
				int row = cursors[input].X;
				int column = cursors[input].Y;
				if(choices.Count > row && choices[row].Count > column) {
					return choices[row][column];
				}
				else {
					throw new Exception($"Invalid choice selected for BitmapGridChoice '{name}': row {row}, column {column}");
				}
			}

			/// <summary>
			/// The first press focuses the grid; later presses by the same input run the cell's
			/// callback, if it has one. The cell's is_active flag is not checked here.
			/// </summary>
			public override void Press(Input input) {
				if(focusedBy.Contains(input)) {
					BitmapGridItem choice = GetSelectedChoice(input);
					if(choice.func != null)
						choice.func(choice, input);
				}
				else {
					Focus(input);
				}
			}


			/// <summary>
			/// Cells are laid out row by row from position. Each cell advances x by its width plus
			/// choice_padding_x, and each row advances y by its first cell's height plus
			/// choice_padding_y.
			/// </summary>
			public override void Draw(SpriteBatch b) {
				Point drawPos = position;
				int maxRowSize = 0;
				foreach(List<BitmapGridItem> row in choices) {
					if(row.Count > maxRowSize)
						maxRowSize = row.Count;
				}

				for(int i = 0; i < choices.Count; i++) {
					// We can add some column padding at the start of the row so that all rows will be the same width
					// This is useful for making a selectable row be centered horizontally.
					if(choices[i].Count < maxRowSize) {
						int fudge = maxRowSize - choices[i].Count;
						// The missing width is counted in copies of the first cell's width plus
						// padding: in a 5-wide grid, a 3-cell row of 16-wide cells with padding 2
						// is missing 2 * 18 = 36 pixels and shifts right by 18.
						if(choices[i].Count > 0)fudge *= choices[i][0].GetResolution().X + choice_padding_x;
						drawPos.X += (int)Math.Round(fudge / 2f);
					}

					for(int j = 0; j < choices[i].Count; j++) {
						BitmapGridItem choice = choices[i][j];
						Rectangle destination = new Rectangle(drawPos, choice.GetResolution());
						if(choice.backTexture != null) b.Draw(choice.backTexture, destination, Color.White * fade);
						if(choice.is_active && choice.contentTexture != null) {
							Rectangle content = new Rectangle((drawPos + choice.contentOffset), choice.GetContentResolution());
							b.Draw(choice.contentTexture, content, Color.White * fade);
						}
						// Every input whose cursor is on this cell draws the base cursor texture,
						// then the tinted overlay if one is set. Several players on the same cell
						// are painted over one another in dictionary order.
						foreach(Input input in cursors.Keys) {
							if(cursors[input].Y == j && cursors[input].X == i) {
								Rectangle source = new Rectangle(0, 0, cursorTexture.Width, cursorTexture.Height);
								Rectangle cursorDrawPos = new Rectangle(drawPos + cursorOffset, new Point(source.Width, source.Height));
								b.Draw(cursorTexture, cursorDrawPos, source, Color.White * fade);
								if(cursorTextureColor != null) {
									source = new Rectangle(0, 0, cursorTextureColor.Width, cursorTextureColor.Height);
									cursorDrawPos = new Rectangle(drawPos + cursorOffset, new Point(source.Width, source.Height));
									Color colr = Color.White;
									if(cursorColor.ContainsKey(input))
										colr = cursorColor[input];
									b.Draw(cursorTextureColor, cursorDrawPos, source, (colr) * fade);
								}
							}
						}
						drawPos.X += (choice.GetResolution().X + choice_padding_x);
					}
					// Reset drawPos to the start of the row
					drawPos.X = position.X;
					// increment y by row size + padding
					if(choices[i].Count > 0)
						drawPos.Y += choices[i][0].GetResolution().Y + choice_padding_y;
				}
			}
		}
	}
}
