/*
 * Binds the first-person hand texture toggle in the BepInEx config and builds its menu label.
 */
using BepInEx.Configuration;

namespace WKPmxAvatar
{
    public static class HandAppearanceOptions
    {
        public const string MenuLabel = "Rossi hands (WIP)";

        /// <summary>
        /// Appends ON or OFF to MenuLabel after a colon and space.
        /// </summary>
        public static string ToggleLabel(bool enabled) => MenuLabel + ": " + (enabled ? "ON" : "OFF");

        public static ConfigEntry<bool> Bind(ConfigFile config)
        {
            var enabled = config.Bind("Avatar.Rossi", "HandsEnabled", false,
                "WIP first-person hand textures. Off by default; enable manually in Rossi DETAILS. Other model settings and the paw cursor are independent.");
            var migrated = config.Bind("Avatar.Rossi", "HandsWipDefaultApplied", false,
                "Records the one-time WIP default-off migration. Subsequent manual hand-texture choices are preserved.");
            // On the first run with the flag unset, the toggle is forced off and the file saved;
            // afterwards the flag stays true and the user's choice is kept.
            if (!migrated.Value)
            {
                enabled.Value = false;
                migrated.Value = true;
                config.Save();
            }
            return enabled;
        }
    }
}
