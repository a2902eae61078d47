/*
 * Describes one PLY header element: its name, its declared item count and the properties parsed
 * for it.
 */
using System.Collections.Generic;

namespace MVIR
{
    public class PlyElement
    {
        public List<PlyProperty> Properties { get; set; }

        public int Count { get; set; }

        public string Name { get; set; }

        public PlyElement()
        {
            Properties = new List<PlyProperty>();
        }
    }
}
