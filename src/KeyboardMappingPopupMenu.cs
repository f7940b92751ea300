/*
 * Lets the player edit which keyboard keys, or which gamepad buttons, trigger each minigame move
 * for each of four player slots; the constructor flag picks the mode. The constructor copies the
 * config's bindings (and, for gamepads, the slot-to-device map) into a working set and a separate
 * snapshot. The PLAYER chooser selects which slot is shown, and UpdateText rebuilds every row
 * label from the working set. Apply checks that no two slots share a device, asks for
 * confirmation, then writes the working set into ConfigManager.Config and saves; Back compares the
 * working set with the snapshot and asks before discarding. Each warning or confirmation is a
 * popup stored in activePopupSubMenu, and its end callback carries the flow on.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using static ObsaRel.Menu;
using StardewValley;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using System.Runtime.CompilerServices;
using static StardewValley.Menus.CharacterCustomization;
using StardewValley.Menus;
using StardewValley.Minigames;

namespace ObsaRel;

internal class KeyboardMappingPopupMenu : PopupSubMenu
{
    /// <summary>
    /// Chooses which binding dictionaries are used: keyboard mode fills only
    /// localBinds/startedBinds, and gamepad mode fills only localBindsG/startedBindsG and the
    /// device maps.
    /// </summary>
    bool gamepadMapping;

    //Menu items
    private BitmapTextLabel textTitle;
    private BitmapChoiceButton playerChoice;
    private BitmapChoiceButton deviceChoice;
    private BitmapButton applyButton;
    private BitmapButton backButton;
    private BitmapButton resetButton;
    private Dictionary<MinigameButtons, BitmapButton> binds = [];
    private Menu parentMenu;

    /// <summary>
    /// The local* dictionaries are the working copies that edits change. The started* dictionaries
    /// are snapshots taken on opening and are only compared against, in HasUnsavedChanges.
    /// </summary>
    private Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>> localBinds = [];
    private Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>> startedBinds = [];
    private Dictionary<PlayerSlot, int> localPlayerSlotToDevice = [];
    private Dictionary<PlayerSlot, int> startedLocalPlayerSlotToDevice = [];

    private Dictionary<PlayerSlot, Dictionary<Buttons, MinigameButtons>> localBindsG = [];
    private Dictionary<PlayerSlot, Dictionary<Buttons, MinigameButtons>> startedBindsG = [];

    /// <summary>
    /// When set, BackBehavior closes without the unsaved-changes prompt. It is used after a save or
    /// after the user has already confirmed leaving.
    /// </summary>
    private bool forceBackBehavior = false;

    private BitmapTextLabel lastUsedDevice;
    /// <summary>
    /// Seconds-style countdown that is reduced by Update's time argument; it clears the "Current
    /// device" label when it reaches zero.
    /// </summary>
    private float lastDeviceTimeout = 5;

    public KeyboardMappingPopupMenu(Menu parent, Point position, Texture2D backTexture, bool gamepadMapping = false) : base(parent, position, backTexture)
    {
        //Disable auto player binds
        ConfigManager.autoBindFirstPlayer = false;

        this.gamepadMapping = gamepadMapping;

        isActive = true;
        parentMenu = parent;

        //Move text up a bit and make room for playerChoice
        startOffset.Y -= 10;
        spacing2 = new Point(-20, 10);
        position = this.position;
        if (!gamepadMapping)
            textTitle = new BitmapTextLabel("-KEYBOARD MAPPING-", startOffset - spacing2 - spacing, Color.DeepPink);
        else
            textTitle = new BitmapTextLabel("-GAMEPAD MAPPING-", startOffset - spacing2 - spacing, Color.DeepPink);
        textTitle.Activate();

        labels.Add(textTitle);

        playerChoice = new BitmapChoiceButton("PLAYER", startOffset, null, onChangeFunction: (b) => OnPlayerChange(b));
        playerChoice.AddChoiceRange(1, 4);


        buttons.Add(playerChoice);

        if (gamepadMapping)
        {

            //Add gamepad chooser
            startOffset += spacing;
            List<int> activeGamepads = Input.ActiveGamepads();


            // With no gamepads the constructor stops here, so the bind buttons, Apply/Reset/Back
            // and lastUsedDevice are never created; the warning stays until Close leaves the
            // mapping.
            if (activeGamepads.Count == 0)
            {
                WarnNoGamepads();
                return;
            }


            deviceChoice = new BitmapChoiceButton("DEVICE", startOffset, null, onChangeFunction: (b) => OnDeviceChange(b));
            deviceChoice.AddChoices("None"); //First one is "None"

            foreach (int device in activeGamepads)
            {
                deviceChoice.AddChoices(device.ToString());
            }

            // Both copies are new dictionaries, so changing a device here leaves the config alone
            // until Apply.
            localPlayerSlotToDevice = new Dictionary<PlayerSlot, int>(ConfigManager.Config.PlayerSlotToDevice);
            startedLocalPlayerSlotToDevice = new Dictionary<PlayerSlot, int>(ConfigManager.Config.PlayerSlotToDevice);


            int cachedDevice = -1; //-1 = None
            if (!ConfigManager.Config.PlayerSlotToDevice.ContainsKey(PlayerSlot.P1))
            {
                cachedDevice = -1;
            }
            else
            {
                cachedDevice = ConfigManager.Config.PlayerSlotToDevice[PlayerSlot.P1];
                if (cachedDevice != -1 && !activeGamepads.Contains(cachedDevice))
                {
                    // Only the working map is set to -1; the snapshot keeps the missing device, so
                    // HasUnsavedChanges reports a change and leaving will prompt.
                    activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Device (" + cachedDevice + ") is not connected.");
                    cachedDevice = -1;
                    localPlayerSlotToDevice[PlayerSlot.P1] = cachedDevice;
                }
            }

            // Choice index 0 is "None", so a cached -1 selects index 0.
            deviceChoice.SetChoice(cachedDevice + 1);
            buttons.Add(deviceChoice);



        }

        //Init all bind dicts
        foreach (PlayerSlot playerSlot in Enum.GetValues(typeof(PlayerSlot)))
        {
            if (gamepadMapping)
            {
                // Each slot gets its own dictionary copy, so editing one slot's working set
                // changes neither the snapshot nor the config.
                localBindsG[playerSlot] = new(ConfigManager.Config.GamepadToButtons[playerSlot]);
                startedBindsG[playerSlot] = new(ConfigManager.Config.GamepadToButtons[playerSlot]);
            }
            else
            {
                localBinds[playerSlot] = new(ConfigManager.Config.KeysToButtons[playerSlot]);
                startedBinds[playerSlot] = new(ConfigManager.Config.KeysToButtons[playerSlot]);
            }

        }

        //Empty row
        startOffset += spacing;

        startOffset += spacing;
        //Loop and add Keybinds
        foreach (var pair in Input.buttonsToMoveName)
        {
            string bindName = GenerateBitmapButtonName(pair.Key, GetPlayerSlotFromChoiceButton(playerChoice));
            BitmapButton bind = new(bindName, startOffset, func: (mb) => BindMove(mb));
            bind.SetTextDisplayLimit(30);
            startOffset += spacing;
            binds[pair.Key] = bind;
            buttons.Add(bind);
        }

        startOffset += spacing;

        applyButton = new("APPLY", startOffset, (mb) => PromptApplyChanges(mb));
        startOffset += spacing;
        resetButton = new("RESET", startOffset, (mb) => ResetBinding(mb));
        startOffset += spacing;
        backButton = new("BACK", startOffset, (mb) => GoBack(mb));


        // Sits 75 units to the right of BACK. It starts empty and is filled by Update.
        lastUsedDevice = new BitmapTextLabel("", startOffset + new Point(75, 0), Color.Gray);

        buttons.Add(applyButton);
        buttons.Add(resetButton);
        buttons.Add(backButton);

        labels.Add(lastUsedDevice);

        // Fills the device choice for the selected slot and may raise the not-connected popup.
        UpdateText();
    }

    /// <summary>
    /// Builds a row label as the move name, padding, then every key bound to that move in the
    /// slot's working set, comma-separated in dictionary order. Example: a 4-letter move with keys
    /// Z and X gives the name, 6 spaces, then "Z,X". Names of 10 or more characters get no padding.
    /// </summary>
    public string GenerateBitmapButtonName(MinigameButtons minigameButton, PlayerSlot playerSlot)
    {
        string bindVal = "";

        if (gamepadMapping)
        {
            foreach (KeyValuePair<Buttons, MinigameButtons> g in localBindsG[playerSlot])
            {
                if (g.Value == minigameButton)
                    bindVal += g.Key.ToString() + ",";
            }
        }
        else
        {
            foreach (KeyValuePair<Keys, MinigameButtons> k in localBinds[playerSlot])
            {
                if (k.Value == minigameButton)
                    bindVal += k.Key.ToString() + ",";
            }
        }
        // Removes the trailing comma from the last key. A move with no binds keeps an empty
        // string.
        if (bindVal.Length > 0)
            bindVal = bindVal.Remove(bindVal.Length - 1);

        //Create dynamic padding so the displayed items are aligned
        string longest = Input.buttonsToMoveName[minigameButton].ToUpper();

        string pad = "";
        int longestLength = 10;
        if (longest.Length < longestLength)
        {
            for (int i = 0; i < longestLength - longest.Length; i++)
                pad += " ";
        }

        return Input.buttonsToMoveName[minigameButton] + pad + bindVal;
    }

    /// <summary>
    /// Maps the chooser's text "1".."4" to P1..P4. Any other value falls back to P1; a null
    /// argument means the PLAYER chooser.
    /// </summary>
    public PlayerSlot GetPlayerSlotFromChoiceButton(BitmapChoiceButton choiceButton = null)
    {
        if (choiceButton == null)
            choiceButton = playerChoice;

        string val = choiceButton.GetSelectedValue();

        switch (val)
        {
            case "1":
                return PlayerSlot.P1;
            case "2":
                return PlayerSlot.P2;
            case "3":
                return PlayerSlot.P3;
            case "4":
                return PlayerSlot.P4;
            default:
                return PlayerSlot.P1;
        }
    }

    /// <summary>
    /// Returns the chooser's index, not a device number; index 0 is "None".
    /// </summary>
    public int GetSelectedDevice()
    {
        if (deviceChoice == null)
        {
            throw new NullReferenceException($"Error in {nameof(GetSelectedDevice)} Device Choice not initialized.");
        }
        return deviceChoice.GetSelectedIndex();
    }


    public override void Update(float time)
    {

        // Any input from a device resets the countdown to 2, so the label stays while input keeps
        // arriving and clears about 2 units after it stops.
        lastDeviceTimeout -= time;
        if (lastDeviceTimeout <= 0)
            lastUsedDevice?.SetName("");

        //Check our device for buttons
        int lastDevice = Input.GetLastDeviceUsed();
        // Values of -1 or below mean no device was reported this frame.
        if (lastDevice > -1)
        {
            lastDeviceTimeout = 2;
            // The null-conditional matters because lastUsedDevice is never created when the
            // no-gamepad path returns early.
            lastUsedDevice?.SetName("Current device: " + lastDevice);
        }

        base.Update(time);
    }

    #region Functionality

    private void WarnNoGamepads()
    {
        // "Close" leads to NoGamepadExit, which closes this whole menu through the parent.
        activePopupSubMenu = new QuickPopupMessage(this, this.position, backTexture, "No gamepads are connected.", "-WARNING-", ["Close"], endFunction: (pm) => NoGamepadExit(pm));
    }

    public void NoGamepadExit(QuickPopupMessage popup)
    {
        parentMenu.ClosePopup();
    }

    public void OnPlayerChange(BitmapChoiceButton b)
    {
        UpdateText();
    }

    /// <summary>
    /// Parses the chosen device number; "None" fails to parse and becomes -1. A device that has
    /// disconnected since the list was built is reset to "None" with a message. The result is
    /// stored for the selected slot.
    /// </summary>
    public void OnDeviceChange(BitmapChoiceButton b)
    {
        int cachedDevice;
        if (!int.TryParse(deviceChoice.GetSelectedValue(), out cachedDevice))
        {
            cachedDevice = -1;
        }

        //Disconnect from device
        if (cachedDevice != -1 && !Input.ActiveGamepads().Contains(cachedDevice))
        {
            activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Device (" + cachedDevice + ") is not connected.");
            cachedDevice = -1;
            deviceChoice.SetChoice(0);
        }

        localPlayerSlotToDevice[GetPlayerSlotFromChoiceButton(null)] = cachedDevice;
        UpdateText();
    }

    /// <summary>
    /// Called after every working-set change and after a player switch, so labels always show the
    /// displayed slot.
    /// </summary>
    public void UpdateText()
    {
        //Regenerate bind names
        foreach (var pair in binds)
        {
            pair.Value.SetName(GenerateBitmapButtonName(pair.Key, GetPlayerSlotFromChoiceButton(playerChoice)));
        }

        if (gamepadMapping)
        {
            //Add a color warning to the device choice to tell the user it's likely incorrect
            Color color = Color.White;


            //Warn of duplicate device
            foreach (var p in localPlayerSlotToDevice)
            {
                foreach (var k in localPlayerSlotToDevice)
                {
                    if (!p.Equals(k))
                    {
                        if (p.Value != -1 && (p.Value == k.Value))
                        {
                            if (localPlayerSlotToDevice[GetPlayerSlotFromChoiceButton(null)] == p.Value)
                                color = Color.Red;
                        }
                    }
                }
            }


            deviceChoice.SetColor(color);

            int dev = localPlayerSlotToDevice[GetPlayerSlotFromChoiceButton(null)];
            string val = dev.ToString();

            if (dev == -1)
                val = "None";

            // If the stored device number has no matching choice, the slot is set back to "None"
            // in the working map.
            if (deviceChoice.HasChoiceValue(val))
                deviceChoice.SetChoice(val);
            else
            {
                activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Device (" + val + ") is not connected.");
                deviceChoice.SetChoice(0);
                localPlayerSlotToDevice[GetPlayerSlotFromChoiceButton(null)] = -1;
            }

        }
    }

    /// <summary>
    /// Finds the clicked row by comparing it with each stored bind button, then opens the capture
    /// popup for that move. In gamepad mode a slot with no device gets a message instead.
    /// </summary>
    public void BindMove(TextMenuButton mb)
    {
        //Check which bind was pressed.
        foreach (var pair in binds)
        {
            if (pair.Value.Equals(mb))
            {
                if (gamepadMapping)
                {
                    if (localPlayerSlotToDevice[GetPlayerSlotFromChoiceButton(null)] == -1)
                    {
                        activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "No device assigned");
                        return;
                    }
                    activePopupSubMenu = new BindPopupController(this, pair.Key, true, position, backTexture, "", "-" + Input.buttonsToMoveName[pair.Key].ToUpper() + "-");
                }
                else
                    activePopupSubMenu = new BindPopup(this, pair.Key, true, position, backTexture, "", "-" + Input.buttonsToMoveName[pair.Key].ToUpper() + "-");
            }
        }
    }

    /// <summary>
    /// Removes every key or button bound to the given move in the displayed slot only; other moves
    /// and other slots are untouched.
    /// </summary>
    public void ClearBinds(MinigameButtons button)
    {
        if (gamepadMapping)
        {
            foreach (var pair in localBindsG[GetPlayerSlotFromChoiceButton(playerChoice)])
            {
                if (pair.Value.Equals(button))
                {
                    localBindsG[GetPlayerSlotFromChoiceButton(playerChoice)].Remove(pair.Key);

                }
            }


        }
        else
        {
            foreach (var pair in localBinds[GetPlayerSlotFromChoiceButton(playerChoice)])
            {
                if (pair.Value.Equals(button))
                {
                    localBinds[GetPlayerSlotFromChoiceButton(playerChoice)].Remove(pair.Key);

                }
            }

        }

        UpdateText();
    }

    /// <summary>
    /// Keys are dictionary keys, so a key can trigger only one move per slot. Binding a key already
    /// used by move A to move B moves it off A.
    /// </summary>
    public void AddBind(MinigameButtons button, Keys key)
    {
        localBinds[GetPlayerSlotFromChoiceButton(playerChoice)][key] = button;
        UpdateText();
    }

    public void AddBind(MinigameButtons button, Buttons key)
    {
        localBindsG[GetPlayerSlotFromChoiceButton(playerChoice)][key] = button;
        UpdateText();
    }



    /// <summary>
    /// Blocks the confirmation while any two slots share a device and reports the first pair found,
    /// e.g. "P2 &amp; P3 share a device". Several slots may be "None".
    /// </summary>
    public void PromptApplyChanges(TextMenuButton mb)
    {

        //foreach device, if duplicate is found ->> external error popup

        foreach (var p in localPlayerSlotToDevice)
        {
            foreach (var k in localPlayerSlotToDevice)
            {
                if (!p.Equals(k))
                {
                    if (p.Value != -1 && (p.Value == k.Value))
                    {
                        activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, $"{p.Key} & {k.Key} share a device", "-ERROR-");
                        return;
                    }
                }
            }
        }

        activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Apply changes?", "-CONFIRMATION-", ["Yes", "No"], endFunction: (pm) => ApplyChanges(pm));
    }

    /// <summary>
    /// Hands the working dictionaries themselves to the config rather than copies. Saving does not
    /// refresh the snapshots, so forceBackBehavior is needed to skip the unsaved prompt on the way
    /// out.
    /// </summary>
    public void ApplyChanges(QuickPopupMessage popup)
    {
        if (popup.GetSelectedButtonName() == "Yes")
        {
            //Save config
            if (gamepadMapping)
            {
                ConfigManager.Config.GamepadToButtons = localBindsG;
                ConfigManager.Config.PlayerSlotToDevice = localPlayerSlotToDevice;
            }
            else
            {
                ConfigManager.Config.KeysToButtons = localBinds;
            }
            ConfigManager.SaveConfigFile();
            forceBackBehavior = true;
            BackBehavior(DalnoToMinigame._game.omniInput);
        }
        else
        {
            ClosePopup();
        }

    }

    /// <summary>
    /// Only the confirmation's "Yes" choice leads to a reset, in CloseResetPopup.
    /// </summary>
    public void ResetBinding(TextMenuButton mb)
    {
        activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Reset all bindings?", "-CONFIRMATION-", ["Yes", "No"], endFunction: (pm) => CloseResetPopup(pm));
    }

    /// <summary>
    /// Leaves at once when nothing differs from the snapshot; otherwise the confirmation popup
    /// decides.
    /// </summary>
    public void GoBack(TextMenuButton mb)
    {
        if (HasUnsavedChanges())
        {
            PromptLeaveWithoutSaving(mb);
        }
        else
        {
            forceBackBehavior = true;
            BackBehavior(DalnoToMinigame._game.omniInput);
        }
    }

    public void PromptLeaveWithoutSaving(TextMenuButton mb)
    {
        activePopupSubMenu = new QuickPopupMessage(this, position, backTexture, "Leave without saving changes?", "-CONFIRMATION-", ["Yes", "No"], endFunction: (pm) => CloseCancelConfirmation(pm));
    }

    /// <summary>
    /// Also reached without the BACK button, through the base menu. The button passed to
    /// PromptLeaveWithoutSaving is not read by it.
    /// </summary>
    public override void BackBehavior(Input input)
    {
        if (!forceBackBehavior && HasUnsavedChanges())
        {
            PromptLeaveWithoutSaving(applyButton);
            return;
        }

        parentMenu.ClosePopup();
    }

    public void CloseResetPopup(QuickPopupMessage popup)
    {
        if (popup.GetSelectedButtonName() == "Yes")
        {
            if (gamepadMapping)
            {
                // Gamepad reset replaces only the displayed slot, stores its own copy of the
                // defaults for that slot in the config without saving the file, and keeps the
                // popup open. The started snapshot is not updated, so the reset still counts as
                // unsaved.
                localBindsG[GetPlayerSlotFromChoiceButton(null)] = new(ConfigManager.defaultGamepadToButtons);
                ConfigManager.Config.GamepadToButtons[GetPlayerSlotFromChoiceButton(null)] = new(ConfigManager.defaultGamepadToButtons);

                ClosePopup();
            }
            else
            {
                // Resets the config through ConfigManager for the selected slot only; the lines
                // below then also overwrite the local and config state. A gamepad reset leaves
                // the keys alone.
                ConfigManager.ResetKeyBindings(GetPlayerSlotFromChoiceButton(playerChoice));

                // Every slot is reset here, not only the selected one: P1 gets the defaults and
                // P2–P4 are emptied. The snapshots are set the same way, so nothing counts as
                // unsaved afterwards.
                localBinds[PlayerSlot.P1] = new(ConfigManager.defaultKeysToButtons);
                localBinds[PlayerSlot.P2] = [];
                localBinds[PlayerSlot.P3] = [];
                localBinds[PlayerSlot.P4] = [];

                startedBinds[PlayerSlot.P1] = new(ConfigManager.defaultKeysToButtons);
                startedBinds[PlayerSlot.P2] = [];
                startedBinds[PlayerSlot.P3] = [];
                startedBinds[PlayerSlot.P4] = [];


                // Copies only the outer dictionary; the per-slot inner dictionaries are the same
                // objects as in localBinds.
                ConfigManager.Config.KeysToButtons = new(localBinds);
                ConfigManager.SaveConfigFile();
                forceBackBehavior = true;
                BackBehavior(DalnoToMinigame._game.omniInput);
            }
            // Runs in both modes after the reset, including after the keyboard path has already
            // closed the menu.
            UpdateText();

        }
        else
        {
            ClosePopup();
        }

    }

    /// <summary>
    /// "Yes" leaves and drops the working set, leaving the config as it was; "No" only closes the
    /// prompt.
    /// </summary>
    public void CloseCancelConfirmation(QuickPopupMessage popup)
    {
        if (popup.GetSelectedButtonName() == "Yes")
        {
            forceBackBehavior = true;
            BackBehavior(DalnoToMinigame._game.omniInput);
        }
        else
        {
            ClosePopup();
        }
    }

    public override void ClosePopup()
    {
        base.ClosePopup();
    }

    /// <summary>
    /// For each slot it checks in two passes. The first finds snapshot binds that were removed or
    /// changed; the second finds binds that were added. Example: snapshot {A→move}, working
    /// {A→move, B→move} passes the first pass, but the second finds B missing from the snapshot and
    /// returns true.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        foreach (PlayerSlot playerSlot in Enum.GetValues(typeof(PlayerSlot)))
        {
            if (gamepadMapping)
            {
                foreach (var pair in startedBindsG[playerSlot])
                {
                    if (localBindsG[playerSlot].ContainsKey(pair.Key) == false)
                        return true;
                    if (localBindsG[playerSlot][pair.Key] != startedBindsG[playerSlot][pair.Key])
                        return true;

                }
                foreach (var pair in localBindsG[playerSlot])
                {
                    //Checks if extra binds

                    if (startedBindsG[playerSlot].ContainsKey(pair.Key) == false)
                        return true;
                    if (startedBindsG[playerSlot][pair.Key] != localBindsG[playerSlot][pair.Key])
                        return true;

                }
                // Checks the device map against the snapshot. The check sits inside the slot loop,
                // so it runs once per slot with the same result.
                foreach (var pair in startedLocalPlayerSlotToDevice)
                {

                    if (localPlayerSlotToDevice[pair.Key] != pair.Value)
                        return true;
                }
            }
            else
            {
                foreach (var pair in startedBinds[playerSlot])
                {
                    if (localBinds[playerSlot].ContainsKey(pair.Key) == false)
                        return true;
                    if (localBinds[playerSlot][pair.Key] != startedBinds[playerSlot][pair.Key])
                        return true;

                }
                foreach (var pair in localBinds[playerSlot])
                {
                    //Checks if extra binds

                    if (startedBinds[playerSlot].ContainsKey(pair.Key) == false)
                        return true;
                    if (startedBinds[playerSlot][pair.Key] != localBinds[playerSlot][pair.Key])
                        return true;
                }
            }
        }






        return false;
    }
    #endregion
}
