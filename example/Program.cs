using System;
using System.IO;
using Terraform.Example;

// Starts the example host: `dotnet run --project example [-- --debug] [--world DIR]`, commands on standard input.
bool debug = Array.IndexOf(args, "--debug") >= 0;
int worldArg = Array.IndexOf(args, "--world");
string folder = worldArg >= 0 && worldArg + 1 < args.Length
    ? args[worldArg + 1]
    : Path.Combine(Path.GetTempPath(), "terraform-example-" + Environment.ProcessId);
var world = new ExampleWorld(folder, Console.Out, debug);
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    world.Execute(line);
}
