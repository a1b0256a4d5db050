// The start: runs the world file named by the first argument and prints the HUD it leaves.
using ScheduleIMinimap.Example;

var host = new WorldHost();
host.Run(File.ReadLines(args[0]));
Console.Write(host.Tree());
host.Stop();
