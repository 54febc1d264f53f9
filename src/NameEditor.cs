using System;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// Naming a ship: the text field that <see cref="Board"/> puts up, and the keyboard
    /// taken away while it has one. Both halves live in this one file, since the key patches
    /// are how the field keeps the game from reacting to the same keys.
    /// </summary>
    internal static class NameEditor
    {
        /// <summary>
        /// Held only while Typing. Commit and Cancel clear both.
        /// </summary>
        private static Action<string> save;
        private static Action redraw;
        private static float blinkTime;

        internal static bool Typing { get; private set; }

        /// <summary>What the key patches answer to. One frame past Escape keeps the screen from closing on it.</summary>
        internal static bool BlocksKeys { get { return Typing || escFrame == Time.frameCount; } }

        internal static void Begin(string typed, Action<string> onSave, Action onRedraw)
        {
            // Any field already open is saved to its own callback before the new one takes over.
            Commit();
            buffer = ShipNames.Clean(typed);
            save = onSave;
            redraw = onRedraw;
            Typing = true;
            // Restarting the blink makes the cursor show at once.
            blinkTime = Time.unscaledTime;
            if (redraw != null)
            {
                redraw();
            }
        }

        /// <summary>What the field paints: the typed name and its cursor, the cursor blinking.</summary>
        internal static string Shown
        {
            // Toggles every half second on unscaled time, so it also blinks while paused. At 0.4
            // s, (int)0.8 = 0 shows "_". At 0.6 s, 1 shows " ".
            get { return buffer + (((int)((Time.unscaledTime - blinkTime) * 2f)) % 2 == 0 ? "_" : " "); }
        }

        internal static void Commit()
        {
            if (!Typing)
            {
                return;
            }
            // The field is closed and the callbacks cleared before saving. A save callback that
            // opens or commits a field then sees a closed one.
            Typing = false;
            Action<string> onSave = save;
            Action onRedraw = redraw;
            save = null;
            redraw = null;
            try
            {
                if (onSave != null)
                {
                    onSave(ShipNames.Clean(buffer));
                }
            }
            catch (Exception ex)
            {
                // A failing save is logged, and the redraw below still runs.
                Log.Error("Saving the name failed: " + ex);
            }
            if (onRedraw != null)
            {
                onRedraw();
            }
        }

        internal static void Cancel()
        {
            if (!Typing)
            {
                return;
            }
            // The typed buffer is dropped unsaved. Begin overwrites it next time.
            Typing = false;
            Action onRedraw = redraw;
            save = null;
            redraw = null;
            if (onRedraw != null)
            {
                onRedraw();
            }
        }

        /// <summary>Turns the key presses of the frame into the name being built.</summary>
        internal static void Update()
        {
            if (!Typing)
            {
                return;
            }
            // Escape is checked before the typed text, so an Escape frame never adds characters.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                escFrame = Time.frameCount;
                Cancel();
                return;
            }
            string typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed))
            {
                foreach (char c in typed)
                {
                    // Backspace on an empty name does nothing.
                    if (c == '\b')
                    {
                        if (buffer.Length > 0)
                        {
                            buffer = buffer.Substring(0, buffer.Length - 1);
                        }
                    }
                    else if (c == '\n' || c == '\r')
                    {
                        // Enter saves at once. Characters typed after it in the same frame are
                        // dropped, and Commit has already redrawn.
                        Commit();
                        return;
                    }
                    else if (ShipNames.Allowed(c) && buffer.Length < ShipNames.MaxLength)
                    {
                        buffer += c;
                    }
                }
                // Typing keeps the cursor visible.
                blinkTime = Time.unscaledTime;
            }
            // Redraws every frame so the cursor animates.
            if (redraw != null)
            {
                redraw();
            }
        }

        /// <summary>
        /// -1 never equals a frame count, so nothing is blocked before the first Escape.
        /// </summary>
        private static int escFrame = -1;
        private static string buffer = "";
    }

    /// <summary>
    /// Naming a ship: while the field is up the game would react to the same keys.
    /// These make the keyboard one-way.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameInput), "GetKey")]
    internal static class TypingGetKeyPatch
    {
        /// <summary>
        /// Returning false skips the game's method and uses __result, so every key reads as not
        /// pressed.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!NameEditor.BlocksKeys)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameInput), "GetKeyDown")]
    internal static class TypingGetKeyDownPatch
    {
        private static bool Prefix(ref bool __result)
        {
            if (!NameEditor.BlocksKeys)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameInput), "GetKeyUp")]
    internal static class TypingGetKeyUpPatch
    {
        private static bool Prefix(ref bool __result)
        {
            if (!NameEditor.BlocksKeys)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameInput), "GetScrollAxis")]
    internal static class TypingScrollPatch
    {
        private static bool Prefix(ref float __result)
        {
            if (!NameEditor.BlocksKeys)
            {
                return true;
            }
            __result = 0f;
            return false;
        }
    }

    /* Hotbar keys would otherwise select items while a name is typed. */
    [HarmonyLib.HarmonyPatch(typeof(InventoryHotkeys), "Update")]
    internal static class TypingHotkeysPatch
    {
        /// <summary>
        /// Skips the hotbar's whole Update while blocked.
        /// </summary>
        private static bool Prefix()
        {
            return !NameEditor.BlocksKeys;
        }
    }

    /* The Escape that closes the field must not open the pause menu as well. */
    [HarmonyLib.HarmonyPatch(typeof(StartMenu), "LateUpdate")]
    internal static class TypingPauseMenuPatch
    {
        private static bool Prefix()
        {
            return !NameEditor.BlocksKeys;
        }
    }
}
