// Stand-in for SecondaryRestoreSrv.exe, the restore server that the installer carries and runs.
// It reports that it ran, where, and what it found beside it, then exits.
using System;
using System.IO;

namespace SecondaryRestoreSrv
{
    static class Program
    {
        static int Main()
        {
            string folder = Directory.GetCurrentDirectory();
            Console.WriteLine("SecondaryRestoreSrv stand-in running");
            Console.WriteLine("Working folder: " + folder);
            foreach (string file in Directory.GetFiles(folder))
            {
                Console.WriteLine("Found: " + Path.GetFileName(file));
            }
            return 0;
        }
    }
}
