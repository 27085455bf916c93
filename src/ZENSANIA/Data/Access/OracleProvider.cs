using System;
using System.Data;
using System.Data.OracleClient;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace ZENSANIA.Data.Access
{
    public sealed class OracleProvider : AbstractProvider
    {
        private bool commandCache = false;
        private ConcurrentDictionary<string, DbCommand> commands;

        public OracleProvider()
            : base()
        {
            Connection = new OracleConnection();
            commands = new ConcurrentDictionary<string, DbCommand>();
        }

        public bool CommandCache
        {
            get { return commandCache; }
            set { commandCache = value; }
        }

        /// <summary>
        /// Serves for retrieving data based on an input <see cref="Command">command</see>. Returns <see cref="DataSet"/> object that contains retrieved date
        /// </summary>
        /// <param name="ds"><see cref="DataSet"/> object that will contain retrieved data</param>
        /// <param name="cmd"><see cref="Command">Command</see> object that retrieves data</param>
        protected override void InternalFillDataSet(DataSet ds, IDbCommand cmd)
        {
            // The adapter opens and closes the connection itself if it is not already open.
            using (OracleDataAdapter oa = new OracleDataAdapter((OracleCommand)cmd))
            {
                oa.Fill(ds);
            }
        }

        /// <summary>
        /// Converts <see cref="Parameter"/> to from <see cref="Parameter"/> to <see cref="OracleParameter"/> object that corresponds to the <see cref="DbType">DbType</see> of the parameter
        /// </summary>
        /// <param name="parameter"><see cref="Parameter"/> object that should be converted</param>
        /// <returns><see cref="OracleParameter"/> object that corresponds to the converted parameter</returns>
        protected override IDbDataParameter ToIDbDataParameter(Parameter parameter, IDbCommand cmd)
        {
            OracleParameter p = parameter.ToIDbDataParameter(cmd) as OracleParameter;
            p.Direction = parameter.Direction;
            p.Value = parameter.Value;
            // A table parameter becomes a new cursor parameter carrying name, direction and value.
            // The converted parameter p is discarded.
            if (parameter.IsTable)
            {
                return new OracleParameter(parameter.Name, OracleType.Cursor)
                {
                    Direction = parameter.Direction,
                    Value = parameter.Value
                };
            }
            // Types not listed keep whatever Oracle type the converted parameter already had.
            switch (parameter.DbType)
            {
                case DbType.AnsiString:
                    p.OracleType = OracleType.VarChar;
                    break;
                case DbType.AnsiStringFixedLength:
                    p.OracleType = OracleType.Char;
                    break;
                case DbType.DateTime:
                    p.OracleType = OracleType.DateTime;
                    break;
                case DbType.String:
                    if (parameter.Value != null && parameter.Value is string)
                    {
                        string stringValue = parameter.Value as string;
                        // Strings over 2000 characters are bound as NClob, and shorter or
                        // non-string values stay NVarChar. Like the cursor case, the returned
                        // parameter is new and keeps the direction.
                        if (stringValue.Length > 2000)
                            return new OracleParameter(parameter.Name, OracleType.NClob)
                            {
                                Direction = parameter.Direction,
                                Value = stringValue
                            };
                    }
                    p.OracleType = OracleType.NVarChar;
                    break;
                case DbType.Binary:
                    p.OracleType = OracleType.LongRaw;
                    // A size of zero becomes 32. A size over 2000 switches to a new Blob parameter
                    // holding name, direction and value.
                    if (p.Size == 0)
                        p.Size = 32;
                    if (p.Size > 2000)
                        return new OracleParameter(parameter.Name, OracleType.Blob) { Direction = parameter.Direction, Value = parameter.Value };
                    break;
                case DbType.StringFixedLength:
                    p.OracleType = OracleType.NChar;
                    break;
            }
            return p;
        }

        /// <summary>
        /// Executes the specified <see cref="DbCommand">command</see>. Returns affected row count
        /// </summary>
        /// <param name="command"><see cref="DbCommand">Command</see> object that performs deletion, insertion, update or DDL SQL commands</param>
        /// <returns>Returns affected row count</returns>
        public override int Execute(DbCommand command)
        {
            // The rewrite runs before the base call, and names are restored after it, also when the
            // base call throws.
            if (command.Rewriter == true)
                PrepareCommandSQL(command);
            try
            {
                return base.Execute(command);
            }
            finally
            {
                if (command.Rewriter == true)
                    ResetParameters(command);
            }
        }

        /// <summary>
        /// Executes specified SQL <see cref="DbCommand">command</see>. For <see cref="CommandType.StoredProcedure">CommandType.StoredProcedure</see> returns value of the output or returned value. Otherwise may return <see cref="DataTable">DataTable</see> or <see cref="DataSet">DataSet</see> object
        /// </summary>
        /// <param name="command"><see cref="DbCommand">Command</see> object that should be executed</param>
        /// <returns>For <see cref="CommandType.StoredProcedure">CommandType.StoredProcedure</see> returns value of the output or returned value. Otherwise may return <see cref="DataTable">DataTable</see> or <see cref="DataSet">DataSet</see> object</returns>
        public override object Query(DbCommand command)
        {
            // Same order as Execute, with the names restored also when the base call throws.
            if (command.Rewriter == true)
                PrepareCommandSQL(command);
            try
            {
                return base.Query(command);
            }
            finally
            {
                if (command.Rewriter == true)
                    ResetParameters(command);
            }
        }

        /// <summary>
        /// Resets command text and parameters for <see cref=" DbCommand">DbCommand</see> object
        /// </summary>
        /// <param name="o"><see cref=" DbCommand">DbCommand</see> object that represents command with SQL changing parameters names</param>
        private void PrepareCommandSQL(DbCommand o)
        {
            DbCommand storedCommand;
            int count;
            int j;
            string key;
            char s, r;
            StringBuilder sb;
            int i = 0;
            int n;
            string replaceString;

            int pos;
            // Stored procedures, and commands without parameters, are left untouched.
            // ResetParameters skips stored procedures the same way.
            if (o.CommandType == CommandType.StoredProcedure)
                return;
            if (o.Parameters == null)
                return;
            if (o.Parameters.Count == 0)
                return;
            storedCommand = null;
            // On a cache hit the cached text and names are copied by index. This assumes the
            // incoming command has at least as many parameters, in the same order, as the one
            // first cached under this text.
            if (CommandCache == true && commands.TryGetValue(o.CommandText, out storedCommand) == true)
            {
                o.CommandText = storedCommand.CommandText;
                for (i = 0; i < o.Parameters.Count; i++)
                {
                    o.Parameters[i].Name = storedCommand.Parameters[i].Name;
                    o.Parameters[i].Rewriter = storedCommand.Parameters[i].Rewriter;
                }
                return;
            }
            count = o.Parameters.Count;
            // The cache key is the text before rewriting, so later calls with the same '?' text
            // can find the rewritten form.
            key = o.CommandText;
            s = '?';
            r = ':';
            for (i = 0; i < count; i++)
            {
                replaceString = string.Empty;
                // A name that already starts with ':' is kept as is. Only names given the ':'
                // prefix here are flagged with Rewriter, so ResetParameters strips one character
                // from exactly those.
                if (o.Parameters[i].ParameterName.StartsWith(r.ToString()))
                {
                    replaceString = o.Parameters[i].ParameterName;
                }
                else
                {
                    replaceString = r + o.Parameters[i].ParameterName;
                    o.Parameters[i].Rewriter = true;
                }
                replaceString = replaceString.Replace(Resources.StringTable.GetString(1426), string.Empty);
                replaceString = replaceString.Replace(Resources.StringTable.GetString(1756), string.Empty);
                o.Parameters[i].ParameterName = replaceString;
            }
            sb = new StringBuilder();
            sb.Append(o.CommandText);
            for (j = 0; j < count; j++)
            {
                pos = -1;
                for (n = 0; n < sb.Length; n++)
                {
                    if (sb[n] == s)
                    {
                        pos = n;
                        break;
                    }
                }
                if (pos > -1)
                {
                    sb.Remove(pos, 1);
                    sb.Insert(pos, o.Parameters[j].ParameterName);
                }
            }
            o.CommandText = sb.ToString();
            // This pre-check tests the rewritten text while the add tests the original key. Only
            // the inner check tests the key itself.
            if (CommandCache == true && commands.ContainsKey(o.CommandText) == false)
            {
                // Reads of the concurrent dictionary need no lock. Adds are serialized on this
                // instance and the key is checked again inside the lock.
                lock (this)
                {
                    if (commands.ContainsKey(key) == false)
                    {
                        DbCommand newStoredCommand = new DbCommand();
                        newStoredCommand.CommandText = o.CommandText;
                        // The cached entry holds copies of the names and flags as the rewrite left
                        // them, so ResetParameters does not change them.
                        newStoredCommand.Parameters = o.Parameters.CopyNames();
                        commands.TryAdd(key, newStoredCommand);
                    }
                }
            }
        }

        /// <summary>
        /// Resets command text and parameters for <see cref=" DbCommand">DbCommand</see> previously prepared with <see cref="PrepareCommandSQL">.PrepareCommandSQL(DbCommand o)</see>
        /// </summary>
        /// <param name="o"><see cref=" DbCommand">DbCommand</see> object that represents command with SQL changing parameters names</param>
        private void ResetParameters(DbCommand o)
        {
            int count;
            int i = 0;
            if (o.CommandType == CommandType.StoredProcedure)
                return;
            if (o.Rewriter)
            {
                if (o.Parameters == null)
                    return;
                count = o.Parameters.Count;
                for (i = 0; i < count; i++)
                {
                    if (o.Parameters[i].Rewriter)
                    {
                        o.Parameters[i].ParameterName = o.Parameters[i].ParameterName.Substring(1, o.Parameters[i].ParameterName.Length - 1);
                    }
                }
            }
        }
    }

}
