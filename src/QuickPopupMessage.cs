/*
 * Shows a popup with an optional title, one message line, and either a single CLOSE button or one
 * button per given choice. Every button calls GoBack. If an end function was given, it receives
 * this popup so the caller can read which button was chosen, as the title menu's quit prompt does;
 * otherwise the popup asks its parent to close it. An empty title string leaves the title out, and
 * an empty choice list is rejected.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    class QuickPopupMessage : PopupSubMenu
    {
        protected Menu.BitmapTextLabel textTitle;
        protected Menu.BitmapTextLabel textMessage;
        protected Menu.BitmapButton closeButton;
        protected Action<QuickPopupMessage> endFunction;
        private Menu parentMenu;

        public QuickPopupMessage(Menu parent, Point position, Texture2D backTexture, 
            string message,
            string title = "-MESSAGE-",
            List<string> choices = null, 
            Action<QuickPopupMessage> endFunction = null,
            
            Color? textColor = null,
            Color? titlecolor = null
            ) : base(parent, position, backTexture)
        {
            isActive = true;
            parentMenu = parent;

            position = this.position;
            
            // Content starts one row below the base start; at (81, 48) this moves startOffset from
            // (147, 93) to (147, 108).
            startOffset += spacing;


            if (title != "")
            {
                Color c2 = Color.DeepSkyBlue;
                if (titlecolor != null) c2 = (Color)titlecolor;

                // The title is offset the same way as the other popups' headings, which gives
                // (202, 83) here; the row after it, (147, 123), is where the message goes.
                textTitle = new Menu.BitmapTextLabel(title, startOffset - spacing2 - spacing, c2, 1f, 0f, null, 8, 8);
                labels.Add(textTitle);
                startOffset += spacing;
            }

            Color c = Color.White;
            if (textColor != null) c = (Color)textColor;
            textMessage = new Menu.BitmapTextLabel(message, startOffset, c, 1f, 0f, null, 8, 8);
            labels.Add(textMessage);
            // Three row steps after the message leave two blank rows, so the first button sits at
            // (147, 168) with a title, or 15 higher without one.
            startOffset += spacing;
            startOffset += spacing;

            startOffset += spacing;


            // A list that is not null but empty would leave the popup with no button to close it,
            // so it throws instead.
            if (choices != null && choices.Count == 0)
            {
                throw new ArgumentException("Error in QuickPopupMessage: invalid choices provided.");
            }
            if (choices == null)
            {
                closeButton = new Menu.BitmapButton("CLOSE", startOffset, (mb) =>
                {
                    GoBack(mb);
                }, null);
                buttons.Add(closeButton);
            }
            else
            {
                // Choices stack downward one row apart in list order; they all share one callback,
                // so the end function has to tell them apart by the selected button.
                foreach (string s in choices)
                {
                    Menu.BitmapButton b = new Menu.BitmapButton(s, startOffset, (mb) =>
                    {
                        GoBack(mb);
                    }, null);
                    buttons.Add(b);
                    startOffset += spacing;
                }


            }

            // Stored after the buttons are built; their callbacks run only later, when a button is
            // pressed.
            this.endFunction = endFunction;
        }

        public void GoBack(Menu.TextMenuButton mb)
        {
            if (endFunction != null) endFunction(this);
            else
            {
                BackBehavior(DalnoToMinigame._game.omniInput);
            }
            ;
        }




        public override void BackBehavior(Input input)
        {

            parentMenu.ClosePopup();
        }
    }
}
