// Stand-in for netDxf's entities (see DxfDocument.cs): each reads and changes the pairs of its
// own record, so a saved file differs only in the values that were set.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        internal readonly List<DxfPair> Record;
        internal EntityObject(List<DxfPair> record) => Record = record;
        public string Handle => DxfDocument.Value(Record, 5)?.Trim() ?? string.Empty;

        // Group 1 holds the value of TEXT and ATTRIB.
        internal string GetValue() => DxfDocument.Value(Record, 1) ?? string.Empty;

        internal void SetValue(string value)
        {
            value = value.Replace("\r\n", " ").Replace('\n', ' ');
            var pair = Record.FirstOrDefault(p => p.Code == 1);
            if (pair == null) Record.Add(new DxfPair { CodeLine = "  1", Code = 1, Value = value });
            else pair.Value = value;
        }
    }

    public class Text : EntityObject
    {
        internal Text(List<DxfPair> record) : base(record) { }
        public string Value { get => GetValue(); set => SetValue(value); }
    }

    public class Attribute : EntityObject
    {
        internal Attribute(List<DxfPair> record) : base(record) { }
        public string Value { get => GetValue(); set => SetValue(value); }
    }

    public class MText : EntityObject
    {
        internal MText(List<DxfPair> record) : base(record) { }

        /// <summary>The group 3 chunks, then group 1.</summary>
        public string Value
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var pair in Record.Where(p => p.Code == 3)) sb.Append(pair.Value);
                return sb.Append(DxfDocument.Value(Record, 1)).ToString();
            }
            set
            {
                // A value line can't hold a line break; MTEXT writes it as its paragraph code.
                value = value.Replace("\r\n", "\\P").Replace("\n", "\\P");
                int at = Record.FindIndex(p => p.Code == 1 || p.Code == 3);
                if (at < 0) at = Record.Count;
                Record.RemoveAll(p => p.Code == 1 || p.Code == 3);
                var pairs = new List<DxfPair>();
                int i = 0;
                for (; value.Length - i > 250; i += 250)
                    pairs.Add(new DxfPair { CodeLine = "  3", Code = 3, Value = value.Substring(i, 250) });
                pairs.Add(new DxfPair { CodeLine = "  1", Code = 1, Value = value.Substring(i) });
                Record.InsertRange(at, pairs);
            }
        }
    }

    public class Insert : EntityObject
    {
        internal Insert(List<DxfPair> record) : base(record) { }
        public Blocks.Block? Block { get; internal set; }
        public List<Attribute> Attributes { get; } = new List<Attribute>();
    }

    public class Leader : EntityObject
    {
        internal Leader(List<DxfPair> record) : base(record) { }
        public EntityObject? Annotation { get; internal set; }
    }
}
