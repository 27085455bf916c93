using System.Collections.Generic;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// The parameters of a <see cref="DbCommand"/>, in marker order.
    /// </summary>
    public class ParameterCollection : List<Parameter>
    {
        /// <summary>
        /// Copies the names and rewrite flags, so that a provider's command cache keeps them as the
        /// rewrite left them after the command's own parameters are restored.
        /// </summary>
        public ParameterCollection CopyNames()
        {
            ParameterCollection copy = new ParameterCollection();
            copy.AddRange(ConvertAll(x => new Parameter { Name = x.Name, Rewriter = x.Rewriter }));
            return copy;
        }
    }
}
