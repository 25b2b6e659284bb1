using System;
using MoreUIPanel;
using MoreUIPanel.Example;

// The loader and the game: load the plug-in, then act as another mod and register one line per
// argument, then run frames from the commands on standard input.
var host = new Host();
for (int i = 0; i < args.Length; i++)
{
    string text = args[i];
    Plugin.RegisterLine("line" + (i + 1), () => text);
}
host.Run(Console.In, Console.Out);
