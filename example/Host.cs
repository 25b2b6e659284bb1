using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MoreUIPanel.Example
{
    /// <summary>
    /// The host's part: creates the plug-in and calls Awake as BepInEx's loader does, then runs
    /// frames as the game does. Each frame advances Time, calls Update, then OnGUI once for the
    /// frame's mouse event (if any) and once for Repaint. Input and Event.current tell the same
    /// mouse, Input with origin bottom-left, Event with origin top-left.
    /// </summary>
    public class Host
    {
        public const float FrameTime = 1f / 60f;

        private readonly Plugin _plugin;
        private Vector2 _mouse;
        private bool _held;

        public Host()
        {
            CursorManager.instance = new CursorManager();
            _plugin = new Plugin();
            Call("Awake");
        }

        /// <summary>The labels drawn by the last Repaint.</summary>
        public IReadOnlyList<DrawnLabel> Labels => GUI.Labels;

        /// <summary>The textures (boxes) drawn by the last Repaint.</summary>
        public IReadOnlyList<Rect> Boxes => GUI.Textures;

        public void Key(string name)
        {
            Frame((KeyCode)Enum.Parse(typeof(KeyCode), name, true), null);
        }

        public void Down(float x, float y)
        {
            _mouse = new Vector2(x, y);
            _held = true;
            Frame(KeyCode.None, EventType.MouseDown);
        }

        public void Drag(float x, float y)
        {
            _mouse = new Vector2(x, y);
            Frame(KeyCode.None, EventType.MouseDrag);
        }

        public void Up(float x, float y)
        {
            _mouse = new Vector2(x, y);
            _held = false;
            Frame(KeyCode.None, EventType.MouseUp);
        }

        public void Wait(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds / FrameTime); i++) Frame(KeyCode.None, null);
        }

        /// <summary>Runs one command a line (key NAME, down X Y, drag X Y, up X Y, wait SECONDS) and prints the labels after each.</summary>
        public void Run(TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                float N(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                switch (p[0])
                {
                    case "key": Key(p[1]); break;
                    case "down": Down(N(1), N(2)); break;
                    case "drag": Drag(N(1), N(2)); break;
                    case "up": Up(N(1), N(2)); break;
                    case "wait": Wait(N(1)); break;
                    default: output.WriteLine("unknown command: " + line); continue;
                }
                output.WriteLine("> " + line);
                foreach (var l in Labels)
                    output.WriteLine("  label x=" + l.rect.x.ToString("F0") + " y=" + l.rect.y.ToString("F0")
                        + " w=" + l.rect.width.ToString("F0") + " h=" + l.rect.height.ToString("F0") + " " + l.text);
            }
        }

        private void Frame(KeyCode key, EventType? mouse)
        {
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            Input.KeysDown.Clear();
            if (key != KeyCode.None) Input.KeysDown.Add(key);
            Input.MouseDown = mouse == EventType.MouseDown;
            Input.MouseHeld = _held;
            Input.mousePosition = new Vector2(_mouse.x, Screen.height - _mouse.y);
            Call("Update");
            if (mouse != null) OnGui(mouse.Value);
            GUI.Labels.Clear();
            GUI.Textures.Clear();
            OnGui(EventType.Repaint);
        }

        private void OnGui(EventType type)
        {
            Event.current = new Event { type = type, button = 0, mousePosition = _mouse };
            Call("OnGUI");
        }

        private void Call(string method)
        {
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
        }
    }
}
