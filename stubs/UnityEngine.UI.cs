// Stand-in of the engine's UI and localisation: a Text prints its object's name and its new text, as there is no renderer;
// the string table is read from the table's plain data file beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
    }

    public class Text : Graphic
    {
        string value = "";

        public string text
        {
            get => value;
            set
            {
                if (value != this.value)
                    Console.WriteLine(name + ": " + value.TrimEnd());
                this.value = value;
            }
        }
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedStringTable
    {
        public string TableReference;
        public Tables.StringTable GetTable() => new Tables.StringTable(TableReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    /// <summary>Reads NAME.txt: one key=text line an entry, \n for a new line, {name} filled from the arguments.</summary>
    public class StringTable
    {
        readonly Dictionary<string, string> entries;

        public StringTable(string name) =>
            entries = File.ReadLines(Path.Combine(AppContext.BaseDirectory, name + ".txt")).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1].Replace("\\n", "\n"));

        public StringTableEntry GetEntry(string key) => new StringTableEntry(entries[key]);
    }

    public class StringTableEntry
    {
        readonly string value;

        public StringTableEntry(string value) => this.value = value;

        public string GetLocalizedString(Dictionary<string, object> arguments = null) =>
            (arguments ?? new Dictionary<string, object>()).Aggregate(value, (s, a) => s.Replace("{" + a.Key + "}", a.Value.ToString()));
    }
}
