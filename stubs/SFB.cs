// Stand-in of the file dialog: prints the title and reads one path from standard input; an empty line cancels.
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string name, params string[] extensions)
        {
            Name = name;
            Extensions = extensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            Console.WriteLine(title + ":");
            var path = Console.ReadLine();
            return string.IsNullOrEmpty(path) ? new string[0] : new[] { path };
        }
    }
}
