using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZENSANIA.Data.Linq
{
    internal partial class SqlFormatter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SqlFormatter()
        {
            sb = new StringBuilder();
            aliases = new Dictionary<TableAlias, string>();
            // Two padding units per depth level.
            indentLevel = 2;
        }

        // How a new line moves the depth: one level deeper, one level shallower, or unchanged.
        private enum WriteMode
        {
            Inner,
            Outer,
            Same
        }
    }
}
