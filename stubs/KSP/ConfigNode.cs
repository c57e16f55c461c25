// Stand-in for the game's config-node and game-database API (ConfigNode, GameDatabase),
// written for this project's tests. It parses and writes the cfg text format:
// `key = value` lines, `NAME { ... }` nodes (brace on the same or the next line), `//` comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    public ConfigNodeList nodes = new ConfigNodeList();
    public ValueList values = new ValueList();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public class ConfigNodeList
    {
        internal readonly List<ConfigNode> list = new List<ConfigNode>();
        public List<ConfigNode>.Enumerator GetEnumerator() => list.GetEnumerator();
    }

    public class ValueList
    {
        internal readonly List<Value> list = new List<Value>();
        public List<Value>.Enumerator GetEnumerator() => list.GetEnumerator();
    }

    public void AddValue(string name, string value) => values.list.Add(new Value(name, value));

    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.list.Add(node);
        return node;
    }

    // Name matching is exact (ordinal), as in the game.
    public string GetValue(string name)
    {
        foreach (Value v in values.list)
            if (string.Equals(v.name, name, StringComparison.Ordinal)) return v.value;
        return null;
    }

    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes.list)
            if (string.Equals(n.name, name, StringComparison.Ordinal)) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name) =>
        nodes.list.FindAll(n => string.Equals(n.name, name, StringComparison.Ordinal)).ToArray();

    public ConfigNode CreateCopy()
    {
        ConfigNode copy = new ConfigNode(name);
        foreach (Value v in values.list) copy.AddValue(v.name, v.value);
        foreach (ConfigNode n in nodes.list) copy.AddNode(n.CreateCopy());
        return copy;
    }

    /// <summary>The file's top level (values and nodes) under a node named "root"; null when the file does not exist.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    /// <summary>
    /// Tolerant parser: `NAME { key = value }` may share one line, `{` may follow its name on a later
    /// line, a `}` without an opener is ignored and nodes left open at the end are closed.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        ConfigNode current = root;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        string pendingName = null;
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n') continue;
                string part = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (part.Length > 0)
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0) pendingName = part;
                    else
                    {
                        pendingName = null;
                        string key = part.Substring(0, eq).Trim();
                        if (key.Length > 0) current.AddValue(key, part.Substring(eq + 1).Trim());
                    }
                }
                if (c == '{')
                {
                    open.Push(current);
                    current = current.AddNode(pendingName ?? "");
                    pendingName = null;
                }
                else if (c == '}')
                {
                    pendingName = null;
                    if (open.Count > 0) current = open.Pop();
                }
            }
        }
        return root;
    }

    public bool Save(string path) => Save(path, null);

    /// <summary>Writes this node's values and child nodes (not its own name); the header comes first as `//` lines.</summary>
    public bool Save(string path, string header)
    {
        StringBuilder sb = new StringBuilder();
        if (header != null)
            foreach (string line in header.Split('\n'))
                sb.Append("// ").Append(line.TrimEnd('\r')).Append('\n');
        WriteContents(sb, 0);
        try
        {
            File.WriteAllText(path, sb.ToString());
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void WriteContents(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values.list)
            sb.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes.list)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.WriteContents(sb, depth + 1);
            sb.Append(indent).Append("}\n");
        }
    }
}

public class GameDatabase
{
    /// <summary>Null until Load has run; each Load replaces it.</summary>
    public static GameDatabase Instance { get; private set; }

    private readonly List<ConfigNode> topLevel = new List<ConfigNode>();

    /// <summary>
    /// Stand-in entry point: reads every .cfg under gameDataPath (recursively, in ordinal path order),
    /// skipping anything below a folder named PluginData. A file that fails to load is skipped.
    /// </summary>
    public static void Load(string gameDataPath)
    {
        GameDatabase db = new GameDatabase();
        string rootDir = Path.GetFullPath(gameDataPath);
        List<string> files = new List<string>();
        if (Directory.Exists(rootDir))
        {
            foreach (string file in Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories))
            {
                if (!file.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                string[] parts = file.Substring(rootDir.Length)
                    .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                if (Array.FindIndex(parts, 0, parts.Length - 1,
                        p => string.Equals(p, "PluginData", StringComparison.OrdinalIgnoreCase)) >= 0) continue;
                files.Add(file);
            }
        }
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files)
        {
            try
            {
                db.topLevel.AddRange(ConfigNode.Parse(File.ReadAllText(file)).nodes.list);
            }
            catch (Exception e)
            {
                Console.WriteLine("[GameDatabase] skipped " + file + ": " + e.Message);
            }
        }
        Instance = db;
    }

    public ConfigNode[] GetConfigNodes(string typeName) =>
        topLevel.FindAll(n => string.Equals(n.name, typeName, StringComparison.Ordinal)).ToArray();
}
