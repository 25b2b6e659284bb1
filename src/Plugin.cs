/*
 * Draws text lines supplied by other mods as delegates, plus free-form drawer callbacks, in an
 * IMGUI overlay that starts near the lower-left of the screen, and lets the user drag the whole
 * stack or a single line. Other code registers lines and drawers through static methods that all
 * lock on _lines. Update calls each line's provider on a timer and stores the result in
 * Line.Cache; OnGUI only reads those caches, measures each line with one shared GUIStyle, stacks
 * and clamps the rects, then draws them and the drawers. A hotkey toggles edit mode, in which
 * Update and OnGUI match mouse presses against the last panel box and each line box and change
 * _baseX/_baseY or one line's offsets. Positions are kept in a panel.pos text file next to the
 * plugin; Awake loads it, and it is written whenever a drag ends or edit mode is left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MoreUIPanel
{
    /// <summary>
    /// MoreUIPanel —— 整体与单行都可拖动，均精确框选。
    ///
    ///  - 按拖动键进入拖动模式，释放光标；
    ///    * 在整面板包围框内按住拖动 ⇒ 移动【整个面板】（所有行一起动）；
    ///    * 左键按在某一行的包围盒（青色框）上 ⇒ 只移动**这一行**。
    ///  - 行高用 GUIStyle.CalcHeight 精确测量，框就是文字的真实包围盒。
    /// </summary>
    [BepInPlugin("brametia.MoreUIPanel", "MoreUIPanel", "0.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static drag and cursor helpers can reach the instance Logger; those
        /// helpers check it for null before logging.
        /// </summary>
        private static Plugin _inst;

        // 注册的行：外部模组往这里塞委托就行
        private static readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Key-to-line map kept beside _lines, which holds registration (and so drawing) order;
        /// both change together under lock (_lines), and _lines is also the lock object for
        /// _drawers.
        /// </summary>
        private static readonly Dictionary<string, Line> _index = new Dictionary<string, Line>();
        /// <summary>
        /// Offsets read from panel.pos for keys that are not registered yet; RegisterLine moves an
        /// entry onto the new line and removes it here, and SavePos writes whatever remains.
        /// </summary>
        private static readonly Dictionary<string, Vector2> _savedOffsets = new Dictionary<string, Vector2>();
        private static string _posFile;
        /// <summary>
        /// One label style shared by all lines; GetStyle rebuilds it whenever the requested size
        /// differs from _styleFontSize, and -1 forces a rebuild on first use.
        /// </summary>
        private static GUIStyle _style;
        private static int _styleFontSize = -1;
        private static string _lang = "中文";
        /// <summary>
        /// Panel origin in IMGUI pixels (y grows downward); each line is placed at this origin plus
        /// its own offset. Dragging the panel stores a y of at least 20, so the bottom-anchored
        /// mode ends after the first drag.
        /// </summary>
        private static float _baseX = 10f;
        private static float _baseY = -1f;   // 负数 = 贴屏幕底部

        /// <summary>
        /// Read only by OnGUI: while false nothing is drawn, but Update still refreshes text and
        /// answers the drag hotkey.
        /// </summary>
        public static bool Visible { get; set; } = true;

        /// <summary>外部模组可自绘任意内容。未占用的区域底层画面可见。</summary>
        private static readonly List<DrawerEntry> _drawers = new List<DrawerEntry>();
        /// <summary>
        /// Name of the font created by the last style rebuild, used in the language log line.
        /// </summary>
        private static string _fontPickName = "";

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<int> _fontSize;
        private ConfigEntry<int> _opacityPercent;
        /// <summary>
        /// Update also floors this at 0.05 s, whatever the config holds.
        /// </summary>
        private ConfigEntry<float> _refreshInterval;
        private ConfigEntry<string> _dragKey;
        /// <summary>
        /// Unscaled seconds since the last RefreshText.
        /// </summary>
        private float _timer;

        /// <summary>
        /// Registers a drawer without bounds, so edit mode draws no box for it and it does not
        /// widen the panel box.
        /// </summary>
        public static void RegisterDrawer(string key, Action<Rect> onDraw)
        {
            RegisterDrawer(key, onDraw, null);
        }

        /// <summary>绑定外部绘制器，可选提供真实包围盒（用于拖动模式时绘制可拖动管理框）。</summary>
        public static void RegisterDrawer(string key, Action<Rect> onDraw, Func<Rect> bounds)
        {
            // An empty key or a null callback is ignored.
            if (string.IsNullOrEmpty(key) || onDraw == null) return;
            lock (_lines)
            {
                // Re-registering an existing key replaces its callback and bounds in place and
                // keeps its drawing order; a new key is appended.
                for (int i = 0; i < _drawers.Count; i++)
                    if (_drawers[i].Key == key) { _drawers[i].OnDraw = onDraw; _drawers[i].Bounds = bounds; return; }
                _drawers.Add(new DrawerEntry { Key = key, OnDraw = onDraw, Bounds = bounds });
            }
        }



        public static void UnregisterDrawer(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Removes every entry with the key, walking backward so RemoveAt does not skip the
            // entry that shifts into the freed slot; an unknown key does nothing.
            lock (_lines)
                for (int i = _drawers.Count - 1; i >= 0; i--)
                    if (_drawers[i].Key == key) _drawers.RemoveAt(i);
        }

        public static void UnregisterLine(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Removes the line from both the ordered list and the key map, so SavePos no longer
            // writes its offset.
            lock (_lines)
            {
                if (_index.TryGetValue(key, out Line l))
                {
                    _lines.Remove(l);
                    _index.Remove(key);
                }
            }
        }

        public static void SetLineVisible(string key, bool visible)
        {
            if (string.IsNullOrEmpty(key)) return;
            // A hidden line still has its cache refreshed but is left out of layout, hit testing
            // and the panel box. Unknown keys are ignored.
            lock (_lines)
                if (_index.TryGetValue(key, out Line l)) l.Visible = visible;
        }

        public static void SetLineOffset(string key, float offsetX, float offsetY)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Unknown keys are ignored and not kept for a later RegisterLine; the new offset
            // reaches panel.pos on the next SavePos.
            lock (_lines)
                if (_index.TryGetValue(key, out Line l)) { l.OffsetX = offsetX; l.OffsetY = offsetY; }
        }

        public static void SetLanguage(string lang)
        {
            // Null or empty falls back to the default language string.
            if (string.IsNullOrEmpty(lang)) lang = "中文";
            // Setting the current language again returns early and keeps the cached style and
            // font.
            if (_lang == lang) return;
            _lang = lang;
            // 字体变化时强制重建 GUIStyle，
            // 否则 CalcHeight/CalcSize 沿用旧字体测出错误包围盒。
            _style = null;
            _styleFontSize = -1;
        }

        /// <summary>当前语言是否为从右到左书写。</summary>
        private static bool IsRtl
        {
            get
            {
                // Compares the trimmed language with the native name, or case-insensitively the
                // English name, of Arabic and Urdu; the result picks right alignment in GetStyle,
                // right-edge placement in OnGUI and word reversal in FormatForDisplay.
                string l = _lang == null ? "" : _lang.Trim();
                return l == "العربية" || l.Equals("Arabic", StringComparison.OrdinalIgnoreCase)
                    || l == "اردو" || l.Equals("Urdu", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>从右到左语言下按词倒序显示（富文本不处理）。</summary>
        private static string FormatForDisplay(string text)
        {
            // Left-to-right languages and null or empty text pass through untouched.
            if (!IsRtl || string.IsNullOrEmpty(text)) return text;
            // Any '<' returns the text as it is, so rich-text tags are never split apart.
            if (text.IndexOf('<') >= 0) return text;
            // Only word order is reversed, not characters: "a b c" becomes "c b a"; a single word
            // needs no change.
            string[] words = text.Split(' ');
            if (words.Length <= 1) return text;
            Array.Reverse(words);
            return string.Join(" ", words);
        }

        /// <summary>按语言挑选操作系统字体候选列表。</summary>
        private static string[] FontCandidates(string lang)
        {
            // Returns OS font names in order of preference for CreateDynamicFontFromOSFont, chosen
            // by the trimmed language (native name, or English name ignoring case); any other
            // value, the default included, gets the last list.
            string l = lang == null ? "" : lang.Trim();
            if (l == "ไทย" || l.Equals("Thai", StringComparison.OrdinalIgnoreCase))
                return new[] { "Leelawadee UI", "Tahoma", "Microsoft YaHei", "Arial Unicode MS" };
            if (l == "हिन्दी" || l.Equals("Hindi", StringComparison.OrdinalIgnoreCase)
                || l == "বাংলা" || l.Equals("Bengali", StringComparison.OrdinalIgnoreCase))
                return new[] { "Nirmala UI", "Mangal", "Microsoft YaHei", "Arial Unicode MS" };
            if (l == "العربية" || l.Equals("Arabic", StringComparison.OrdinalIgnoreCase)
                || l == "اردو" || l.Equals("Urdu", StringComparison.OrdinalIgnoreCase))
                return new[] { "Segoe UI", "Tahoma", "Arial Unicode MS", "Microsoft YaHei" };
            if (l.Equals("English", StringComparison.OrdinalIgnoreCase) || l == "Français" || l == "Deutsch"
                || l == "Español" || l == "Português" || l == "Русский" || l == "Esperanto")
                return new[] { "Segoe UI", "Microsoft YaHei", "Arial Unicode MS" };
            return new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Segoe UI", "Arial Unicode MS" };
        }


        /// <summary>
        /// Font from the last style rebuild; the edit-mode hint labels reuse it.
        /// </summary>
        private static Font _font;
        private static bool _editMode;        // 拖动模式开关
        private static bool _dragging;        // 正在拖动
        private static Rect _lastPanelBox;    // 上一帧整面板包围盒，用于鼠标点击检测
        /// <summary>
        /// Unscaled time after which OnGUI logs the panel box again; _nextDragLogAt does the same
        /// for the drag log in Update.
        /// </summary>
        private static float _nextBoxLogAt;
        private static bool _dragByMouse;     // 通过系统鼠标拖动整体
        /// <summary>
        /// Mouse position and panel origin at the start of a drag begun in Update; each held frame
        /// sets the origin to that start plus the mouse delta.
        /// </summary>
        private static Vector2 _dragStartGui;
        private static Vector2 _dragBaseOffset;
        private static Line _dragLine;        // 正在拖动的单行；null = 整体
        /// <summary>
        /// Drag start used by OnGUI and DrawEditBox: the mouse position plus either the panel
        /// origin or the dragged line's offsets.
        /// </summary>
        private Vector2 _dragStartMouse;
        private Vector2 _dragStartOffset;
        private static float _nextDragLogAt;

        private void Awake()
        {
            _inst = this;

            // Config.Bind returns saved values or these defaults; font size and opacity are
            // clamped again where they are used.
            _enabled = Config.Bind("常规", "启用面板", true, "是否显示左下角信息面板。");
            _fontSize = Config.Bind("常规", "字号", 20, new ConfigDescription("全局文字大小（10~28）；单个模组可用 API 单独指定。", new AcceptableValueRange<int>(10, 28)));
            _opacityPercent = Config.Bind("常规", "透明度百分比", 70, new ConfigDescription("文字透明度（1~100）。", new AcceptableValueRange<int>(1, 100)));
            _refreshInterval = Config.Bind("常规", "刷新间隔秒", 0.5f, new ConfigDescription("面板内容刷新间隔（0.1~10 秒）。", new AcceptableValueRange<float>(0.1f, 10f)));
            _dragKey = Config.Bind("常规", "拖动模式快捷键", "F2", "按一下进入拖动模式：可整体拖动面板，也可单独拖动某一行；再按一次保存。");

            // panel.pos sits in the plugin's own directory, or in the working directory if that
            // cannot be found.
            _posFile = Path.Combine(Path.GetDirectoryName(Info.Location) ?? ".", "panel.pos");
            LoadPos();
            Logger.LogInfo("MoreUIPanel 0.2.1 已加载（按行独立渲染，刷新 " + _refreshInterval.Value + "s）");
        }

        /// <summary>
        /// 注册一行文本。textProvider 每次刷新都会被调用来重算当前内容。
        /// 例：Plugin.RegisterLine("mymod", () => "[MyMod] 活着 " + Time.time.ToString("F1"));
        /// </summary>
        public static void RegisterLine(string key, Func<string> textProvider)
        {
            // Size 0 follows the global setting; offsets are zero unless panel.pos holds some for
            // this key.
            RegisterLine(key, textProvider, 0);
        }

        /// <summary>
        /// 注册一行并设置"仅对该行"的内部偏移（相对基准原点）。fontSize 填 0 代表跟随全局设置。
        /// 用于实现"单独拖动某一行"：只传该行想移动的位移，其余行不受影响。
        /// 未设置时默认为 0，即正常跟随整体面板。
        /// 例：Plugin.RegisterLine("mymod", () => "...", 0, -30f, 0f) 表示这一行整体向左移 30 像素。
        /// </summary>
        public static void RegisterLine(string key, Func<string> textProvider, int fontSize, float offsetX = 0f, float offsetY = 0f)
        {
            // An empty key or a null provider registers nothing.
            if (string.IsNullOrEmpty(key)) return;
            if (textProvider == null) return;
            lock (_lines)
            {
                // An existing line is updated in place and keeps its place in the draw order, its
                // Visible flag and its cached text.
                if (_index.TryGetValue(key, out Line exist))
                {
                    exist.Provider = textProvider;
                    exist.FontSize = fontSize;
                    exist.OffsetX = offsetX;
                    exist.OffsetY = offsetY;
                    return;
                }
                // A new line starts with an empty cache, so it is not drawn until the next
                // RefreshText.
                var line = new Line { Key = key, Provider = textProvider, FontSize = fontSize, OffsetX = offsetX, OffsetY = offsetY };
                // 启动时从 panel.pos 读到的偏移，等到该行注册时交给它
                if (_savedOffsets.TryGetValue(key, out Vector2 saved))
                {
                    line.OffsetX = saved.x;
                    line.OffsetY = saved.y;
                    // Removed so that SavePos writes this offset from the line and not a second
                    // time from _savedOffsets.
                    _savedOffsets.Remove(key);
                }
                _lines.Add(line);
                _index[key] = line;
            }
        }

        private void Update()
        {
            // With the panel disabled in config nothing runs here: no hotkey, no refresh and no
            // drag.
            if (_enabled == null || !_enabled.Value) return;

            // 切换拖动模式
            if (_dragKey != null &&
                Enum.TryParse<KeyCode>(_dragKey.Value, true, out KeyCode k) &&
                Input.GetKeyDown(k))
            {
                // Reached only when the config string parses as a KeyCode name (case ignored, so
                // "f2" works) and that key went down this frame; leaving edit mode locks the
                // cursor again and saves positions.
                _editMode = !_editMode;
                ApplyEditCursor(_editMode);
                Logger.LogInfo(_editMode ? "拖动模式：开（可拖动整体/单行，再按一次保存）" : "拖动模式：关（位置已保存）");
                if (!_editMode) SavePos();
            }

            // Unscaled time keeps refreshes going when the game's time scale is zero. The timer
            // resets to zero instead of subtracting the interval, so refreshes are at least one
            // interval apart.
            _timer += Time.unscaledDeltaTime;
            if (_timer >= Mathf.Max(0.05f, _refreshInterval.Value))
            {
                _timer = 0f;
                RefreshText();
            }

            // Runs every frame in edit mode, before this frame's OnGUI, so a press inside last
            // frame's panel box is claimed here first; DrawEditBox may then turn it into a
            // single-line drag.
            if (_editMode) DragBySystemMouse();
        }

        /// <summary>每个刷新间隔调一次各 Provider，把结果存进 cache。OnGUI 只读缓存，画得飞快。</summary>
        private void RefreshText()
        {
            lock (_lines)
            {
                foreach (var l in _lines)
                {
                    try
                    {
                        // A null provider or a null result leaves an empty cache, which OnGUI
                        // skips.
                        l.Cache = l.Provider?.Invoke() ?? string.Empty;
                    }
                    catch
                    {
                        // 某一个模组 provider 抛异常不应拖垮整个面板
                        l.Cache = string.Empty;
                    }
                }
            }
        }

        private GUIStyle GetStyle(int fontSize, float alpha)
        {
            // A positive fontSize is used as given; 0 or less takes the config size clamped to
            // 10..28.
            int fs = fontSize > 0 ? fontSize : Mathf.Clamp(_fontSize.Value, 10, 28);
            // The cache is keyed by size only, so consecutive calls with different sizes rebuild
            // the style and create a new OS font each time; alpha is applied on every call and is
            // not part of the key.
            if (_style == null || _styleFontSize != fs)
            {
                // Copies the skin's label style. Wrapping is off so CalcSize gives the single-line
                // width, and alignment follows IsRtl at build time, which is why SetLanguage
                // clears the cache.
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Normal,
                    alignment = IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft,
                    wordWrap = false,
                    richText = true
                };
                // 自建操作系统字体，彻底绕开 IMGUI 缺字符号
                try
                {
                    _font = Font.CreateDynamicFontFromOSFont(FontCandidates(_lang), fs);
                    _fontPickName = (_font != null) ? _font.name : "(null)";
                    if (Logger != null) Logger.LogInfo("[MoreUIPanel] 语言=" + _lang + " → 字体=" + _fontPickName);
                }
                catch { }
                if (_font != null) _style.font = _font;
                _style.fontSize = fs;
                _styleFontSize = fs;
            }
            _style.normal.textColor = new Color(1f, 1f, 1f, alpha);
            return _style;
        }

        /// <summary>拖动模式下释放光标控制：游戏锁鼠标时 Cursor.visible 会失效，直接点游戏窗口才能呼出光标。显式 unlock => 自动可点。</summary>
        private static void ApplyEditCursor(bool editing)
        {
            try
            {
                // 关键：不能先判断光标是否锁着再取消，必须无条件释放！
                if (editing)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                else
                {
                    // Leaving edit mode locks and hides the cursor whatever its state was before
                    // edit mode began.
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
            catch { }
        }


        private static void DragBySystemMouse()
        {
            try
            {
                KeepEditCursor();

                Vector2 pos = Input.mousePosition;
                // IMGUI 坐标：左上为原点，Y 轴向下；引擎的 mousePosition 是左下为原点 → 翻转 Y
                Vector2 mp = new Vector2(pos.x, Screen.height - pos.y);

                // 每 1 秒输出一次调试信息，便于确认 lock/visible、鼠标位置、包围盒是否正确
                if (Time.unscaledTime > _nextDragLogAt)
                {
                    _nextDragLogAt = Time.unscaledTime + 1f;
                    try
                    {
                        if (_inst != null && _inst.Logger != null)
                            _inst.Logger.LogInfo("[MoreUIPanel] 拖动调试: mouse=" + mp.ToString("F0")
                                + " lock=" + Cursor.lockState
                                + " visible=" + Cursor.visible
                                + " box=" + _lastPanelBox.x.ToString("F0") + "," + _lastPanelBox.y.ToString("F0") + "," + _lastPanelBox.width.ToString("F0") + "," + _lastPanelBox.height.ToString("F0")
                                + " down=" + Input.GetMouseButtonDown(0)
                                + " hold=" + Input.GetMouseButton(0));
                    }
                    catch { }
                }

                // The hit test uses _lastPanelBox from the last OnGUI pass, already in IMGUI
                // coordinates; the width check skips the zero box left until edit mode has drawn
                // once.
                if (Input.GetMouseButtonDown(0))
                {
                    if (_lastPanelBox.width > 1f && _lastPanelBox.Contains(mp))
                    {
                        _dragByMouse = true;
                        _dragging = true;
                        _dragLine = null;
                        _dragStartGui = mp;
                        // A bottom-anchored origin (negative _baseY) starts from the y that OnGUI
                        // lays out with, Screen.height - 12.
                        _dragBaseOffset = new Vector2(_baseX, _baseY < 0f ? Screen.height - 12f : _baseY);
                    }
                    // 未命中面板时不做任何处理，避免误吸收全局点击
                }
                else if (_dragByMouse && Input.GetMouseButton(0))
                {
                    // Origin is start plus mouse delta, clamped to x 0..width-40 and y
                    // 20..height-20; e.g. on 1920x1080 a start of (10, 1068) moved by (+50, -300)
                    // gives (60, 768).
                    Vector2 d = mp - _dragStartGui;
                    _baseX = Mathf.Clamp(_dragBaseOffset.x + d.x, 0f, Screen.width - 40f);
                    _baseY = Mathf.Clamp(_dragBaseOffset.y + d.y, 20f, Screen.height - 20f);
                }
                else if (_dragByMouse)
                {
                    // Button released: ends this drag and saves. Skipped when DrawEditBox turned
                    // the press into a line drag, which ends there instead.
                    _dragByMouse = false;
                    _dragging = false;
                    SavePos();
                    try
                    {
                        if (_inst != null && _inst.Logger != null)
                            _inst.Logger.LogInfo("面板已移动并保存：" + _baseX.ToString("F0") + "," + _baseY.ToString("F0"));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Cached lookup of an unlockTimer field on the game's CursorManager; while it is null the
        /// lookup is tried again on each call, and nothing is written.
        /// </summary>
        private static System.Reflection.FieldInfo _cursorUnlockTimerField;

        /// <summary>
        /// 拖动模式下持续维持光标显示与释放：防止游戏运行时把 lockState / visible 改回锁定/隐藏，
        /// 导致光标不可移动且整个屏幕鼠标失灵。每帧轮询保证可拖动性。
        /// </summary>
        private static void KeepEditCursor()
        {
            // Does nothing outside edit mode; the cursor properties are set only when they differ.
            if (!_editMode) return;
            try
            {
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
            // 额外保险：游戏 CursorManager 里若有 unlockTimer 计时器，压住它
            try
            {
                if (CursorManager.instance != null)
                {
                    if (_cursorUnlockTimerField == null)
                        _cursorUnlockTimerField = typeof(CursorManager).GetField("unlockTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    // Writes a fixed negative value into that field on every call while edit mode
                    // is on.
                    if (_cursorUnlockTimerField != null) _cursorUnlockTimerField.SetValue(CursorManager.instance, -1234f);
                }
            }
            catch { }
        }

        private void OnGUI()
        {
            // OnGUI runs several times per frame (layout, repaint and each input event), so the
            // layout below is rebuilt on every call from the cached text.
            if (_enabled == null || !_enabled.Value || !Visible) return;

            // 拖动模式下持续压住光标释放：防止游戏把光标锁回去导致不可拖动
            KeepEditCursor();

            try
            {
                // The opacity percent becomes label alpha, e.g. 70 gives 0.7.
                float alpha = Mathf.Clamp(_opacityPercent.Value, 1, 100) / 100f;
                List<KeyValuePair<Line, Rect>> entries = new List<KeyValuePair<Line, Rect>>();
                lock (_lines)
                {
                    foreach (var l in _lines)
                    {
                        if (!l.Visible) continue;
                        if (string.IsNullOrEmpty(l.Cache)) continue;
                        GUIStyle sty = GetStyle(l.FontSize, alpha);
                        // Height at a 1400 px width; with wrapping off this is the measured line
                        // height, and the edit-mode box uses exactly this size.
                        float h = sty.CalcHeight(new GUIContent(l.Cache), 1400f);
                        // Width is the measured text plus 8 px, kept within 200..1600; e.g. 150 px
                        // of text gives 200, and 500 px gives 508.
                        float w = Mathf.Min(1600f, Mathf.Max(200f, sty.CalcSize(new GUIContent(l.Cache)).x + 8f));
                        // A negative _baseY anchors the origin 12 px above the screen bottom.
                        float baseY = _baseY < 0f ? Screen.height - 12f : _baseY;
                        // 整体坐标 + 该行自己的偏移
                        float x = _baseX + l.OffsetX;
                        // Right-to-left lines are mirrored: _baseX (at least 10) becomes a right
                        // margin and a positive OffsetX moves the line left; e.g. width 1920,
                        // margin 10, w 300 and offset 0 give x 1610.
                        if (IsRtl) { float marginX = Mathf.Max(10f, _baseX); x = Screen.width - marginX - w - l.OffsetX; }
                        entries.Add(new KeyValuePair<Line, Rect>(l, new Rect(x, baseY + l.OffsetY, w, h)));
                    }
                }

                // 按 y 从上到下排序，避免换行互相挤
                entries.Sort((a, b) => a.Value.y.CompareTo(b.Value.y));

                // ① 安全检查：防止两行互相顶死（例如某一行偏移过大盖住了下一行）。
                float lastBottom = float.NegativeInfinity;
                for (int i = 0; i < entries.Count; i++)
                {
                    Line l = entries[i].Key;
                    Rect r = entries[i].Value;
                    // After sorting, each line starts at least 2 px below the bottom of the one
                    // above, so lines with equal offsets stack instead of overlapping. Keeping
                    // each rect inside the screen waits until the group has been moved up (①b).
                    if (i > 0) r.y = Mathf.Max(r.y, lastBottom);
                    lastBottom = r.yMax + 2f;
                    entries[i] = new KeyValuePair<Line, Rect>(l, r);
                }

                // ①b 若越出屏幕底部，整组上移补偿
                if (entries.Count > 0)
                {
                    // Example on a 1080 px screen: two 26 px lines at the default origin start at
                    // 1068 and, after stacking, 1096 (bottom 1122); overflow is 1122 - 1080 + 4 =
                    // 46, so they move to 1022 and 1050 and end 4 px above the edge.
                    float maxBottom = 0f;
                    foreach (var e in entries) maxBottom = Mathf.Max(maxBottom, e.Value.yMax);
                    // The whole stack moves up by what it runs past a 4 px bottom margin, so
                    // lines at the default origin stack upward from 4 px above the bottom edge.
                    // No line is moved above 0; then each rect is kept inside the screen.
                    float overflow = maxBottom - Screen.height + 4f;
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Rect r = entries[i].Value;
                        // ClampToScreen then keeps every rect fully on screen; see the example
                        // there.
                        if (overflow > 0f) r.y = Mathf.Max(0f, r.y - overflow);
                        entries[i] = new KeyValuePair<Line, Rect>(entries[i].Key, ClampToScreen(r));
                    }
                }

                // ② 逐行照常绘制
                foreach (var pair in entries)
                {
                    Line l = pair.Key;
                    Rect r = pair.Value;
                    // Fetched again for each line because lines may use different sizes.
                    GUIStyle sty = GetStyle(l.FontSize, alpha);
                    // The edit box is drawn before the label so its dark fill sits behind the
                    // text. Its event handling also runs before the whole-panel handler below, so
                    // a press on a line is claimed by that line first: Use() turns the event into
                    // Used.
                    if (_editMode) DrawEditBox(r, l);
                    GUI.Label(r, FormatForDisplay(l.Cache), sty);
                }

                if (_editMode)
                {
                    // 全局一个整体包围框（含外部绘制器提供的包围盒）
                    Rect box = PanelBounds(entries);
                    // Kept for the next Update's hit test; it is refreshed only while edit mode is
                    // on.
                    _lastPanelBox = box;

                    // 每 1 秒输出一次拖动包围框，便于确认拖动模式激活与范围正确
                    if (Time.unscaledTime > _nextBoxLogAt)
                    {
                        _nextBoxLogAt = Time.unscaledTime + 1f;
                        try
                        {
                            if (_inst != null && _inst.Logger != null)
                                _inst.Logger.LogInfo("[MoreUIPanel] 拖动范围: x=" + box.x.ToString("F0") + " y=" + box.y.ToString("F0")
                                    + " w=" + box.width.ToString("F0") + " h=" + box.height.ToString("F0")
                                    + "  drawers=" + _drawers.Count);
                        }
                        catch { }
                    }

                    Event ev = Event.current;
                    if (ev != null)
                    {
                        // Starts a drag only if none is active; when Update already began one for
                        // this press, _dragging is set and this branch is skipped.
                        if (ev.type == EventType.MouseDown && ev.button == 0 && box.Contains(ev.mousePosition) && !_dragging)
                        {
                            _dragging = true;
                            _dragLine = null;
                            _dragStartMouse = ev.mousePosition;
                            // The start origin matches the one layout uses, as in
                            // DragBySystemMouse.
                            _dragStartOffset = new Vector2(_baseX, _baseY < 0f ? Screen.height - 12f : _baseY);
                            ev.Use();
                        }
                        // A drag that Update began (_dragByMouse) is moved there, not here.
                        else if (_dragging && _dragLine == null && !_dragByMouse && ev.type == EventType.MouseDrag)
                        {
                            Vector2 d = ev.mousePosition - _dragStartMouse;
                            // Same clamp as the drag in Update: x in 0..width-40, y in
                            // 20..height-20.
                            _baseX = Mathf.Clamp(_dragStartOffset.x + d.x, 0f, Screen.width - 40f);
                            _baseY = Mathf.Clamp(_dragStartOffset.y + d.y, 20f, Screen.height - 20f);
                            ev.Use();
                        }
                        else if (_dragging && ev.type == EventType.MouseUp)
                        {
                            // Ends a whole-panel drag; the MouseUp of a line drag is normally
                            // consumed first in DrawEditBox.
                            _dragging = false;
                            SavePos();
                            Logger.LogInfo("面板已移动并保存：" + _baseX.ToString("F0") + "," + _baseY.ToString("F0"));
                            ev.Use();
                        }
                    }

                    // 整体框青色细线（样式同其他单元的框选）
                    Color old = GUI.color;
                    // Thin 1 px cyan outline around the panel box, one texture strip for each
                    // side.
                    GUI.color = new Color(0.02f, 0.85f, 0.91f, 0.90f);
                    GUI.DrawTexture(new Rect(box.x, box.y, box.width, 1f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.x, box.yMax - 1f, box.width, 1f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.x, box.y, 1f, box.height), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.xMax - 1f, box.y, 1f, box.height), Texture2D.whiteTexture);
                    GUI.color = old;
                }

                // 调用所有外部绘制器，传入文本行的包围盒
                if (_drawers.Count > 0)
                {
                    // Drawers receive the box of the text lines only (LineBounds), not its union
                    // with the drawers' own bounds.
                    Rect lbox = LineBounds(entries);
                    Action<Rect>[] draws;
                    // Callbacks are copied under the lock and run after it, so a drawer that
                    // registers or unregisters drawers does not change this loop; an exception in
                    // one drawer is swallowed and the others still run.
                    lock (_lines)
                    {
                        draws = new Action<Rect>[_drawers.Count];
                        for (int i = 0; i < _drawers.Count; i++) draws[i] = _drawers[i].OnDraw;
                    }
                    for (int i = 0; i < draws.Length; i++)
                    {
                        try { draws[i]?.Invoke(lbox); }
                        catch { }
                    }
                }

                if (_editMode)
                {
                    // 外部绘制器绑定的可拖动区域也显示交互框，避免拖动成功但看不到
                    Rect box = PanelBounds(entries);
                    Color oldEdit = GUI.color;
                    try
                    {
                        lock (_lines)
                        {
                            for (int i = 0; i < _drawers.Count; i++)
                            {
                                // Only drawers with a bounds callback get a faint fill and
                                // outline; a callback that throws, or a box 1 px or less in width
                                // or height, is skipped, as in PanelBounds.
                                if (_drawers[i].Bounds == null) continue;
                                Rect m;
                                try { m = _drawers[i].Bounds(); } catch { continue; }
                                if (m.width <= 1f || m.height <= 1f) continue;
                                GUI.color = new Color(0.02f, 0.85f, 0.91f, 0.12f);
                                GUI.DrawTexture(m, Texture2D.whiteTexture);
                                GUI.color = new Color(0.02f, 0.85f, 0.91f, 0.75f);
                                GUI.DrawTexture(new Rect(m.x, m.y, m.width, 1f), Texture2D.whiteTexture);
                                GUI.DrawTexture(new Rect(m.x, m.yMax - 1f, m.width, 1f), Texture2D.whiteTexture);
                                GUI.DrawTexture(new Rect(m.x, m.y, 1f, m.height), Texture2D.whiteTexture);
                                GUI.DrawTexture(new Rect(m.xMax - 1f, m.y, 1f, m.height), Texture2D.whiteTexture);
                            }
                        }
                    }
                    catch { }
                    GUI.color = new Color(0.02f, 0.85f, 0.91f, 0.95f);
                    GUI.DrawTexture(new Rect(box.x, box.y, box.width, 2f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.x, box.yMax - 2f, box.width, 2f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.x, box.y, 2f, box.height), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(box.xMax - 2f, box.y, 2f, box.height), Texture2D.whiteTexture);
                    GUI.color = oldEdit;
                }

                // 拖动模式提示（整体动提示）
                if (_editMode)
                {
                    // Hint styles are built on each call and reuse the shared OS font when there
                    // is one.
                    GUIStyle hint = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 22,
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    };
                    if (_font != null) hint.font = _font;
                    hint.normal.textColor = new Color(0.02f, 0.85f, 0.91f, 0.95f);
                    // Hint width is 80% of the screen capped at 720, centred, at 45% of the screen
                    // height, with the second hint 42 px lower.
                    float hw = Mathf.Min(Screen.width * 0.8f, 720f);
                    GUI.Label(new Rect((Screen.width - hw) * 0.5f, Screen.height * 0.45f, hw, 40f),
                        "拖动模式：拖空白移动整体 / 拖某行只移动该行", hint);
                    GUIStyle hint2 = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 18,
                        alignment = TextAnchor.MiddleCenter
                    };
                    if (_font != null) hint2.font = _font;
                    hint2.normal.textColor = new Color(1f, 0.93f, 0.04f, 0.95f);
                    GUI.Label(new Rect((Screen.width - hw) * 0.5f, Screen.height * 0.45f + 42f, hw, 30f),
                        "按 " + (_dragKey != null ? _dragKey.Value : "F2") + " 保存并退出", hint2);
                }
            }
            catch { }
        }

        /// <summary>单行的可拖动提示框（描边 + 拖动逻辑，拖的是这一行）</summary>
        private void DrawEditBox(Rect rect, Line line)
        {
            try
            {
                Color old = GUI.color;
                // Dark translucent fill, then a 1 px cyan outline of the line's measured rect.
                GUI.color = new Color(0f, 0f, 0f, 0.35f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(0.02f, 0.85f, 0.91f, 0.9f);
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
                GUI.color = old;

                Event ev = Event.current;
                if (ev == null) return;
                if (ev.type == EventType.MouseDown && rect.Contains(ev.mousePosition))
                {
                    // Update saw the same press inside the panel box: only this line moves.
                    _dragByMouse = false;
                    _dragging = true;
                    _dragLine = line;
                    _dragStartMouse = ev.mousePosition;
                    _dragStartOffset = new Vector2(line.OffsetX, line.OffsetY);
                    ev.Use();
                }
                else if (_dragging && ev.type == EventType.MouseDrag)
                {
                    if (_dragLine != null)
                    {
                        Vector2 d = ev.mousePosition - _dragStartMouse;
                        // OffsetX is clamped so the line's left edge (_baseX + OffsetX) stays in
                        // 0..width-40 for left-to-right layout; OffsetY may go one screen height
                        // either way, and OnGUI's stacking and screen clamping still apply.
                        float nx = Mathf.Clamp(_dragStartOffset.x + d.x, -_baseX, Screen.width - _baseX - 40f);
                        float ny = Mathf.Clamp(_dragStartOffset.y + d.y, -Screen.height, Screen.height);
                        _dragLine.OffsetX = nx;
                        _dragLine.OffsetY = ny;
                    }
                    ev.Use();
                }
                else if (ev.type == EventType.MouseUp && _dragging)
                {
                    // Any drag ends at the first line box that sees MouseUp, which also saves
                    // positions.
                    _dragging = false;
                    _dragLine = null;
                    SavePos();
                    ev.Use();
                }
            }
            catch { }
        }

        /// <summary>把文本行、以及外部绘制器自带的包围盒 一起算进整体包围框</summary>
        private static Rect PanelBounds(List<KeyValuePair<Line, Rect>> entries)
        {
            // Starts from the line box and widens it to enclose each drawer box over 1 px in both
            // sides; e.g. a line box (6, 996, 248, 48) and a drawer at (300, 900, 100, 50) give
            // (6, 900, 394, 144).
            Rect b = LineBounds(entries);
            try
            {
                lock (_lines)
                {
                    for (int i = 0; i < _drawers.Count; i++)
                    {
                        if (_drawers[i].Bounds == null) continue;
                        Rect m;
                        try { m = _drawers[i].Bounds(); } catch { continue; }
                        if (m.width <= 1f || m.height <= 1f) continue;
                        float x = Mathf.Min(b.x, m.x);
                        float y = Mathf.Min(b.y, m.y);
                        float r = Mathf.Max(b.xMax, m.xMax);
                        float t = Mathf.Max(b.yMax, m.yMax);
                        b = new Rect(x, y, r - x, t - y);
                    }
                }
            }
            catch { }
            return b;
        }

        /// <summary>包含所有文本行的包围盒</summary>
        private static Rect LineBounds(List<KeyValuePair<Line, Rect>> entries)
        {
            if (entries != null && entries.Count > 0)
            {
                // Union of all line rects, padded 4 px on each side with at least 120 x 18 inside;
                // e.g. lines spanning x 10..250 and y 1000..1040 give (6, 996, 248, 48).
                float x = float.MaxValue, r = float.MinValue, y = float.MaxValue, t = float.MinValue;
                foreach (var e in entries)
                {
                    Rect rr = e.Value;
                    if (rr.x < x) x = rr.x;
                    if (rr.xMax > r) r = rr.xMax;
                    if (rr.y < y) y = rr.y;
                    if (rr.yMax > t) t = rr.yMax;
                }
                return new Rect(x - 4f, y - 4f, Mathf.Max(120f, r - x) + 8f, Mathf.Max(18f, t - y) + 8f);
            }
            // With no visible lines, a box at the origin, 90% of the screen width capped at 900
            // and 24 px tall, gives edit mode something to press.
            float w = Mathf.Min(Screen.width * 0.9f, 900f);
            float h = _baseY < 0f ? Screen.height - 12f : _baseY;
            return new Rect(_baseX - 4f, h - 4f, w + 8f, 24f);
        }

        /// <summary>把一个矩形夹在屏幕范围内（避免文字被顶到屏幕外）</summary>
        private static Rect ClampToScreen(Rect r)
        {
            // Rects larger than the screen are pinned at 0; e.g. a 300 px wide rect at x 1700 on a
            // 1920 px screen moves to 1620.
            float maxX = Mathf.Max(0f, Screen.width - r.width);
            float maxY = Mathf.Max(0f, Screen.height - r.height);
            r.x = Mathf.Clamp(r.x, 0f, maxX);
            r.y = Mathf.Clamp(r.y, 0f, maxY);
            return r;
        }

        /// <summary>从文件读取位置。整体一行：base,x,y（可能是负数）。其余每行是 key,dx,dy。</summary>
        private static void LoadPos()
        {
            try
            {
                // A missing or unreadable file leaves the defaults: x 10 and a bottom-anchored y.
                if (!File.Exists(_posFile)) return;
                string[] lines = File.ReadAllLines(_posFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Each line is split on commas; extra fields are ignored and lines that do not
                    // parse are skipped.
                    string[] p = lines[i].Split(',');
                    // The base line sets the origin as stored, negative y included, with no range
                    // check.
                    if (p.Length >= 3 && p[0] == "base" &&
                        float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float bx) &&
                        float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float by))
                    {
                        _baseX = bx;
                        _baseY = by;
                        continue;
                    }
                    // A key already in _index gets its saved offset now. LoadPos runs from Awake,
                    // before most mods register their lines, so the offsets of other keys wait in
                    // _savedOffsets until RegisterLine adds that key. Re-registering an existing
                    // key overwrites whatever was loaded.
                    if (p.Length >= 3 &&
                        float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ox) &&
                        float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float oy))
                    {
                        // 坐标超出当前屏幕 => 视为失效，复位，防止“消失”
                        if (Mathf.Abs(ox) > Screen.width || Mathf.Abs(oy) > Screen.height) { ox = 0f; oy = 0f; }
                        if (!_index.TryGetValue(p[0], out Line l)) { _savedOffsets[p[0]] = new Vector2(ox, oy); continue; }
                        l.OffsetX = ox;
                        l.OffsetY = oy;
                    }
                }
            }
            catch { }
        }

        /// <summary>把位置写到文件。格式：第 1 行 base,x,y；之后每行 key,dx,dy。</summary>
        private static void SavePos()
        {
            try
            {
                // Rewrites the whole file each time; a write failure is ignored.
                var sb = new System.Text.StringBuilder();
                // The origin comes first, written even while it is still negative.
                sb.AppendLine("base," + _baseX.ToString("F1", CultureInfo.InvariantCulture) + "," + _baseY.ToString("F1", CultureInfo.InvariantCulture));
                lock (_lines)
                {
                    foreach (var l in _lines)
                    {
                        // Offsets within 0.01 of zero are not written. "F1" with the invariant
                        // culture matches the parse in LoadPos on any locale, e.g. 12.34 is
                        // written as "12.3".
                        if (Math.Abs(l.OffsetX) > 0.01f || Math.Abs(l.OffsetY) > 0.01f)
                            sb.AppendLine(l.Key + "," + l.OffsetX.ToString("F1", CultureInfo.InvariantCulture) + "," + l.OffsetY.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    // Loaded offsets of keys not registered yet are kept for a later start.
                    foreach (var kv in _savedOffsets)
                        sb.AppendLine(kv.Key + "," + kv.Value.x.ToString("F1", CultureInfo.InvariantCulture) + "," + kv.Value.y.ToString("F1", CultureInfo.InvariantCulture));
                }
                File.WriteAllText(_posFile, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// A registered text line: provider, cached text, size override and offset from the panel
        /// origin. The registration methods change it under lock (_lines), and drags set the
        /// offsets directly.
        /// </summary>
        private sealed class Line
        {
            public string Key;
            public Func<string> Provider;
            public int FontSize;   // 0 = 跟随全局
            public float OffsetX;  // 相对基准原点 = 这一行自己的位移
            public float OffsetY;  // 同上
            public bool Visible = true;
            /// <summary>
            /// Last provider result, written by RefreshText; OnGUI skips the line while it is
            /// empty.
            /// </summary>
            public string Cache = string.Empty;
        }

        // 外部绘制器条目
        private sealed class DrawerEntry
        {
            /// <summary>
            /// Bounds is optional; when set, edit mode outlines that box and PanelBounds includes
            /// it.
            /// </summary>
            public string Key;
            public Action<Rect> OnDraw;
            public Func<Rect> Bounds;
        }
    }
}
