using System.Data;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// A command that a provider runs: its text, type and parameters.
    /// </summary>
    public class DbCommand
    {
        /// <summary>
        /// The command text, with '?' markers when <see cref="Rewriter"/> is set.
        /// </summary>
        public string CommandText { get; set; }

        /// <summary>
        /// How the text is read; <see cref="CommandType.Text"/> unless set.
        /// </summary>
        public CommandType CommandType { get; set; } = CommandType.Text;

        /// <summary>
        /// The parameters; a new command has an empty collection.
        /// </summary>
        public ParameterCollection Parameters { get; set; } = new ParameterCollection();

        /// <summary>
        /// Whether the provider turns the '?' markers into named parameters.
        /// </summary>
        public bool Rewriter { get; set; }
    }
}
