using System;
using System.IO;

namespace ExcelHost
{
    /// <summary>
    /// Starts the stand-in Excel with the add-in, then runs a user's actions, one a line, from the
    /// script file given or from standard input, printing what each does.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host();
            Console.Write(host.Start());
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                Console.Write(host.Execute(line));
            }
            host.Stop();
            return 0;
        }
    }
}
