/*
 * Holds one PLY header property as a list of string arguments.
 */
using System.Collections.Generic;

namespace MVIR
{
    public class PlyProperty
    {
        public List<string> Arguments { get; private set; }

        public PlyProperty()
        {
            Arguments = new List<string>();
        }
    }
}
