// Stand-in for the netDxf library (not served by NuGet here): only what DxfTextExtractor calls.
// It reads ASCII DXF as group code / value line pairs (UTF-8), keeps every pair as read, and
// writes them back with only the changed text values different.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Objects;

namespace netDxf
{
    /// <summary>One group code line and its value line.</summary>
    internal class DxfPair
    {
        public string CodeLine = "";
        public int Code;
        public string Value = "";
    }

    public class DxfDocument
    {
        // Every object of the file: a group 0 pair and the pairs up to the next group 0.
        private readonly List<List<DxfPair>> _records = new List<List<DxfPair>>();
        private string _newLine = "\n";

        /// <summary>
        /// Plain lists here; netDxf exposes blocks and layouts through its own keyed table
        /// collections.
        /// </summary>
        public List<Block> Blocks { get; } = new List<Block>();
        public List<Layout> Layouts { get; } = new List<Layout>();

        public static DxfDocument Load(string file)
        {
            var doc = new DxfDocument();
            var text = File.ReadAllText(file, Encoding.UTF8);
            if (text.Contains("\r\n")) doc._newLine = "\r\n";
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count == 0 || lines.Count % 2 != 0) throw new InvalidDataException("DXF: group codes and values do not pair up");
            for (int i = 0; i < lines.Count; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), out var code)) throw new InvalidDataException($"DXF: line {i + 1} is not a group code");
                var pair = new DxfPair { CodeLine = lines[i], Code = code, Value = lines[i + 1] };
                if (code == 0 || doc._records.Count == 0) doc._records.Add(new List<DxfPair>());
                doc._records[^1].Add(pair);
            }
            if (doc._records[^1][0].Value.Trim() != "EOF") throw new InvalidDataException("DXF: no EOF");
            doc.Build();
            return doc;
        }

        /// <summary>
        /// Returns nothing here; netDxf's Save returns a bool telling whether the file was written.
        /// </summary>
        public void Save(string file)
        {
            var sb = new StringBuilder();
            foreach (var pair in _records.SelectMany(r => r))
                sb.Append(pair.CodeLine).Append(_newLine).Append(pair.Value).Append(_newLine);
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        }

        private Block GetOrAddBlock(string name)
        {
            var block = Blocks.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (block == null) { block = new Block(name); Blocks.Add(block); }
            return block;
        }

        private void Build()
        {
            var byHandle = new Dictionary<string, EntityObject>();
            var leaders = new List<(Leader Leader, string Handle)>();
            var inserts = new List<(Insert Insert, string Name)>();
            string section = "";
            Block? current = null;
            Insert? owner = null;
            foreach (var record in _records)
            {
                var type = record[0].Value.Trim();
                if (type == "SECTION") { section = Value(record, 2)?.Trim() ?? ""; continue; }
                if (type == "ENDSEC") { section = ""; current = null; continue; }
                if (section == "BLOCKS")
                {
                    if (type == "BLOCK") { current = GetOrAddBlock(Value(record, 2)?.Trim() ?? ""); continue; }
                    if (type == "ENDBLK") { current = null; continue; }
                }
                if (section != "BLOCKS" && section != "ENTITIES") continue;
                if (type == "SEQEND") { owner = null; continue; }
                // Only these five types are read; netDxf loads every entity type, so lines,
                // circles and the like never appear in Blocks here.
                EntityObject? entity = type switch
                {
                    "TEXT" => new Text(record),
                    "MTEXT" => new MText(record),
                    "INSERT" => new Insert(record),
                    "LEADER" => new Leader(record),
                    "ATTRIB" => new Entities.Attribute(record),
                    _ => null
                };
                if (entity is Entities.Attribute attribute)
                {
                    owner?.Attributes.Add(attribute);
                    continue;
                }
                owner = entity as Insert;
                if (entity == null) continue;
                byHandle.TryAdd(entity.Handle, entity);
                if (entity is Insert insert) inserts.Add((insert, Value(record, 2)?.Trim() ?? ""));
                if (entity is Leader leader && Value(record, 340) is string target) leaders.Add((leader, target.Trim()));
                var container = section == "ENTITIES"
                    ? GetOrAddBlock(Value(record, 67)?.Trim() == "1" ? "*Paper_Space" : "*Model_Space")
                    : current;
                container?.Entities.Add(entity);
            }
            foreach (var (insert, name) in inserts)
                insert.Block = Blocks.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            foreach (var (leader, handle) in leaders)
                leader.Annotation = byHandle.GetValueOrDefault(handle);
            // Paper space layouts here are named after their blocks, such as *Paper_Space, while
            // netDxf takes layout names from the file's LAYOUT objects.
            Layouts.Add(new Layout("Model", GetOrAddBlock("*Model_Space")));
            foreach (var block in Blocks.Where(b => b.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)))
                Layouts.Add(new Layout(block.Name, block));
        }

        internal static string? Value(List<DxfPair> record, int code) => record.FirstOrDefault(p => p.Code == code)?.Value;
    }
}
