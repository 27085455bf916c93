using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// This class represents a SQLite Provider to access a SQLite database.
    /// </summary>
    public sealed class SqliteProvider : AbstractProvider
    {
        private bool _commandCache;

        private ConcurrentDictionary<string, DbCommand> _dictCommand;

        /// <summary>
        /// This is the constructor.
        /// </summary>
        public SqliteProvider()
        {
            // Rewritten command texts are cached here per provider instance, but only while
            // CommandCache is true.
            _dictCommand = new ConcurrentDictionary<string, DbCommand>();
            
            Connection = new SQLiteConnection();
        }

        /// <summary>
        /// This sets the command cache (true or false).
        /// </summary>
        public bool CommandCache
        {
            get { return _commandCache; }
            set { _commandCache = value; }
        }

        /// <summary>
        /// This method fills the dataset based the arg command.
        /// </summary>
        /// <param name="ds">Is the datatable filled.</param>
        /// <param name="cmd">This is the command of IDbCommand type.</param>
        protected override void InternalFillDataSet(DataSet ds, IDbCommand cmd)
        {
            // The adapter fills the data set from the command as given; no placeholder rewrite is
            // done here.
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter((SQLiteCommand)cmd))
            {
                adapter.Fill(ds);
            }
        }

        /// <summary>
        /// Converts and returns the Parameter object to IDbDataParameter.
        /// </summary>
        protected override IDbDataParameter ToIDbDataParameter(Parameter parameter, IDbCommand cmd)
        {
            IDbDataParameter idbParameter;
            idbParameter = parameter.ToIDbDataParameter(cmd);
            // Direction and value are set on the provider parameter after conversion, so output
            // parameters and current values come from the Parameter object.
            idbParameter.Direction = parameter.Direction;
            idbParameter.Value = parameter.Value;

            return idbParameter;
        }

        /// <summary>
        /// This method executes the command.
        /// </summary>
        /// <param name="command">This object is the class DbCommand with all necessary parameters to execute.</param>
        /// <returns>Returns the number of rows inserted,updated or deleted.</returns>
        public override int Execute(DbCommand command)
        {
            if (command.Rewriter)
            {
                ChangeCommandWithNamedParameter(command);
            }

            // The rewrite happens before the base call so the database sees named parameters. The
            // revert happens after it, also when it throws, so the caller's parameter names look as
            // they did before the call.
            try
            {
                return base.Execute(command);
            }
            finally
            {
                if (command.Rewriter)
                {
                    RevertChangeCommandWithNamedParameter(command);
                }
            }
        }

        /// <summary>
        /// This method returns the scalar value.
        /// </summary>
        /// <param name="command">This object is the class DbCommand with all necessary parameters to execute.</param>
        /// <returns>Returns a scalar value of the "select" statement.</returns>
        public override object Query(DbCommand command)
        {
            if (command.Rewriter)
            {
                ChangeCommandWithNamedParameter(command);
            }

            // The same rewrite and revert order as in Execute applies to scalar queries.
            try
            {
                return base.Query(command);
            }
            finally
            {
                if (command.Rewriter)
                {
                    RevertChangeCommandWithNamedParameter(command);
                }
            }
        }

        /// <summary>
        /// This method changes the command positional parameters to named parameters.
        /// May improve performance because the caller may to use it in a batchupdate.
        /// </summary>
        /// <param name="command">This object is the class DbCommand with all necessary parameters to execute.</param>
        private void ChangeCommandWithNamedParameter(DbCommand command)
        {
            string commandText;

            // The parameter with named parameter is "$parameter" and with positional is "?"
            char basePositionalParameter = '?';
            char baseNamedParameter = '$';

            // With no parameters there is nothing to substitute, so the command text is left
            // unchanged and nothing is cached.
            if (command.Parameters == null) return;
            if (command.Parameters.Count == 0) return;

            // If using command cache then finds it in the dictionary and replaces the command.
            if (CommandCache)
            {
                DbCommand newCmd = null;

                // On a cache hit, names and flags are copied by index from the cached command.
                // This relies on the caller passing the same number of parameters, in the same
                // order, as when the entry was stored.
                if (_dictCommand.ContainsKey(command.CommandText))
                {
                    if (_dictCommand.TryGetValue(command.CommandText, out newCmd))
                    {
                        command.CommandText = newCmd.CommandText;

                        // Parameter list replaced by the dict command parameter list
                        for (int x = 0; x < command.Parameters.Count; x++)
                        {
                            command.Parameters[x].Name = newCmd.Parameters[x].Name;
                            command.Parameters[x].Rewriter = newCmd.Parameters[x].Rewriter;
                        }

                        return;
                    }
                }
            }

            // The text is kept before the rewrite because the cache is keyed by the original '?'
            // text, not the rewritten one.
            commandText = command.CommandText;

            // Finds positions and fields long names
            string parameterValue;

            int parmCount = command.Parameters.Count;
            int at;
            int at2;

            for (at2 = 0; at2 < parmCount; at2++)
            {
                parameterValue = string.Empty;

                // Names that lack the '$' prefix get one and are flagged with Rewriter, so that
                // RevertChangeCommandWithNamedParameter strips exactly that one character
                // afterwards. Names that already start with '$' keep their name and their flag.
                if (!command.Parameters[at2].ParameterName.StartsWith(baseNamedParameter.ToString()))
                {
                    parameterValue = baseNamedParameter.ToString() + command.Parameters[at2].ParameterName;
                    command.Parameters[at2].Rewriter = true;
                }
                else
                {
                    parameterValue = command.Parameters[at2].ParameterName;
                }

                // Stores the value to next use (cache)
                command.Parameters[at2].ParameterName = parameterValue.Replace(Resources.StringTable.GetString(1426), string.Empty).Replace(Resources.StringTable.GetString(1756), string.Empty);                
            }

            // Finds the ? (interrogation char) position and replaces it by the parameter name
            StringBuilder stbCommand = new StringBuilder();

            stbCommand.Append(command.CommandText);

            // Each pass replaces only the first remaining '?' with the parameter at that index, so
            // placeholders pair with parameters by position. For example, "a=? and b=?" with
            // parameters x and y becomes "a=$x and b=$y". If there are fewer '?' than parameters,
            // the extra names are not placed in the text.
            for (at2 = 0; at2 < parmCount; at2++)
            {
                at = -1;
                for (int loop = 0; loop < stbCommand.Length; loop++)
                {
                    if (stbCommand[loop] == basePositionalParameter)
                    {
                        at = loop;
                        break;
                    }
                }

                if (at > -1)
                {
                    stbCommand.Remove(at, 1);
                    stbCommand.Insert(at, command.Parameters[at2].ParameterName);
                }
            }

            command.CommandText = stbCommand.ToString();

            if (CommandCache)
            {
                // Only the first rewrite of a given text is stored; later misses for the same key
                // do not replace it.
                if (_dictCommand.ContainsKey(commandText)) return;

                // The cached entry keeps copies of the names and flags as the rewrite left them,
                // so the revert after the run does not change them.
                DbCommand cmdAux;
                cmdAux = new DbCommand() { CommandText = command.CommandText, Parameters = command.Parameters.CopyNames(),};

                // The key is checked again under the lock so that two callers rewriting the same
                // text at once add only one entry.
                lock (this)
                {
                    if (!_dictCommand.ContainsKey(commandText))
                        _dictCommand.TryAdd(commandText, cmdAux);
                }
            }
        }

        /// <summary>
        /// This method changes the command named parameters back to the original parameter names.
        /// May improve performance because the caller may to use it in a batchupdate.
        /// </summary>
        /// <param name="command">This object is the class DbCommand with all necessary parameters to execute.</param>
        private void RevertChangeCommandWithNamedParameter(DbCommand command)
        {
            if (command.Rewriter && command.Parameters != null)
            {
                int qtyParam = command.Parameters.Count;
                for (int at = 0; at < qtyParam; at++)
                {
                    if (command.Parameters[at].Rewriter)
                    {
                        // This drops the single leading character that was added during the
                        // rewrite. It runs only for parameters flagged with Rewriter, so names
                        // that were supplied with '$' are left as they are.
                        command.Parameters[at].ParameterName = command.Parameters[at].ParameterName.Substring(1, command.Parameters[at].ParameterName.Length - 1);
                    }
                }
            }
        }
    }
}
