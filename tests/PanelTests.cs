using System;
using System.IO;
using System.Linq;
using MoreUIPanel;
using MoreUIPanel.Example;
using Xunit;

// The plug-in keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreUIPanel.Tests
{
    public class PanelTests : IDisposable
    {
        private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        private static readonly string PosFile = Path.Combine(Dir, "panel.pos");
        private static readonly string CfgFile = Path.Combine(Dir, "brametia.MoreUIPanel.cfg");

        private readonly Host _host;

        public PanelTests()
        {
            // A load reading this file puts the panel origin back at its default place.
            File.Delete(CfgFile);
            File.WriteAllText(PosFile, "base,10.0,-1.0\n");
            new Host();
            File.Delete(PosFile);
            _host = new Host();
        }

        public void Dispose()
        {
            foreach (string key in new[] { "a", "b" }) Plugin.UnregisterLine(key);
            File.Delete(PosFile);
            File.Delete(CfgFile);
        }

        [Fact]
        public void RegisteredLineIsDrawnAtPanelOriginAfterRefresh()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            _host.Wait(0.1f);
            Assert.DoesNotContain(_host.Labels, l => l.text == "[A] hello");
            _host.Wait(0.5f);
            var label = Assert.Single(_host.Labels, l => l.text == "[A] hello");
            Assert.Equal(10f, label.rect.x);
            Assert.InRange(label.rect.yMax, 1060f, 1080f);
        }

        [Fact]
        public void LinesAtDefaultOriginStackUpwardFromBottomMargin()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            Plugin.RegisterLine("b", () => "[B] world");
            _host.Wait(0.6f);
            var rects = _host.Labels.Select(l => l.rect).OrderBy(r => r.y).ToList();
            Assert.Equal(2, rects.Count);
            Assert.True(rects[0].yMax <= rects[1].y, "lines overlap");
            Assert.True(rects[0].y >= 0f);
            Assert.Equal(1076f, rects[1].yMax);
        }

        [Fact]
        public void DraggingOneLineMovesOnlyThatLine()
        {
            Plugin.RegisterLine("a", () => "[A] hello");
            Plugin.RegisterLine("b", () => "[B] world");
            _host.Wait(0.6f);
            var before = _host.Labels.Single(l => l.text == "[B] world").rect;
            _host.Key("F2");
            _host.Down(50f, 1030f);
            _host.Drag(150f, 980f);
            _host.Up(150f, 980f);
            _host.Key("F2");
            Assert.Equal(110f, _host.Labels.Single(l => l.text == "[A] hello").rect.x);
            Assert.Equal(before, _host.Labels.Single(l => l.text == "[B] world").rect);
            Assert.Equal(new[] { "base,10.0,-1.0", "a,100.0,-50.0" }, File.ReadAllLines(PosFile));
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

            var next = new Host();
            Plugin.RegisterLine("a", () => "[A] hello");
            next.Wait(0.6f);
            var label = Assert.Single(next.Labels);
            Assert.Equal(110f, label.rect.x);
            Assert.Equal(1018f, label.rect.y);
        }
    }
}
