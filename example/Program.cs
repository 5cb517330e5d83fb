// dotnet run --project example -- <ScriptName>: builds that script's weapon, plays the player's part, prints what the job changed.
using System;
using System.Collections.Generic;
using System.IO;

public static class Program
{
    public static readonly SortedDictionary<string, Action<TextWriter>> Scenarios = new SortedDictionary<string, Action<TextWriter>>
    {
        { "FlaregunBarrelHandle", FlaregunScene.Play },
    };

    public static int Main(string[] args)
    {
        Action<TextWriter> play;
        if (args.Length == 0 || !Scenarios.TryGetValue(args[0], out play))
        {
            if (args.Length > 0) Console.WriteLine("Unknown script: " + args[0]);
            Console.WriteLine("Scripts:");
            foreach (string name in Scenarios.Keys) Console.WriteLine("  " + name);
            return args.Length == 0 ? 0 : 1;
        }
        Host.Reset();
        play(Console.Out);
        return 0;
    }
}
