// Starts the game: `dotnet run --project example [-- preferences-file [shader-level]]`, then one command a line on standard input
// (tap NAME, shoot X Y, back, yes, no, wait SECONDS, show). The end of input, or the game quitting, ends it.
using System;
using UnityEngine;

var host = new Host(args.Length > 0 ? args[0] : "2kpop.prefs.txt", Environment.TickCount,
    () => { if (args.Length > 1) SystemInfo.graphicsShaderLevel = int.Parse(args[1]); });
Console.Write(host.Show());
string line;
while (!Application.hasQuit && (line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    Console.Write(host.Run(line));
}
