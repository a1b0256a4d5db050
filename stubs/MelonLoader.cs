// Stand-in for the MelonLoader mod loader: only the members that src/, example/ and the tests
// call. The preferences are real: they live as TOML in UserData/MelonPreferences.cfg under the
// working directory, read and written through Tomlet.
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string? author)
        {
            // Version and author are accepted but not kept in this stub; MelonLoader's attribute
            // exposes them as Version and Author.
            SystemType = type; Name = name;
        }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance? logger;
        /// <summary>Writes under the name from the assembly's MelonInfo.</summary>
        public MelonLogger.Instance LoggerInstance => logger ??= new(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// In this stub the message goes to the console only; MelonLoader also writes it, with a
        /// timestamp, to its log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);

        public sealed class Instance
        {
            private readonly string name;
            public Instance(string name) => this.name = name;
            public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{name}] [WARNING] {text}");
        }
    }

    public delegate void LemonAction<in T1, in T2>(T1 first, T2 second);

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<LemonAction<T1, T2>> handlers = new();
        public void Subscribe(LemonAction<T1, T2> action) => handlers.Add(action);
        public void Unsubscribe(LemonAction<T1, T2> action) => handlers.Remove(action);
        internal void Invoke(T1 first, T2 second) { foreach (var handler in handlers.ToArray()) handler(first, second); }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal init; } = "";
        /// <summary>What a settings screen sets, without knowing the entry's type.</summary>
        public abstract object? BoxedValue { get; set; }
        internal abstract TomlValue Serialize();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value = default!;
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();
        /// <summary>Setting a different value fires OnEntryValueChanged with the old and new values.</summary>
        public T Value
        {
            get => value;
            set
            {
                T old = this.value; this.value = value;
                if (!EqualityComparer<T>.Default.Equals(old, value)) OnEntryValueChanged.Invoke(old, value);
            }
        }
        internal void Load(T initial) => value = initial;
        public override object? BoxedValue { get => Value; set => Value = (T)value!; }
        internal override TomlValue Serialize() => TomletMain.ValueFrom(typeof(T), value!);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> entries = new();
        private readonly TomlTable? stored;
        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
            stored = MelonPreferences.ReadFile().TryGetValue(identifier, out TomlValue? table) ? table as TomlTable : null;
        }
        public string Identifier { get; }

        /// <summary>The value the file holds for the key wins when it reads as T; else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
        {
            // This stub drops display_name and description, while MelonLoader keeps them on the
            // entry as DisplayName and Description.
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier };
            entry.Load(default_value);
            if (stored is not null && stored.TryGetValue(identifier, out TomlValue? value))
            {
                // A value that does not read as T keeps the default.
                try { entry.Load(TomletMain.To<T>(value)); } catch (Exception) { }
            }
            entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry? GetEntry(string identifier) => entries.Find(e => e.Identifier == identifier);

        /// <summary>Writes every entry with its current value and keeps the file's other categories.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument document = MelonPreferences.ReadFile();
            var table = new TomlTable();
            foreach (MelonPreferences_Entry entry in entries) table.PutValue(entry.Identifier, entry.Serialize());
            document.Entries[Identifier] = table;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
            if (printmsg) MelonLogger.Msg("Saved " + MelonPreferences.FilePath);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new();
        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string? display_name = null)
        {
            // A repeated identifier replaces the category here and loses its entries, whereas
            // MelonLoader's CreateCategory returns the existing category.
            categories.RemoveAll(c => c.Identifier == identifier);
            var category = new MelonPreferences_Category(identifier);
            categories.Add(category);
            return category;
        }

        public static MelonPreferences_Category? GetCategory(string identifier) => categories.Find(c => c.Identifier == identifier);

        internal static TomlDocument ReadFile() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
    }
}
