/*
 * Starts the plug-in: binds two on/off settings in the BepInEx config and hands them to Beacon,
 * adds a Beacon component, and gives reflection access to the game's local player, that player's
 * string dictionary of saved data, and the selected language. The game's types and members are
 * looked up by name on the first call that needs them and kept in static fields. While a type
 * can't be found, the lookup runs again on each call. GetData and SetData go through CustomData,
 * which goes through LocalPlayer, so with no live local player reads give null and writes are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace GarsaVik.CorpseRunHelper
{
    [BepInPlugin("GarsaVik.CorpseRunHelper", "Corpse Run Helper", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // ---- reflection cache ----------------------------------------------
        private static Type _tPlayer, _tLocalization;
        private static FieldInfo _localPlayer, _customData;
        private static PropertyInfo _locInstance;
        private static MethodInfo _language;

        private void Awake()
        {
            // Both entries are bound before AddComponent because Unity runs the new component's
            // Awake inside that call.
            Beacon.Enabled = Config.Bind("General", "Enabled", true, "Draw a column of light over each of your own tombstones.");
            Beacon.Label = Config.Bind("General", "Label", true, "Show the distance to each tombstone under its beacon.");
            gameObject.AddComponent<Beacon>();
        }

        internal static object LocalPlayer()
        {
            if (_tPlayer == null)
            {
                _tPlayer = AccessTools.TypeByName("Player");
                _localPlayer = _tPlayer != null ? AccessTools.Field(_tPlayer, "m_localPlayer") : null;
                _customData = _tPlayer != null ? AccessTools.Field(_tPlayer, "m_customData") : null;
            }
            // The cast to Object uses Unity's equality, so a destroyed player counts as none.
            var p = _localPlayer != null ? _localPlayer.GetValue(null) as Object : null;
            // The method returns object, so callers test it with plain reference null checks;
            // turning a destroyed player into a real null here is what lets those checks see it as
            // gone.
            return p ? p : null;
        }

        // The character's saved data, or null while there is no local player.
        private static Dictionary<string, string> CustomData()
        {
            var p = LocalPlayer();
            return p != null && _customData != null ? _customData.GetValue(p) as Dictionary<string, string> : null;
        }

        internal static string GetData(string key)
        {
            var data = CustomData();
            if (data == null) return null;
            string s;
            // An absent key gives an empty string rather than null, so a caller can tell no player
            // (null) from nothing saved yet ("").
            return data.TryGetValue(key, out s) ? s : "";
        }

        internal static void SetData(string key, string value)
        {
            var data = CustomData();
            if (data != null) data[key] = value;
        }

        internal static bool IsItalian()
        {
            if (_tLocalization == null)
            {
                _tLocalization = AccessTools.TypeByName("Localization");
                _locInstance = _tLocalization != null ? AccessTools.Property(_tLocalization, "instance") : null;
                _language = _tLocalization != null ? AccessTools.Method(_tLocalization, "GetSelectedLanguage") : null;
            }
            var loc = _locInstance != null ? _locInstance.GetValue(null) : null;
            // Only the exact text Italian counts; a missing instance or method, or a result that
            // isn't a string, gives false.
            return loc != null && _language != null && _language.Invoke(loc, null) as string == "Italian";
        }
    }
}
