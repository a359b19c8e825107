/*
 * Draws the downed-player prompt, a centre line and a corner hint, on a screen overlay built in
 * code. Update chooses between the local downed text, with cocoon health and give-up progress, and
 * a teammate-down hint. When neither applies it destroys the overlay, which is rebuilt the next
 * time it is needed. The give-up button label is read from the game's input bindings at most once
 * a second.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EnemySyncRevamped.Client {
    internal static class CocoonHud {
        /// <summary>
        /// Shown when no matching binding name is found.
        /// </summary>
        private static string _buttonName = "TAB";
        private static float _nextButtonLookup;
        private static GameObject _canvas;
        private static Text _center;
        private static Text _corner;
        private static Font _font;

        public static void Update() {
            // The local downed text takes priority; the teammate hint also requires that the local
            // player is not down.
            bool local = EnemySync.Active && LocalCocoon.IsCocooned;
            bool teammate = EnemySync.Active && !LocalCocoon.IsDown && RemoteCocoons.Count > 0;
            if (!local && !teammate) { Hide(); return; }
            Ensure();
            if (_center == null || _corner == null) return;
            if (local) {
                _center.text = "<color=#ffd24a><b>DOWNED</b></color>  <size=26>cocoon " + LocalCocoon.CurrentHp + "/" + LocalCocoon.MaxHp + "</size>\n"
                    + "<size=24>A teammate can free you by striking your cocoon</size>";
                // Example: a progress of 0.374 rounds to 37 and adds (37%); a progress of 0 adds
                // no suffix.
                int percent = Mathf.RoundToInt(LocalCocoon.GiveUpProgress * 100f);
                string held = percent > 0 ? " (" + percent + "%)" : string.Empty;
                _corner.text = "Hold <color=#ff6666><b>[" + ButtonName() + "]</b></color> to give up" + held;
            } else {
                _center.text = "<size=24><color=#ffd24a>A teammate is down</color> — strike their cocoon to revive them</size>";
                _corner.text = string.Empty;
            }
        }

        private static string ButtonName() {
            float now = Time.unscaledTime;
            // Cached for one second of unscaled time.
            if (now < _nextButtonLookup) return _buttonName;
            _nextButtonLookup = now + 1f;
            _buttonName = "TAB";
            // Any lookup error leaves the name last set, which is TAB unless a binding was found
            // first.
            try {
                InputHandler input = ManagerSingleton<InputHandler>.Instance;
                InControl.PlayerAction action = input != null ? input.inputActions?.QuickMap : null;
                if (action == null || input == null) return _buttonName;
                // Matches the binding to the last device used: controller bindings if a controller
                // was last active, other bindings otherwise. The first named match is taken.
                bool controller = input.lastActiveController == InControl.BindingSourceType.DeviceBindingSource;
                foreach (InControl.BindingSource binding in action.Bindings) {
                    if (binding == null || string.IsNullOrEmpty(binding.Name)) continue;
                    if ((binding.BindingSourceType == InControl.BindingSourceType.DeviceBindingSource) != controller) continue;
                    _buttonName = binding.Name.ToUpperInvariant();
                    break;
                }
            } catch { }
            return _buttonName;
        }

        private static void Ensure() {
            if (_canvas != null) return;
            _canvas = new GameObject("EnemySync Cocoon HUD");
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            Canvas canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 10000;
            CanvasScaler scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales with the screen from a 1920x1080 layout, weighing width and height equally.
            scaler.matchWidthOrHeight = 0.5f;

            _center = CreateText("Center", 32, TextAnchor.LowerCenter);
            RectTransform center = _center.rectTransform;
            // Stretched across the bottom edge, raised 140 units and 120 units tall.
            center.anchorMin = new Vector2(0f, 0f);
            center.anchorMax = new Vector2(1f, 0f);
            center.pivot = new Vector2(0.5f, 0f);
            center.anchoredPosition = new Vector2(0f, 140f);
            center.sizeDelta = new Vector2(0f, 120f);

            _corner = CreateText("Corner", 26, TextAnchor.LowerRight);
            RectTransform corner = _corner.rectTransform;
            // Pinned to the bottom-right corner, 60 units in from each edge, 700 by 60.
            corner.anchorMin = new Vector2(1f, 0f);
            corner.anchorMax = new Vector2(1f, 0f);
            corner.pivot = new Vector2(1f, 0f);
            corner.anchoredPosition = new Vector2(-60f, 60f);
            corner.sizeDelta = new Vector2(700f, 60f);
        }

        private static Text CreateText(string name, int size, TextAnchor anchor) {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(_canvas.transform, false);
            Text text = holder.AddComponent<Text>();
            text.font = GetFont();
            text.fontSize = size;
            text.alignment = anchor;
            text.supportRichText = true;
            // Overflow lets long lines spill past the box instead of wrapping or being clipped.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.color = Color.white;
            Shadow shadow = holder.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            // A dark shadow offset down and right keeps the white text readable on bright
            // backgrounds.
            shadow.effectDistance = new Vector2(2f, -2f);
            return text;
        }

        private static Font GetFont() {
            if (_font != null) return _font;
            // Tries the OS Arial font first, then Unity's built-in fonts, then any loaded font;
            // the result may still be null.
            try { _font = Font.CreateDynamicFontFromOSFont("Arial", 28); } catch { _font = null; }
            if (_font == null) {
                foreach (string name in new[] { "LegacyRuntime.ttf", "Arial.ttf" }) {
                    try { _font = Resources.GetBuiltinResource<Font>(name); } catch { }
                    if (_font != null) break;
                }
            }
            if (_font == null) { foreach (Font f in Resources.FindObjectsOfTypeAll<Font>()) if (f != null) { _font = f; break; } }
            return _font;
        }

        private static void Hide() {
            if (_canvas == null) return;
            UnityEngine.Object.Destroy(_canvas);
            // References are cleared so Ensure builds a fresh overlay next time.
            _canvas = null;
            _center = null;
            _corner = null;
        }
    }
}
