/*
 * Runs a popup that waits for a keyboard key to be held and then binds it to one minigame button
 * in the parent mapping menu. If the held key is Backspace, it clears that button's binds instead.
 * Each Update records the first newly pressed key and counts the timer down while that key stays
 * held, resetting it on release. When the timer drops below zero the bind is applied and the
 * parent closes the popup, while Escape closes it with nothing changed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using static StardewValley.LocalizedContentManager;

namespace ObsaRel
{
	internal class BindPopup : QuickPopupMessage
	{
		private float timerStart = 1f;
		private MinigameButtons button;
		private float timer;
		private Keys pressedKey = Keys.None;
		private string messageString = "Hold a key";
		KeyboardMappingPopupMenu parentMappingMenu;

		private Menu.BitmapTextLabel message1;
		private Menu.BitmapTextLabel message2;
		public BindPopup(KeyboardMappingPopupMenu parent, MinigameButtons button, bool keyboard, Point position, Texture2D backTexture, string message, string title, Color? textColor = null, Color? titleColor = null)
		: base(parent, position, backTexture, message, title, null,null, textColor, titleColor)
		{

			// Text starts at a fixed offset inside the popup, and five spacing steps leave room
			// below it before the two gray hint labels.
			startOffset = position + new Point(26, 85);
			timer = timerStart;
			parentMappingMenu = parent;
			this.button = button;

			textMessage.position = startOffset;
			textMessage.SetName(messageString);
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;

			message1 = new Menu.BitmapTextLabel($"Hold Backspace to clear bindings", startOffset, Color.Gray, magnification: 1);
			labels.Add(message1);
			startOffset += spacing;

			message2 = new Menu.BitmapTextLabel($"Hold Escape to exit", startOffset, Color.Gray, magnification: 1);
			labels.Add(message2);
			startOffset += spacing;
			// Empties the inherited buttons list, so the popup reacts only through the key checks
			// in Update.
			buttons.Clear();
		}

        public override void Update(float time)
        {
			forceIgnoreInput = true;
			if(ignoreInputTimer <= 0f)
			{
				if(pressedKey != Keys.None && DalnoToMinigame._game.omniInput.pressedKeys.Contains(pressedKey))
				{
					// The key is taken from justPressedKeys further down, after this check, so
					// counting starts on the frame after the press. With timerStart at 1, the bind
					// fires once the accumulated hold time exceeds 1.
					timer -= time;
					textMessage.SetName($"Holding {pressedKey.ToString().ToUpper()}...");

					if (pressedKey == Keys.Back)
						textMessage.SetName($"Removing all binds...");
				}
				else
				{
					timer = timerStart;
					textMessage.SetName(messageString);
				}
				if (timer < 0f)
				{
					ApplyBindKey(pressedKey);
				}

				if(DalnoToMinigame._game.omniInput.justPressedKeys.Count > 0)
				{
					pressedKey = DalnoToMinigame._game.omniInput.justPressedKeys[0];
				}

				if (DalnoToMinigame._game.omniInput.justPressedKeys.Contains(Keys.Escape))
					BackBehavior(DalnoToMinigame._game.omniInput);
			}
			

			base.Update(time);
        }
		public void ApplyBindKey(Keys key)
        {
			if (key == Keys.Back)
				parentMappingMenu.ClearBinds(button);
			else
				parentMappingMenu.AddBind(button, key);
			parentMappingMenu.ClosePopup();

		}
		public override void BackBehavior(Input input)
		{
			parent.ClosePopup();
		}
	}
}
