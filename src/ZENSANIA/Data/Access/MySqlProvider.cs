/*
 * Runs database commands against MySQL through the AbstractProvider base. It converts
 * provider-neutral parameters into MySqlParameter objects and fills data sets with a
 * MySqlDataAdapter. When a command's Rewriter flag is set, Execute and Query first splice a
 * '?'-prefixed parameter name into the command text at each matched '?' placeholder. They then run
 * the base call and afterwards strip that prefix from the names the rewrite added it to. With
 * CommandCache on, the rewritten text, names and flags are stored per original command text in a
 * dictionary shared by every caller of the instance, so a repeated command skips the scan.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Text;
using System.Threading;

namespace ZENSANIA.Data.Access {
    public sealed class MySqlProvider : AbstractProvider {
        bool _CommandCache = false;
        /// <summary>
        /// Maps the original command text to a DbCommand holding the rewritten text plus the
        /// parameter names and Rewriter flags; filled only by InternalRewriteCommand and only while
        /// CommandCache is true.
        /// </summary>
        ConcurrentDictionary<string, DbCommand> _Commands = new ConcurrentDictionary<string, DbCommand>();
        public MySqlProvider() {
            Connection = new MySqlConnection();
        }
        /// <summary>
        /// Off by default; when on, InternalRewriteCommand reads and fills _Commands, and since
        /// nothing here removes entries each distinct command text stays cached for the provider's
        /// lifetime.
        /// </summary>
        public bool CommandCache {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return this._CommandCache; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { this._CommandCache = value; }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void InternalFillDataSet(DataSet ds, IDbCommand cmd) {
            // The cast requires cmd to be a MySqlCommand; the adapter is disposed as soon as Fill
            // has loaded the results into ds.
            using (MySqlDataAdapter adapter = new MySqlDataAdapter((MySqlCommand)cmd)) {
                adapter.Fill(ds);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override IDbDataParameter ToIDbDataParameter(Parameter parameter, IDbCommand cmd) {
            // The base conversion must yield a MySqlParameter; value and direction are copied, and
            // for the listed DbTypes the MySQL type is set explicitly, so all four string kinds
            // become VarChar, Binary becomes VarBinary and Boolean becomes Bit.
            MySqlParameter p = parameter.ToIDbDataParameter(cmd) as MySqlParameter;
            p.Value = parameter.Value;
            p.Direction = parameter.Direction;
            DbType type = parameter.DbType;
            switch (type) {
                case DbType.StringFixedLength:
                    p.MySqlDbType = MySqlDbType.VarChar;
                    break;
                case DbType.String:
                    p.MySqlDbType = MySqlDbType.VarChar;
                    break;
                case DbType.AnsiString:
                    p.MySqlDbType = MySqlDbType.VarChar;
                    break;
                case DbType.AnsiStringFixedLength:
                    p.MySqlDbType = MySqlDbType.VarChar;
                    break;
                case DbType.Binary:
                    p.MySqlDbType = MySqlDbType.VarBinary;
                    break;
                case DbType.Boolean:
                    p.MySqlDbType = MySqlDbType.Bit;
                    break;
                case DbType.Date:
                    p.MySqlDbType = MySqlDbType.Date;
                    break;
                case DbType.DateTime:
                    p.MySqlDbType = MySqlDbType.DateTime;
                    break;
                // Any other DbType keeps whatever MySQL type the base conversion assigned.
                default:
                    break;
            }
            return p;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int Execute(DbCommand command) {
            // The rewrite changes the command in place; the finally block strips the added name
            // prefixes even when the base call throws, but the command text stays in its rewritten
            // form.
            if (command.Rewriter) {
                this.InternalRewriteCommand(command);
            }
            try {
                return base.Execute(command);
            }
            finally {
                if (command.Rewriter) {
                    this.InternalRestoreCommand(command);
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override object Query(DbCommand command) {
            // Same rewrite-and-restore bracket as Execute, wrapped around the base query.
            if (command.Rewriter) {
                this.InternalRewriteCommand(command);
            }
            try {
                return base.Query(command);
            }
            finally {
                if (command.Rewriter) {
                    this.InternalRestoreCommand(command);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InternalRewriteCommand(DbCommand command) {
            // Commands with no parameters are left untouched and never enter the cache.
            if (command.Parameters == null) {
                return;
            }
            if (command.Parameters.Count == 0) {
                return;
            }
            DbCommand newCommand = null;
            int i = 0;
            if (CommandCache) {
                // A hit copies the stored text, names and flags by position, so the command's
                // parameters must match the cached ones in count and order.
                if (this._Commands.TryGetValue(command.CommandText, out newCommand)) {
                    command.CommandText = newCommand.CommandText;
                    for (i = 0; i < command.Parameters.Count; i++) {
                        command.Parameters[i].Name = newCommand.Parameters[i].Name;
                        command.Parameters[i].Rewriter = newCommand.Parameters[i].Rewriter;
                    }
                    return;
                }
            }
            int pCount = command.Parameters.Count;
            // The key is the text before rewriting, so later commands with the same original text
            // find this entry.
            string key = command.CommandText;
            char old = '?', p = '?';
            int start = 0;
            // Each parameter, in order, is paired with the next '?' after the previous match; for
            // example, text ending "WHERE id=?" with a parameter named id becomes "WHERE id=?id",
            // and that parameter gets Rewriter set.
            for (i = 0; i < pCount; i++) {
                int pos = -1;
                if (command.CommandText.Length > start) {
                    pos = command.CommandText.IndexOf(old, start);
                }
                // Once no further '?' is found, the remaining parameters keep their names.
                if (pos > -1) {
                    start = pos + 1;
                    // A '?' followed by any other character is left in place and the loop moves on
                    // to the next parameter, so that parameter gets no placeholder from it; a '?'
                    // at the very end of the text is always taken.
                    if ((command.CommandText.Length >= pos + 2) && (command.CommandText.Substring(pos + 1, 1) != Resources.StringTable.GetString(1750))) {
                        if (command.CommandText.Substring(pos + 1, 1) != Resources.StringTable.GetString(0)
                            && command.CommandText.Substring(pos + 1, 1) != Resources.StringTable.GetString(150)) {
                            continue;
                        }
                    }
                    //修改当前的命令参数index
                    string value = string.Empty;
                    // A name that already starts with '?' is kept and not flagged, so the restore
                    // step leaves it alone; otherwise the prefix is added and Rewriter marks it
                    // for removal afterwards.
                    if (command.Parameters[i].ParameterName.StartsWith(p.ToString())) {
                        value = command.Parameters[i].ParameterName;
                    }
                    else {
                        value = p.ToString() + command.Parameters[i].ParameterName;
                        command.Parameters[i].Rewriter = true;
                    }
                    // Two table-defined substrings are removed from the name before it is stored
                    // and spliced in.
                    value = value.Replace(Resources.StringTable.GetString(1426), string.Empty);
                    value = value.Replace(Resources.StringTable.GetString(1756), string.Empty);
                    command.Parameters[i].ParameterName = value;
                    StringBuilder sb = new StringBuilder();
                    // Only the single '?' at pos is replaced; the next search resumes at pos + 1,
                    // which now points inside the inserted name.
                    sb.Append(command.CommandText.Substring(0, pos));
                    sb.Append(command.Parameters[i].ParameterName);
                    sb.Append(command.CommandText.Substring(pos + 1, command.CommandText.Length - pos - 1));
                    command.CommandText = sb.ToString();
                }
            }
            // Double-checked under a lock so concurrent callers add each key only once. The
            // concurrent dictionary's reads need no lock.
            if (CommandCache && !this._Commands.ContainsKey(key)) {
                bool locked = false;
                try {
                    // The lock is the provider instance itself, so any other code locking this
                    // object contends for the same lock.
                    Monitor.Enter(this, ref locked);
                    if (!this._Commands.ContainsKey(key)) {
                        newCommand = new DbCommand { CommandText = command.CommandText };
                        // The cache entry keeps copies of the names and flags as the rewrite left
                        // them, so the restore after the run does not change them.
                        newCommand.Parameters = command.Parameters.CopyNames();
                        this._Commands.TryAdd(key, newCommand);
                    }
                }
                finally {
                    if (locked)
                        Monitor.Exit(this);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InternalRestoreCommand(DbCommand command) {
            if (command.Parameters == null) {
                return;
            }
            // Drops the '?' prefix from the names that InternalRewriteCommand flagged.
            for (int i = 0; i < command.Parameters.Count; i++) {
                if (command.Parameters[i].Rewriter) {
                    command.Parameters[i].ParameterName = command.Parameters[i].ParameterName.Substring(1);
                }
            }
        }
    }
}
