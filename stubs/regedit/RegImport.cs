// Stand-in for "regedit.exe /s FILE" off Windows: imports the keys and string values of a .reg
// file into the registry through Microsoft.Win32.Registry (Mono's own registry here). The script
// regedit.exe beside it starts it under mono.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

class RegImport
{
    static int Main(string[] args)
    {
        // The file is the last argument; /s only keeps regedit from asking before the import.
        RegistryKey key = null;
        foreach (string line in File.ReadAllLines(args[args.Length - 1]))
        {
            Match section = Regex.Match(line.Trim(), @"^\[(HKEY_[A-Z_]+)\\(.+)\]$");
            Match value = Regex.Match(line.Trim(), @"^""((?:[^""\\]|\\.)*)""=""((?:[^""\\]|\\.)*)""$");
            if (section.Success)
            {
                if (section.Groups[1].Value != "HKEY_LOCAL_MACHINE")
                {
                    Console.Error.WriteLine("regedit stand-in: only HKEY_LOCAL_MACHINE is imported, not " + section.Groups[1].Value);
                    return 1;
                }
                if (key != null) key.Close();
                key = Registry.LocalMachine.CreateSubKey(section.Groups[2].Value);
            }
            else if (value.Success && key != null)
            {
                key.SetValue(Unescape(value.Groups[1].Value), Unescape(value.Groups[2].Value));
            }
        }
        if (key != null) key.Close();
        return 0;
    }

    // .reg files escape a backslash or a quote with a backslash.
    static string Unescape(string text)
    {
        return Regex.Replace(text, @"\\(.)", "$1");
    }
}
