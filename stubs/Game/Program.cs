// Stand-in for the game client 3KGame.exe: records how it was started and exits.
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace K3Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only writes its working folder and arguments to game_started.txt, then exits 0.
            StringBuilder sb = new StringBuilder();
            sb.Append("cwd=").Append(Environment.CurrentDirectory).Append("\r\n");
            sb.Append("argc=").Append(args.Length).Append("\r\n");
            for (int i = 0; i < args.Length; i++) sb.Append("arg").Append(i).Append('=').Append(args[i]).Append("\r\n");
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.WriteAllText(Path.Combine(here, "game_started.txt"), sb.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
