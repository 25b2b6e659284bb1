/*
 * Drives the MoreUIPanel plug-in through Host and checks the labels, boxes, cursor state and saved
 * files that result, on the stub's 1920×1080 screen. Plugin's registrations, language, visibility
 * and panel origin are static and outlive any Host, so every test starts from the same state. The
 * constructor deletes the config and resets the origin, and Dispose removes each key the tests
 * use. Positions are checked both as drawn rects and as "key,x,y" lines in panel.pos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MoreUIPanel;
using MoreUIPanel.Example;
using UnityEngine;
using Xunit;

// The plug-in keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreUIPanel.Tests
{
    public class PanelTests : IDisposable
    {
        /// <summary>
        /// Both files sit beside the plug-in assembly: the stub BaseUnityPlugin puts GUID.cfg
        /// there, and these tests expect panel.pos there too.
        /// </summary>
        private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        private static readonly string PosFile = Path.Combine(Dir, "panel.pos");
        private static readonly string CfgFile = Path.Combine(Dir, "brametia.MoreUIPanel.cfg");

        private Host _host;

        /// <summary>
        /// The config is deleted first, so each load in the test binds default settings and writes
        /// them to a new file.
        /// </summary>
        public PanelTests()
        {
            // A load reading this file puts the panel origin back at its default place.
            File.Delete(CfgFile);
            File.WriteAllText(PosFile, "base,10.0,-1.0\n");
            // This Host is needed only for that load. The file is deleted before _host loads, so
            // _host starts with no saved positions and a test can check exactly what a later save
            // writes.
            new Host();
            File.Delete(PosFile);
            _host = new Host();
        }

        public void Dispose()
        {
            // Static registrations survive each Host, so every key any test uses is removed here.
            // Language and visibility go back to their defaults, and both files are removed before
            // the next test.
            foreach (string key in new[] { "a", "b", "c" }) Plugin.UnregisterLine(key);
            Plugin.UnregisterDrawer("d");
            Plugin.SetLanguage(null);
            Plugin.Visible = true;
            File.Delete(PosFile);
            File.Delete(CfgFile);
        }

        private DrawnLabel Label(string text)
        {
            // Single also fails the test when the text is drawn twice or not at all.
            return _host.Labels.Single(l => l.text == text);
        }

        private void ShowTwoLines()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            Plugin.RegisterLine("b", () => "[B] world");
            // 0.6 s passes the default 0.5 s refresh interval, so both providers have been read
            // before the test looks.
            _host.Wait(0.6f);
        }

        [Fact]
        public void LoadBindsFiveSettingsAndLogs()
        {
            // The stub ManualLogSource writes to the console, so the load message is caught by
            // swapping Console.Out.
            var log = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(log);
            try { new Host(); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("已加载", log.ToString());
            string[] cfg = File.ReadAllLines(CfgFile);
            // After the deletion the only section is the one these Binds create, so its header is
            // the first line; each entry is a default that Bind wrote back because the key was
            // missing.
            Assert.Equal("[常规]", cfg[0]);
            foreach (string entry in new[] { "启用面板 = True", "字号 = 20", "透明度百分比 = 70", "刷新间隔秒 = 0.5", "拖动模式快捷键 = F2" })
                Assert.Contains(entry, cfg);
        }

        [Fact]
        public void RegisteredLineIsDrawnAfterRefreshAndReplacedBySameKey()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            // 0.1 s is short of the 0.5 s refresh interval, so nothing is drawn yet; 0.6 s in
            // total passes it.
            _host.Wait(0.1f);
            Assert.Empty(_host.Labels);
            _host.Wait(0.5f);
            Rect r = Label("[A] hello").rect;
            // x equals the base x of 10, and the single line sits against the bottom of the
            // 1080-high screen.
            Assert.Equal(10f, r.x);
            Assert.InRange(r.yMax, 1060f, 1080f);

            // Registering the same key again replaces the provider, the font size (now 12) and the
            // offset (30, -100) without adding a line. x becomes 10 + 30 = 40 and y becomes 1068 -
            // 100 = 968.
            Plugin.RegisterLine("a", () => "[A] again", 12, 30f, -100f);
            _host.Wait(0.6f);
            DrawnLabel again = Assert.Single(_host.Labels);
            Assert.Equal("[A] again", again.text);
            Assert.Equal(12, again.fontSize);
            Assert.Equal(40f, again.rect.x);
            Assert.Equal(968f, again.rect.y);
        }

        [Fact]
        public void ProviderThatThrowsOrReturnsNullHidesOnlyItsOwnLine()
        {
            // A throwing provider and a null result each drop only their own line, so c still
            // draws.
            Plugin.RegisterLine("a", () => throw new InvalidOperationException());
            Plugin.RegisterLine("b", () => null);
            Plugin.RegisterLine("c", () => "[C] fine");
            _host.Wait(0.6f);
            Assert.Equal("[C] fine", Assert.Single(_host.Labels).text);
        }

        [Fact]
        public void LinesAtDefaultOriginStackUpwardFromBottomMargin()
        {
            ShowTwoLines();
            var rects = _host.Labels.Select(l => l.rect).OrderBy(r => r.y).ToList();
            Assert.Equal(2, rects.Count);
            // Ordered by y, the upper line must end at or above where the lower one starts, and
            // the lower one must end at 1076, 4 pixels above the screen's bottom edge.
            Assert.True(rects[0].yMax <= rects[1].y, "lines overlap");
            Assert.True(rects[0].y >= 0f);
            Assert.Equal(1076f, rects[1].yMax);
        }

        [Fact]
        public void UnregisteredLineIsNoLongerDrawn()
        {
            ShowTwoLines();
            Plugin.UnregisterLine("a");
            // The removal shows at the next refresh, after which only b remains.
            _host.Wait(0.6f);
            Assert.Equal("[B] world", Assert.Single(_host.Labels).text);
        }

        [Fact]
        public void HiddenLineIsNotDrawnUntilShownAgain()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            Plugin.RegisterLine("b", () => "[B] world");
            Plugin.SetLineVisible("a", false);
            _host.Wait(0.6f);
            Assert.Equal("[B] world", Assert.Single(_host.Labels).text);
            Plugin.SetLineVisible("a", true);
            // 0.1 s is shorter than the refresh interval, so showing a hidden line does not wait
            // for the next refresh.
            _host.Wait(0.1f);
            Assert.Equal(2, _host.Labels.Count);
        }

        [Fact]
        public void LineOffsetShiftsTheLine()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.6f);
            Rect before = Label("[A] hello").rect;
            Plugin.SetLineOffset("a", 50f, -200f);
            _host.Wait(0.1f);
            Rect after = Label("[A] hello").rect;
            Assert.Equal(before.x + 50f, after.x);
            // x moves by exactly 50. y is checked as 1068 - 200 rather than before.y - 200, the
            // same 1068 the other offset tests add their y offsets to.
            Assert.Equal(1068f - 200f, after.y);
        }

        [Fact]
        public void DrawerIsCalledWithLineBoundsAndJoinsThePanelBox()
        {
            var got = new List<Rect>();
            int replaced = 0;
            Plugin.RegisterDrawer("d", r => replaced++, () => new Rect(500f, 500f, 100f, 50f));
            // The second registration under "d" replaces the first, which is never called. Without
            // lines the drawer still gets x 6, the base x of 10 less 4 of padding.
            Plugin.RegisterDrawer("d", got.Add, () => new Rect(500f, 500f, 100f, 50f));
            _host.Wait(0.1f);
            Assert.Equal(0, replaced);
            Assert.Equal(6f, got.Last().x);

            // With no lines the panel is only the drawer's box: a press on it drags the origin.
            _host.Key("F2");
            // In drag mode the box for the drawer includes a one-pixel-high rect along the top of
            // its reported bounds. A press inside those bounds dragged by (+100, -100) moves the
            // origin, so the drawer's x goes from 6 to 106.
            Assert.Contains(new Rect(500f, 500f, 100f, 1f), _host.Boxes);
            _host.Down(520f, 520f);
            _host.Drag(620f, 420f);
            _host.Up(620f, 420f);
            _host.Key("F2");
            Assert.Equal(106f, got.Last().x);

            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.6f);
            Rect line = Label("[A] hello").rect;
            // Once a line exists, the drawer receives that line's rect grown by 4 on every side.
            Assert.Equal(new Rect(line.x - 4f, line.y - 4f, line.width + 8f, line.height + 8f), got.Last());

            Plugin.UnregisterDrawer("d");
            int calls = got.Count;
            _host.Wait(0.1f);
            // After UnregisterDrawer the drawer gets no further calls.
            Assert.Equal(calls, got.Count);
        }

        [Fact]
        public void ArabicReversesWordsRightAlignsAndTakesItsFont()
        {
            Plugin.SetLanguage("Arabic");
            Plugin.RegisterLine("a", () => "one two three");
            Plugin.RegisterLine("b", () => "<b>x</b> y");
            _host.Wait(0.6f);
            // Under Arabic, plain text has its word order reversed and each line's right edge at
            // 1910, 10 pixels in from the screen edge. A line with rich-text tags keeps its text
            // unchanged but is still right-aligned.
            DrawnLabel a = Label("three two one");
            Assert.Equal(1910f, a.rect.xMax);
            Assert.Equal("Segoe UI", a.font);
            Assert.Equal(1910f, Label("<b>x</b> y").rect.xMax);

            // An empty language name restores the default: left alignment at x 10 and the default
            // font.
            Plugin.SetLanguage("");
            _host.Wait(0.1f);
            a = Label("one two three");
            Assert.Equal(10f, a.rect.x);
            Assert.Equal("Microsoft YaHei", a.font);
        }

        [Fact]
        public void InvisiblePanelDrawsNothingButRefreshesAndTakesTheHotkey()
        {
            int calls = 0;
            Plugin.RegisterLine("a", () => "n" + ++calls);
            Plugin.Visible = false;
            // Hidden, the panel still calls its providers but draws nothing. The hotkey still
            // switches drag mode, unlocking the cursor on entry and locking it again on exit.
            _host.Wait(0.6f);
            Assert.True(calls > 0);
            Assert.Empty(_host.Labels);
            _host.Key("F2");
            Assert.Empty(_host.Labels);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            _host.Key("F2");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void SettingsFromCfgFileTakeEffect()
        {
            // Sets font size 14, opacity 50 % (seen as alpha 0.5), a 2 s refresh interval and F3
            // as the hotkey; the missing enable entry gets its default from Bind.
            File.WriteAllText(CfgFile, "[常规]\n字号 = 14\n透明度百分比 = 50\n刷新间隔秒 = 2\n拖动模式快捷键 = F3\n");
            _host = new Host();
            Plugin.RegisterLine("a", () => "[A] hello");
            // 1.5 s is short of the 2 s interval, so the line first appears by 2.1 s.
            _host.Wait(1.5f);
            Assert.Empty(_host.Labels);
            _host.Wait(0.6f);
            DrawnLabel a = Label("[A] hello");
            Assert.Equal(14, a.fontSize);
            Assert.Equal(0.5f, a.color.a);
            // F2 no longer enters drag mode and F3 does. The last F3 leaves drag mode, so that
            // static state does not reach the next test.
            _host.Key("F2");
            Assert.DoesNotContain(_host.Labels, l => l.text.Contains("拖动模式"));
            _host.Key("F3");
            Assert.Contains(_host.Labels, l => l.text.Contains("拖动模式"));
            _host.Key("F3");
        }

        [Fact]
        public void DisabledPanelDrawsAndHandlesNothing()
        {
            // Only the enable entry is written, and "false" parses as a bool. With the panel off,
            // nothing is drawn and the hotkey leaves the locked cursor alone.
            File.WriteAllText(CfgFile, "[常规]\n启用面板 = false\n");
            _host = new Host();
            Plugin.RegisterLine("a", () => "[A] hello");
            Cursor.lockState = CursorLockMode.Locked;
            _host.Wait(0.6f);
            _host.Key("F2");
            Assert.Empty(_host.Labels);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void DragModeHoldsTheCursorAndSavesOnLeaving()
        {
            // unlockTimer is a private instance field of CursorManager, reached by reflection so
            // the test can set and read it.
            FieldInfo timer = typeof(CursorManager).GetField("unlockTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.6f);
            _host.Key("F2");
            Assert.Contains(_host.Labels, l => l.text.Contains("拖动模式"));
            Assert.NotEmpty(_host.Boxes);
            // The game locks the cursor again and runs its timer; drag mode undoes both each frame.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            timer.SetValue(CursorManager.instance, 3f);
            _host.Wait(0.02f);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // One short frame is enough for drag mode to unlock and show the cursor and to put
            // -1234 into the timer field.
            Assert.Equal(-1234f, timer.GetValue(CursorManager.instance));
            // Leaving drag mode locks and hides the cursor, removes the boxes and saves positions;
            // with nothing moved, the file holds only the default base.
            _host.Key("F2");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            Assert.Empty(_host.Boxes);
            Assert.Equal(new[] { "base,10.0,-1.0" }, File.ReadAllLines(PosFile));
        }

        [Fact]
        public void PressOnPanelPaddingDragsTheWholePanel()
        {
            ShowTwoLines();
            _host.Key("F2");
            // (8, 1060) lies left of the lines' x of 10 but inside the 4-pixel padding, so the
            // press takes the panel box and not a line; the (+100, -100) drag moves both lines to
            // x 110.
            _host.Down(8f, 1060f);
            _host.Drag(108f, 960f);
            _host.Up(108f, 960f);
            _host.Key("F2");
            Assert.Equal(new[] { 110f, 110f }, _host.Labels.Select(l => l.rect.x));
            Assert.Equal(968f, Label("[A] hello").rect.y);
            // The base is saved as (110, 968), the same point as A's new top-left, in place of the
            // default base.
            Assert.Equal(new[] { "base,110.0,968.0" }, File.ReadAllLines(PosFile));
        }

        [Fact]
        public void DraggingOneLineMovesOnlyThatLine()
        {
            ShowTwoLines();
            Rect before = Label("[B] world").rect;
            _host.Key("F2");
            // (50, 1030) falls on A's text, so only A moves. Its offset is saved as the drag delta
            // (100, -50) under its key, while the base keeps its default.
            _host.Down(50f, 1030f);
            _host.Drag(150f, 980f);
            _host.Up(150f, 980f);
            _host.Key("F2");
            Assert.Equal(110f, Label("[A] hello").rect.x);
            Assert.Equal(before, Label("[B] world").rect);
            Assert.Equal(new[] { "base,10.0,-1.0", "a,100.0,-50.0" }, File.ReadAllLines(PosFile));
        }

        [Fact]
        public void SavedBaseIsReadBackAndOffsetBeyondScreenReset()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            // a is registered before the load, so the line survives the new Host. Its x offset of
            // 5000 lies beyond the 1920-wide screen, so it is dropped and the line sits at the
            // loaded base (300, 500).
            File.WriteAllText(PosFile, "base,300.0,500.0\na,5000.0,0.0\n");
            _host = new Host();
            _host.Wait(0.6f);
            Rect r = Label("[A] hello").rect;
            Assert.Equal(300f, r.x);
            Assert.Equal(500f, r.y);
        }

        [Fact]
        public void DraggedLineOffsetIsRestoredWhenRegisteredAfterNextLoad()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.6f);
            _host.Key("F2");
            _host.Down(50f, 1060f);
            _host.Drag(150f, 1010f);
            _host.Up(150f, 1010f);
            _host.Key("F2");
            Plugin.UnregisterLine("a");

            // A save before "a" registers keeps its offset for the start after that.
            _host = new Host();
            // The F2 pair is what triggers that save while a is unregistered, and a's offset from
            // the file loaded just before is still written.
            _host.Key("F2");
            _host.Key("F2");
            Assert.Contains("a,100.0,-50.0", File.ReadAllLines(PosFile));
            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.6f);
            Rect r = Label("[A] hello").rect;
            // x is 10 + 100 and y is 1068 - 50: the dragged offset applies once a registers.
            Assert.Equal(110f, r.x);
            Assert.Equal(1018f, r.y);
        }
    }
}
