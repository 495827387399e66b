// Starts the stand-in host in the current folder, which stands for the game's folder, and plays
// the commands read from standard input, one a line.
using System;
using System.IO;
using System.Linq;

var host = new Host(Directory.GetCurrentDirectory(), args.Contains("--mcm"), Console.Out);
string line;
while ((line = Console.ReadLine()) != null)
{
    host.Run(line);
}
