// The start: loads the world and the parts, then carries out each line read from stdin.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Session.RepoRoot();
            string world = args.Length > 0 ? args[0] : Path.Combine(root, "stubs", "Host", "world.json");
            string mods = args.Length > 1 ? args[1] : Path.Combine(root, "Mods");
            using var session = new Session(world, mods);
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine($"> {line}");
                string answer = session.Execute(line);
                if (answer.Length > 0)
                {
                    Console.WriteLine(answer);
                }
            }
        }
    }
}
