// Runs a host script: Example SCRIPT [ROOT]; ROOT (default ./flightmap-host) holds BepInEx's config and cache.
public static class Program
{
    public static void Main(string[] args) => new Example.Host(args.Length > 1 ? args[1] : "flightmap-host").RunScript(args[0]);
}
