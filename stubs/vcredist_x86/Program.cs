// Stand-in for vcredist_x86.exe, the Visual C++ 2010 runtime installer that the installer carries.
// Installing the runtime here means only writing the two registry keys that the installer checks.
using System;
using Microsoft.Win32;

namespace vcredist_x86
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("vcredist_x86 stand-in: " + string.Join(" ", args));
            foreach (string key in new[] { @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\Runtimes\x86",
                                           @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86" })
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                {
                    k.SetValue("Installed", 1);
                }
            }
            return 0;
        }
    }
}
