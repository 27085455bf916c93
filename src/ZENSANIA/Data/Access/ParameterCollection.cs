using System.Collections.Generic;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// The parameters of a <see cref="DbCommand"/>, in marker order.
    /// </summary>
    public class ParameterCollection : List<Parameter>
    {
    }
}
