using System.Data;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// A parameter of a <see cref="DbCommand"/>.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// The parameter's name.
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// The parameter's name, the same value as <see cref="ParameterName"/>.
        /// </summary>
        public string Name
        {
            get { return ParameterName; }
            set { ParameterName = value; }
        }

        /// <summary>
        /// The value, and after a run the output value.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The database type; <see cref="DbType.Object"/> while unset, which leaves the type to the driver.
        /// </summary>
        public DbType DbType { get; set; } = DbType.Object;

        /// <summary>
        /// The direction; <see cref="ParameterDirection.Input"/> unless set.
        /// </summary>
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        /// <summary>
        /// Whether the parameter is a table.
        /// </summary>
        public bool IsTable { get; set; }

        /// <summary>
        /// Whether the provider's rewrite prefixed the name.
        /// </summary>
        public bool Rewriter { get; set; }

        /// <summary>
        /// Creates the driver's parameter of <paramref name="cmd"/> with this name and the DbType the caller set.
        /// </summary>
        public IDbDataParameter ToIDbDataParameter(IDbCommand cmd)
        {
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = ParameterName;
            if (DbType != DbType.Object)
                p.DbType = DbType;
            return p;
        }
    }
}
