// Stand-in for the Windows shell's COM object "WScript.Shell", which Mono cannot activate: the
// installer reaches this class by the ProgID's name. A shortcut's Save writes a text file at the
// .lnk path with one "Name=value" line for each of its fields, creating the folder if needed, and
// logs the path to the file named by STUB_LOG (or standard error).
using System;
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) => new Shortcut { FullName = path };
    }

    public class Shortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(FullName));
            Directory.CreateDirectory(folder);
            File.WriteAllText(FullName, $"TargetPath={TargetPath}\nWorkingDirectory={WorkingDirectory}\nIconLocation={IconLocation}\nDescription={Description}\n");
            string line = "WScript.Shell: saved " + FullName + Environment.NewLine, log = Environment.GetEnvironmentVariable("STUB_LOG");
            if (string.IsNullOrEmpty(log)) Console.Error.Write(line); else File.AppendAllText(log, line);
        }
    }
}
