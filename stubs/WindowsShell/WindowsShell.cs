// Stand-in for the Windows shell's COM objects (Windows Script Host's WshShell and the Shell
// Controls' Shell), compiled into MiriVel only off Windows, where there is no COM.
// Only the members MainWindow calls; a shortcut is a plain text file of its values, not the .lnk format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; } = new WshSpecialFolders();

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshSpecialFolders
    {
        public object Item(string name)
        {
            // Unlike WSH, which takes its own folder names such as AllUsersDesktop, this stub
            // accepts only Environment.SpecialFolder member names and throws on any other.
            return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), name));
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
            if (!File.Exists(fullName)) return;
            var values = Read(fullName);
            WorkingDirectory = values["WorkingDirectory"];
            Description = values["Description"];
            TargetPath = values["TargetPath"];
        }

        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";
        public string TargetPath { get; set; } = "";

        public void Save()
        {
            File.WriteAllLines(fullName, new[]
            {
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description,
                "TargetPath=" + TargetPath
            });
        }

        internal static Dictionary<string, string> Read(string fullName)
        {
            return File.ReadAllLines(fullName).Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
        }
    }
}

namespace Shell32
{
    public class Shell
    {
        /// <summary>
        /// Shell32 also takes special-folder numbers and gives null for a missing folder, while
        /// this stub casts dir to string and always returns a Folder.
        /// </summary>
        public Folder NameSpace(object dir)
        {
            return new Folder((string)dir);
        }
    }

    public class Folder
    {
        private readonly string path;

        public Folder(string path)
        {
            this.path = path;
        }

        public FolderItem ParseName(string name)
        {
            string fullName = Path.Combine(path, name);
            return File.Exists(fullName) ? new FolderItem(fullName) : null;
        }
    }

    public class FolderItem
    {
        private readonly string fullName;

        public FolderItem(string fullName)
        {
            this.fullName = fullName;
        }

        public object GetLink => new ShellLinkObject { Path = IWshRuntimeLibrary.WshShortcut.Read(fullName)["TargetPath"] };
    }

    public class ShellLinkObject
    {
        public string Path { get; set; }
    }
}
