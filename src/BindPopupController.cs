/*
 * Runs a popup that binds a gamepad button on one chosen device to a minigame button in the parent
 * mapping menu. Each Update, while the input gate is open, a three-unit timeout counts down and is
 * reset only while the tracked button is held. Holding a button until the one-unit timer drops
 * below zero adds it as a bind. Start with Back together, or the Escape key, clears the button's
 * binds, while Backspace or an expired timeout closes the popup with nothing changed. Every
 * outcome ends with the parent closing the popup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI.Utilities;
using System;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using static StardewValley.LocalizedContentManager;

namespace ObsaRel
{
	internal class BindPopupController : QuickPopupMessage
	{
		private float timerStart = 1f;
		private float timeoutStart = 3f;
		private MinigameButtons button;
		private float timer;
		private float timeout;
		/// <summary>
		/// Starts as A, so an A already held counts toward the bind from the first open update.
		/// </summary>
		private Buttons pressedButton = Buttons.A;
		private string messageString = "Hold a button";
		KeyboardMappingPopupMenu parentMappingMenu;
		private int deviceToBindWith;

		private Menu.BitmapTextLabel message1;
		private Menu.BitmapTextLabel message2;
		private Menu.BitmapTextLabel message3;
		public BindPopupController(KeyboardMappingPopupMenu parent, MinigameButtons button, bool keyboard, Point position, Texture2D backTexture, string message, string title, Color? textColor = null, Color? titleColor = null)
		: base(parent, position, backTexture, message, title, null,null, textColor, titleColor)
		{
			// The device index is one less than the parent's selected device, so a selection of 1
			// reads device 0.
			deviceToBindWith = parent.GetSelectedDevice() - 1;
			startOffset = position + new Point(26, 85);
			timer = timerStart;
			timeout = timeoutStart;
			parentMappingMenu = parent;
			this.button = button;

			textMessage.position = startOffset;
			textMessage.SetName(messageString);
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;
			startOffset += spacing;

			message1 = new Menu.BitmapTextLabel($"Press START+SELECT(BACK)", startOffset, Color.Gray, magnification: 1);
			labels.Add(message1);
			startOffset += spacing;

			message3 = new Menu.BitmapTextLabel($"or ESCAPE to clear bindings", startOffset, Color.Gray, magnification: 1);
			labels.Add(message3);
			startOffset += spacing;
			startOffset += spacing;

			message2 = new Menu.BitmapTextLabel($"Press BACKSPACE to exit", startOffset, Color.Gray, magnification: 1);
			labels.Add(message2);
			startOffset += spacing;

			buttons.Clear();
		}
		public void ClearBinds()
		{
			parentMappingMenu.ClearBinds(button);

			parentMappingMenu.ClosePopup();
		}
		/// <summary>
		/// Ignores its argument and only closes the popup.
		/// </summary>
		public void Cancel(Menu.TextMenuButton mb)
		{
			parent.ClosePopup();
		}
        public override void Update(float time)
        {
			forceIgnoreInput = true;
			if (ignoreInputTimer <= 0f)
			{
				timeout -= time;

				if (Input.IsButtonDownOnDevice(pressedButton, deviceToBindWith))
				{
					timeout = timeoutStart;
					timer -= time;
					textMessage.SetName($"Holding {pressedButton.ToString().ToUpper()}...");
					
				}
				else
				{
					timer = timerStart;
					// The countdown is shown by truncating timeout plus one, so 2.4 displays 3 and
					// 0.3 displays 1.
					textMessage.SetName($"{messageString} ({(int)(timeout + 1)})");
				}
				// Refreshed after the hold check, so a newly pressed button is first tested on the
				// next frame. With no button down, this becomes the enum's default value.
				pressedButton = Input.GetButtonsOnDevice(deviceToBindWith).FirstOrDefault();

				if (timer < 0f)
				{
					
					ApplyBindButton(pressedButton);
				}

				if (Input.IsButtonDownOnDevice(Buttons.Start, deviceToBindWith) && Input.IsButtonDownOnDevice(Buttons.Back, deviceToBindWith))
					ClearBinds();

				if (DalnoToMinigame._game.omniInput.justPressedKeys.Contains(Keys.Back) || timeout <= 0f)
					BackBehavior(DalnoToMinigame._game.omniInput);
				if (DalnoToMinigame._game.omniInput.justPressedKeys.Contains(Keys.Escape))
					ClearBinds();
			}

			base.Update(time);
        }
		public void ApplyBindButton(Buttons gamepadButton)
		{
			parentMappingMenu.AddBind(button, gamepadButton);
			parentMappingMenu.ClosePopup();
		}
		public override void BackBehavior(Input input)
		{
			parent.ClosePopup();
		}
	}
}
