// Stand-in for netDxf's blocks and layouts (see DxfDocument.cs).
using System.Collections.Generic;
using netDxf.Entities;

namespace netDxf.Blocks
{
    public class Block
    {
        /// <summary>
        /// Internal here, unlike netDxf, whose Block constructor is public.
        /// </summary>
        internal Block(string name) => Name = name;
        public string Name { get; }
        public List<EntityObject> Entities { get; } = new List<EntityObject>();
    }
}

namespace netDxf.Objects
{
    public class Layout
    {
        internal Layout(string name, Blocks.Block block) { Name = name; AssociatedBlock = block; }
        public string Name { get; }
        public Blocks.Block AssociatedBlock { get; }
    }
}
