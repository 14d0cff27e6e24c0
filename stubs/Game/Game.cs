// Plain stand-in for the game's own classes, with only the members the plug-in looks up by name.
// The plug-in has no reference to it and finds it at run time, as it does in the game.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() { instance = this; }

    public enum PinType { Icon0, Death, Bed }

    public class PinData
    {
        public PinType m_type;
        public Vector3 m_pos;
    }
}

public class TombStone : MonoBehaviour
{
    public GameObject m_owner; // the character whose tomb it is, set by the world

    public bool IsOwner() { return Player.m_localPlayer != null && m_owner == Player.m_localPlayer.gameObject; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public bool m_areaReady = true, m_loading;

    private void Awake() { instance = this; }
    public bool IsAreaReady(Vector3 point) { return m_areaReady; }
    public bool InLoadingScreen() { return m_loading; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>(); // saved with the character
    public bool m_teleporting;

    private void Awake() { m_localPlayer = this; }
    public bool IsTeleporting() { return m_teleporting; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";

    public string GetSelectedLanguage() { return m_language; }
}
