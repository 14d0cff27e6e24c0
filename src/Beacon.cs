/*
 * Draws light columns over the nearest of the map's "Death" pins, which are read each second from
 * the Minimap type's pin list through reflection. Each beacon stays until its tomb is judged
 * looted. Update runs Sync once per second and Animate every frame. Sync creates, claims tombs for
 * and retires Fx entries keyed by the pin's rounded x and z. Animate turns, scales and moves each
 * beacon and can retire one early, and OnGUI labels every beacon with its distance. Looted keys
 * persist through Plugin.GetData and SetData as one semicolon-joined string, pruned to keys whose
 * pin still exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GarsaVik.CorpseRunHelper
{
    internal class Beacon : MonoBehaviour
    {
        /// <summary>
        /// Both entries are read without null checks, so they must be bound before this component
        /// updates or draws; while Enabled is false every beacon is destroyed each frame.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Label;

        /// <summary>
        /// Pin is where the death pin sits and Pos is where the beacon is drawn, which follows a
        /// claimed tomb. HadTomb remembers a claim after Tomb has gone null, Missing counts
        /// consecutive ready checks that found no tomb, and Seen marks entries chosen by the
        /// current Sync.
        /// </summary>
        private class Fx
        {
            public string Key;
            public Vector3 Pin, Pos;
            public GameObject Root;
            public Transform Glow, Inner;
            public LineRenderer Ring;
            public Component Tomb;
            public bool HadTomb, Seen;
            public int Missing;
        }

        /// <summary>
        /// The quad spans y 0 to 1, so Height is the column's height in world units. TombRadius is
        /// also reused as the label's pixel offset. With one Sync per second, MissingChecks amounts
        /// to about eight seconds of a loaded, empty area.
        /// </summary>
        private const float Height = 60f;
        private const int MaxBeacons = 3;
        private const float CheckRange = 35f;
        private const float TombRadius = 12f;
        private const int MissingChecks = 8;
        private const string LootedKey = "GarsaVik.CorpseRun.Looted2";

        private readonly Dictionary<string, Fx> _fx = new Dictionary<string, Fx>();
        private readonly HashSet<string> _looted = new HashSet<string>();
        private bool _lootedLoaded;
        /// <summary>
        /// Starting at -1 makes the first Sync always log the beacon count.
        /// </summary>
        private int _lastCount = -1;
        private float _nextSync;
        private Material _glowMat, _innerMat, _ringMat;
        private Mesh _quad;
        /// <summary>
        /// Keeps the exception handler in Update to a single warning for the component's lifetime.
        /// </summary>
        private bool _warned;

        // ---- reflection cache ----------------------------------------------
        private static Type _tMinimap, _tTomb;
        /// <summary>
        /// Members are looked up lazily and stay null when not found, which makes the calling
        /// method return an empty list or false.
        /// </summary>
        private static PropertyInfo _mmInstance;
        private static FieldInfo _pins, _pinType, _pinPos;
        private static MethodInfo _isOwner, _areaReady, _inLoading, _teleporting;
        private static PropertyInfo _znsInstance;
        private static bool _readyInit;

        /// <summary>
        /// An exception skips the rest of that frame's work, but the next frame tries again; only
        /// the first one is logged.
        /// </summary>
        private void Update()
        {
            try
            {
                if (!Enabled.Value) { Clear(); return; }
                if (Time.time >= _nextSync) { _nextSync = Time.time + 1f; Sync(); }
                Animate();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Debug.LogWarning("Corpse Run Helper: tomb beacon problem (" + e.Message + ")"); }
            }
        }

        private void OnDisable() { Clear(); }

        /// <summary>
        /// Only beacon objects are dropped here; the looted set survives so cleared pins do not
        /// reappear.
        /// </summary>
        private void Clear()
        {
            foreach (var f in _fx.Values) if (f.Root) Destroy(f.Root);
            _fx.Clear();
        }

        /// <summary>
        /// Only x and z are rounded and y is ignored, so (10.4, 5, -3.6) gives "10,-4", and pins
        /// less than about half a unit apart on each axis share one beacon.
        /// </summary>
        private static string KeyOf(Vector3 p)
        {
            return Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z);
        }

        private static List<Vector3> DeathPins()
        {
            var list = new List<Vector3>();
            // If the type is not found, _tMinimap stays null and the lookup is repeated on every
            // call.
            if (_tMinimap == null)
            {
                _tMinimap = AccessTools.TypeByName("Minimap");
                _mmInstance = AccessTools.Property(_tMinimap, "instance");
                _pins = AccessTools.Field(_tMinimap, "m_pins");
            }
            var mm = _mmInstance != null ? _mmInstance.GetValue(null) : null;
            if (mm == null || _pins == null) return list;
            var pins = _pins.GetValue(mm) as System.Collections.IEnumerable;
            if (pins == null) return list;
            foreach (var pin in pins)
            {
                if (pin == null) continue;
                // Field lookups are taken from the first non-null pin's runtime type and reused
                // for all later pins.
                if (_pinType == null) { _pinType = AccessTools.Field(pin.GetType(), "m_type"); _pinPos = AccessTools.Field(pin.GetType(), "m_pos"); }
                var t = _pinType == null ? null : _pinType.GetValue(pin);
                if (t == null || t.ToString() != "Death") continue; // PinType.Death
                var p = _pinPos == null ? null : _pinPos.GetValue(pin);
                if (p is Vector3) list.Add((Vector3)p);
            }
            return list;
        }

        /// <summary>
        /// Returns every loaded object of the tomb type that is owned by the local player. A tomb
        /// is also kept when the owner check is missing, returns a non-bool or throws, because the
        /// empty catch falls through to Add.
        /// </summary>
        private static List<Component> LoadedTombs()
        {
            var list = new List<Component>();
            if (_tTomb == null)
            {
                _tTomb = AccessTools.TypeByName("TombStone");
                _isOwner = _tTomb != null ? AccessTools.Method(_tTomb, "IsOwner") : null;
            }
            if (_tTomb == null) return list;
            foreach (var o in Object.FindObjectsOfType(_tTomb))
            {
                var c = o as Component;
                if (c == null) continue;
                try
                {
                    if (_isOwner != null)
                    {
                        object mine = _isOwner.Invoke(c, null);
                        if (mine is bool && !(bool)mine) continue;
                    }
                }
                catch { }
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// True only when the scene instance exists, the local player exists and is not
        /// teleporting, no loading screen is up, and IsAreaReady(p) says yes. Any missing required
        /// member or any exception gives false, which makes Sync and Animate hold off on a looted
        /// verdict.
        /// </summary>
        private static bool AreaReady(Vector3 p)
        {
            try
            {
                if (!_readyInit)
                {
                    // Set before the lookups, so a failed lookup is never retried.
                    _readyInit = true;
                    var tzns = AccessTools.TypeByName("ZNetScene");
                    _znsInstance = tzns != null ? AccessTools.Property(tzns, "instance") : null;
                    _areaReady = tzns != null ? AccessTools.Method(tzns, "IsAreaReady", new[] { typeof(Vector3) }) : null;
                    _inLoading = tzns != null ? AccessTools.Method(tzns, "InLoadingScreen") : null;
                    var tp = AccessTools.TypeByName("Player");
                    _teleporting = tp != null ? AccessTools.Method(tp, "IsTeleporting") : null;
                }
                if (_znsInstance == null || _areaReady == null || _teleporting == null) return false;
                var zns = _znsInstance.GetValue(null);
                if (zns == null) return false;                    // scene gone
                var player = Plugin.LocalPlayer();
                // The cast to Unity's Object uses its overloaded equality, which also treats a
                // destroyed player as null.
                if (player == null || player as Object == null) return false;
                object tele = _teleporting.Invoke(player, null);
                if (tele is bool && (bool)tele) return false; // mid-teleport, scene not settled
                if (_inLoading != null)
                {
                    object loading = _inLoading.Invoke(zns, null);
                    if (loading is bool && (bool)loading) return false;
                }
                object ready = _areaReady.Invoke(zns, new object[] { p });
                return ready is bool && (bool)ready;
            }
            catch { return false; }
        }

        /// <summary>
        /// The loaded flag is set only after a non-null read, and empty segments are skipped, so an
        /// empty string yields no keys.
        /// </summary>
        private void LoadLooted()
        {
            if (_lootedLoaded) return;
            var s = Plugin.GetData(LootedKey);
            if (s == null) return; // player not ready yet, retry next sync
            _lootedLoaded = true;
            foreach (var k in s.Split(';')) if (k.Length > 0) _looted.Add(k);
        }

        /// <summary>
        /// Keys hold digits, commas and minus signs but never semicolons, so the join here and the
        /// Split in LoadLooted round-trip.
        /// </summary>
        private void SaveLooted()
        {
            Plugin.SetData(LootedKey, string.Join(";", _looted));
        }

        /// <summary>
        /// Removes the entry from _fx, so callers must not be enumerating _fx at the time; Sync
        /// walks its own list, and Animate collects entries before calling this.
        /// </summary>
        private void MarkLooted(Fx f)
        {
            _looted.Add(f.Key);
            SaveLooted();
            if (f.Root) Destroy(f.Root);
            _fx.Remove(f.Key);
            Debug.Log("Corpse Run Helper: tomb at " + f.Key + " looted, beacon off");
        }

        private void Sync()
        {
            // Seen is reset first so that any beacon not among this round's nearest pins is
            // destroyed at the end.
            foreach (var f in _fx.Values) f.Seen = false;
            var cam = Camera.main;
            // With no camera the session is treated as gone: beacons and the looted set are
            // dropped, and the set is reloaded once a camera returns.
            if (cam == null) { Clear(); _looted.Clear(); _lootedLoaded = false; return; }
            LoadLooted();
            var pins = DeathPins();

            // Only keep looted entries while their pin still exists, so the stored
            // list can't grow without bound.
            if (_lootedLoaded && _looted.Count > 0 && pins.Count > 0)
            {
                // The pins.Count guard keeps an empty or unreadable pin list from wiping every
                // stored key.
                var live = new HashSet<string>();
                foreach (var p in pins) live.Add(KeyOf(p));
                if (_looted.RemoveWhere(k => !live.Contains(k)) > 0) SaveLooted();
            }

            // The camera position stands in for the player for sorting, ranges and labels.
            var me = cam.transform.position;
            var unlooted = pins.FindAll(p => !_looted.Contains(KeyOf(p)));
            unlooted.Sort((a, b) => (a - me).sqrMagnitude.CompareTo((b - me).sqrMagnitude));
            // Sorted by ascending squared distance, so with five unlooted pins RemoveRange(3, 2)
            // keeps the three nearest.
            if (unlooted.Count > MaxBeacons) unlooted.RemoveRange(MaxBeacons, unlooted.Count - MaxBeacons);

            if (unlooted.Count != _lastCount)
            {
                _lastCount = unlooted.Count;
                Debug.Log("Corpse Run Helper: " + unlooted.Count + " tomb beacon(s)");
            }

            // Tombs are scanned at most once per Sync, and only when some in-range pin still needs
            // a claim.
            List<Component> tombs = null;
            foreach (var pos in unlooted)
            {
                var key = KeyOf(pos);
                Fx f;
                if (!_fx.TryGetValue(key, out f)) { f = Make(key, pos); _fx[key] = f; }
                f.Seen = true;

                // Horizontal distance only. Beyond range, a lost tomb reference drops the claim
                // and the miss count resets, so a tomb unloaded far away is never counted as
                // looted.
                float d = new Vector2(me.x - pos.x, me.z - pos.z).magnitude;
                if (d > CheckRange)
                {
                    if (f.Tomb == null) f.HadTomb = false; // beacons are still drawn here
                    f.Missing = 0;
                    continue;
                }
                if (f.Tomb != null) { f.Missing = 0; continue; } // ours, alive -- visuals only

                bool ready = AreaReady(pos);
                // While the area is not ready, the claim is kept and the check repeats next Sync.
                if (f.HadTomb) { if (ready) MarkLooted(f); continue; } // our tomb, gone now

                // Never claimed a tomb: take the nearest of ours within TombRadius
                // of the pin.
                if (tombs == null) tombs = LoadedTombs();
                Component best = null;
                // Starting at TombRadius admits only tombs strictly closer than 12 units, and the
                // nearest wins; with tombs at 5 and 9 the one at 5 is claimed.
                float bd = TombRadius;
                foreach (var t in tombs)
                {
                    if (t == null) continue;
                    float td = Vector3.Distance(t.transform.position, pos);
                    if (td < bd) { bd = td; best = t; }
                }
                if (best != null) { f.Tomb = best; f.HadTomb = true; f.Missing = 0; continue; }

                // No tomb where this one was. Only call it looted when the zone is
                // loaded; otherwise this is just a pin we can't judge yet.
                if (!ready) { f.Missing = 0; continue; }
                // Not-ready checks reset the count, so the eight checks must be consecutive loaded
                // Syncs with no tomb near the pin.
                if (++f.Missing >= MissingChecks) MarkLooted(f);
            }

            // Keys are gathered first because the dictionary cannot be changed while it is
            // enumerated.
            var stale = new List<string>();
            foreach (var kv in _fx) if (!kv.Value.Seen) stale.Add(kv.Key);
            foreach (var k in stale) { if (_fx[k].Root) Destroy(_fx[k].Root); _fx.Remove(k); }
        }

        // ---- building ------------------------------------------------------

        private static Shader FxShader()
        {
            // Candidates are tried in order and the first shader found is used.
            foreach (var n in new[] { "Sprites/Default", "Unlit/Transparent", "Legacy Shaders/Particles/Alpha Blended" })
            {
                var s = Shader.Find(n);
                if (s != null) return s;
            }
            return Shader.Find("Standard");
        }

        // One column of light, 128 pixels tall and 32 wide. Across its width it is
        // bright at the middle and fades to nothing at the edges; along its height
        // it is hot at the bottom, cools into violet, then into cold cyan, and fades
        // out completely at the top.
        private static Texture2D GlowTexture(float peak, float sharp)
        {
            var hot  = new Color(1.0f, 0.37f, 0.64f);   // pink at the base
            var warm = new Color(0.71f, 0.47f, 0.90f);  // violet
            var cold = new Color(0.30f, 0.85f, 1.00f);  // cyan

            const int W = 32, H = 128;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < H; y++)
            {
                // v runs from 0 at the bottom row to 1 at the top; the colour blends pink to
                // violet over the first 35% and violet to cyan over the rest.
                float v = y / (float)(H - 1);
                Color c = v < 0.35f ? Color.Lerp(hot, warm, v / 0.35f)
                                    : Color.Lerp(warm, cold, (v - 0.35f) / 0.65f);
                // At v = 0 the alpha factor is 0.3, reaching full by about v = 0.028. From there
                // the (1-v)^1.6 term takes it down to 0 at the top row.
                float fade = Mathf.Pow(1f - v, 1.6f) * Mathf.Clamp01(v * 25f + 0.3f);
                for (int x = 0; x < W; x++)
                {
                    // u is the pixel centre mapped to -1..1. At the edge u is about 0.97, so
                    // across is about 0.037 with sharp 3.5 and about 0.0002 with sharp 9.
                    float u = (x + 0.5f) / W * 2f - 1f;
                    float across = Mathf.Exp(-u * u * sharp);
                    var cc = c;
                    cc.a = peak * across * fade;
                    t.SetPixel(x, y, cc);
                }
            }
            t.Apply();
            return t;
        }

        private void Materials()
        {
            if (_glowMat != null) return;
            var sh = FxShader();
            // Both glow queues sit past the default transparent queue, and the inner core draws
            // after the outer glow. The core uses a higher peak and a sharper falloff, so it is
            // narrower and brighter.
            _glowMat  = new Material(sh) { mainTexture = GlowTexture(0.22f, 3.5f), renderQueue = 3100 };
            _innerMat = new Material(sh) { mainTexture = GlowTexture(0.40f, 9.0f), renderQueue = 3101 };
            _ringMat  = new Material(sh) { color = new Color(0.3f, 0.85f, 1f, 0.45f) };
            _quad = new Mesh { name = "EVDAVIO_BeamQuad" };
            // The quad is one unit wide, centred on x, and rises from y 0 to 1, so scaling y grows
            // the column upward from the beacon root.
            _quad.vertices  = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
            _quad.uv        = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateBounds();
        }

        /// <summary>
        /// Every layer shares the single quad mesh and the material passed in, and casts and
        /// receives no shadows.
        /// </summary>
        private Transform Layer(string name, Transform parent, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        private Fx Make(string key, Vector3 p)
        {
            Materials();
            // Pin and Pos both start at the pin, and Pos later moves onto a claimed tomb.
            var f = new Fx { Key = key, Pin = p, Pos = p, Root = new GameObject("EVDAVIO_TombBeacon") };
            f.Root.transform.position = p;
            f.Glow  = Layer("Glow",  f.Root.transform, _glowMat);
            f.Inner = Layer("Inner", f.Root.transform, _innerMat);

            var rg = new GameObject("Ring");
            rg.transform.SetParent(f.Root.transform, false);
            f.Ring = rg.AddComponent<LineRenderer>();
            f.Ring.sharedMaterial = _ringMat;
            f.Ring.useWorldSpace = false;
            f.Ring.loop = true;
            f.Ring.positionCount = 32;
            f.Ring.widthMultiplier = 0.04f;
            f.Ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < 32; i++)
            {
                // Thirty-two points 11.25 degrees apart form a closed circle of radius 0.7, lifted
                // 0.06 above the root.
                float a = i / 32f * Mathf.PI * 2f;
                f.Ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.7f, 0.06f, Mathf.Sin(a) * 0.7f));
            }
            return f;
        }

        /// <summary>
        /// Beacons to retire are gathered in claimed and removed only after the loop, because
        /// MarkLooted changes _fx.
        /// </summary>
        private void Animate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var cp = cam.transform.position;
            float t = Time.time;
            List<Fx> claimed = null;
            foreach (var f in _fx.Values)
            {
                if (!f.Root) continue;

                // A tomb we claimed that is gone has been looted once its area is
                // loaded: remove the beacon right now.
                if (f.HadTomb && f.Tomb == null)
                {
                    // Measured horizontally from the pin, not from Pos, to match the range test in
                    // Sync. Pos keeps the tomb's last position while the claim is pending.
                    float hd = new Vector2(cp.x - f.Pin.x, cp.z - f.Pin.z).magnitude;
                    if (hd <= CheckRange && AreaReady(f.Pin))
                    {
                        (claimed ?? (claimed = new List<Fx>())).Add(f);
                        continue;
                    }
                    if (hd > CheckRange) f.HadTomb = false; // out of range: forget the claim
                }
                // The beacon follows a claimed tomb, which may move after the claim.
                if (f.Tomb != null) { f.Pos = f.Tomb.transform.position; f.Root.transform.position = f.Pos; }

                // Turn the column to face the player, so the light reads from every
                // side and never just appears edge-on.
                var toP = cp - f.Pos;
                // dist is taken before y is zeroed, so it is the full 3D distance, while the
                // rotation below uses yaw only.
                float dist = toP.magnitude;
                toP.y = 0f;
                // This skips the rotation when the camera stands on the beacon's axis, where the
                // direction is near zero.
                if (toP.sqrMagnitude > 0.01f)
                {
                    var rot = Quaternion.LookRotation(toP);
                    f.Glow.rotation = rot;
                    f.Inner.rotation = rot;
                }

                // Thicken at distance so it stays findable, and give it a slow breath.
                float w = Mathf.Max(0.9f, dist * 0.004f);
                float pulse = 1f + 0.08f * Mathf.Sin(t * 1.6f);
                // Width stays 0.9 until about 225 units and reaches 4 at 1000 units. The pulse
                // swings the outer glow by 8% over roughly 3.9 seconds. The core is 35% as wide,
                // 48 units tall and does not pulse.
                f.Glow.localScale  = new Vector3(w * pulse, Height, 1f);
                f.Inner.localScale = new Vector3(w * 0.35f, 48f, 1f);
            }

            if (claimed != null) foreach (var f in claimed) MarkLooted(f);
        }

        // ---- label ---------------------------------------------------------

        private GUIStyle _style;

        private void OnGUI()
        {
            if (!Enabled.Value || !Label.Value || _fx.Count == 0) return;
            var cam = Camera.main;
            if (cam == null) return;
            if (_style == null)
            {
                // The style is built lazily here because GUI.skin can only be read inside OnGUI.
                _style = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _style.normal.textColor = Color.white;
            }
            bool ita = Plugin.IsItalian();
            foreach (var f in _fx.Values)
            {
                if (!f.Root) continue;
                float d = Vector3.Distance(cam.transform.position, f.Pos);
                // Labels are skipped within 3 units and for points behind the camera, where the
                // projected z is not positive.
                if (d < 3f) continue;
                Vector3 s = cam.WorldToScreenPoint(f.Pos + Vector3.up * 2.5f);
                if (s.z <= 0f) continue;
                // GUI rectangles count y from the top of the screen, while screen points count
                // from the bottom.
                float y = Screen.height - s.y;
                // Whole metres below 1000, so 456.6 shows as 457 m and 1234 as 1.2 km.
                string text = (ita ? "La tua tomba · " : "Your tomb · ") + (d >= 1000f ? (d / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(d) + " m");
                // The 240 by 24 rectangle is centred on the projected point, with its top edge 12
                // pixels above it.
                var r = new Rect(s.x - 120, y - TombRadius, 240, 24);
                var old = GUI.color;
                // A black copy at 80% opacity is drawn one pixel down and right as a shadow, and
                // the colour is restored before the white label is drawn.
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, _style);
                GUI.color = old;
                GUI.Label(r, text, _style);
            }
        }
    }
}
