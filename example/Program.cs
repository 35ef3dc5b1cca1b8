// Loads the plug-in as the game does and feeds it one command a line from standard input.
using System;
using Sono.Example;

var host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    host.Run(line);
}
host.End();
