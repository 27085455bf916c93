// Stand-in for System.Data.OracleClient, which is not served for .NET 10, with no Oracle
// server here. It holds only what OracleProvider and PLSqlLanguage call and hands the real
// work to SQLite through Microsoft.Data.Sqlite: the connection string names the SQLite
// database that stands for the Oracle server, and ':name' parameters run as written.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OracleClient
{
    /// <summary>
    /// Oracle types that a parameter can be bound as.
    /// </summary>
    public enum OracleType
    {
        Blob,
        Char,
        Cursor,
        DateTime,
        LongRaw,
        NChar,
        NClob,
        NVarChar,
        VarChar
    }

    /// <summary>
    /// Connection to the SQLite database that stands for the Oracle server.
    /// </summary>
    public sealed class OracleConnection : SqliteConnection
    {
        /// <summary>
        /// Creates an <see cref="OracleCommand"/> on this connection.
        /// </summary>
        public override SqliteCommand CreateCommand()
        {
            return new OracleCommand { Connection = this };
        }
    }

    /// <summary>
    /// Command whose parameters are <see cref="OracleParameter"/> objects.
    /// </summary>
    public sealed class OracleCommand : SqliteCommand
    {
        /// <summary>
        /// Creates an <see cref="OracleParameter"/>.
        /// </summary>
        public override SqliteParameter CreateParameter()
        {
            return new OracleParameter();
        }
    }

    /// <summary>
    /// Parameter with an <see cref="OracleType"/>. Its size reads as the length of its value
    /// while it is unset.
    /// </summary>
    public sealed class OracleParameter : SqliteParameter
    {
        private ParameterDirection direction = ParameterDirection.Input;

        /// <summary>
        /// Creates a parameter with no name.
        /// </summary>
        public OracleParameter()
        {
        }

        /// <summary>
        /// Creates a parameter with the given name and Oracle type.
        /// </summary>
        public OracleParameter(string name, OracleType type)
        {
            ParameterName = name;
            OracleType = type;
        }

        /// <summary>
        /// The Oracle type the parameter is bound as.
        /// </summary>
        public OracleType OracleType { get; set; }

        /// <summary>
        /// The direction, kept as set.
        /// </summary>
        public override ParameterDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }
    }

    /// <summary>
    /// Fills a data set from an <see cref="OracleCommand"/>.
    /// </summary>
    public sealed class OracleDataAdapter : DbDataAdapter
    {
        /// <summary>
        /// Creates an adapter that selects with the given command.
        /// </summary>
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    /// <summary>
    /// Quotes identifiers the way Oracle does.
    /// </summary>
    public sealed class OracleCommandBuilder
    {
        /// <summary>
        /// Wraps the name in double quotes, doubling any double quote inside it.
        /// </summary>
        public string QuoteIdentifier(string unquotedIdentifier)
        {
            return "\"" + unquotedIdentifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
