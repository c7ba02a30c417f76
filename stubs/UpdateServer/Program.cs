// A stand-in for the launcher's update server, not the real one.
// Usage: UpdateServer FOLDER [--port N] [--players N] [--gm-only] [--offline]
using Drasavex.Stubs;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("usage: UpdateServer FOLDER [--port N] [--players N] [--gm-only] [--offline]");
    return 2;
}

int Option(string name, int fallback)
{
    int i = Array.IndexOf(args, name);
    return i > 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;
}

using var server = new UpdateServer(args[0], Option("--port", 8080), Option("--players", 0),
    args.Contains("--gm-only"), args.Contains("--offline"));
server.Start();
Console.WriteLine("Update server stand-in serving " + Path.GetFullPath(args[0]) + " at " + server.Address);
await Task.Delay(Timeout.Infinite);
return 0;
