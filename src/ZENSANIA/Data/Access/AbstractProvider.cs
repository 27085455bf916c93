using System;
using System.Data;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// Base of the database providers: runs a <see cref="DbCommand"/> on the provider's connection.
    /// </summary>
    public abstract class AbstractProvider
    {
        /// <summary>
        /// The driver connection that the provider creates; the caller sets its connection string.
        /// </summary>
        public IDbConnection Connection { get; set; }

        /// <summary>
        /// Fills <paramref name="ds"/> from the driver command.
        /// </summary>
        protected abstract void InternalFillDataSet(DataSet ds, IDbCommand cmd);

        /// <summary>
        /// Converts a <see cref="Parameter"/> to the driver's parameter of <paramref name="cmd"/>.
        /// </summary>
        protected abstract IDbDataParameter ToIDbDataParameter(Parameter parameter, IDbCommand cmd);

        /// <summary>
        /// Executes the command and returns the affected row count.
        /// </summary>
        public virtual int Execute(DbCommand command)
        {
            return Run(command, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// Executes the command. For <see cref="CommandType.StoredProcedure"/> returns the value of its
        /// output or return-value parameter, otherwise the first column of the first row.
        /// </summary>
        public virtual object Query(DbCommand command)
        {
            if (command.CommandType != CommandType.StoredProcedure)
                return Run(command, cmd => cmd.ExecuteScalar());
            Run(command, cmd => cmd.ExecuteNonQuery());
            Parameter output = command.Parameters.Find(p => p.Direction != ParameterDirection.Input);
            return output == null ? null : output.Value;
        }

        /// <summary>
        /// Executes the command and returns the data it retrieves.
        /// </summary>
        public DataSet FillDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            Run(command, cmd =>
            {
                InternalFillDataSet(ds, cmd);
                return 0;
            });
            return ds;
        }

        /// <summary>
        /// Builds the driver command, runs it on the open connection, closes what it opened and
        /// hands output values back to the parameters.
        /// </summary>
        private T Run<T>(DbCommand command, Func<IDbCommand, T> action)
        {
            IDbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = command.CommandText;
            cmd.CommandType = command.CommandType;
            foreach (Parameter parameter in command.Parameters)
                cmd.Parameters.Add(ToIDbDataParameter(parameter, cmd));
            bool opened = Connection.State == ConnectionState.Closed;
            if (opened)
                Connection.Open();
            try
            {
                T result = action(cmd);
                for (int i = 0; i < command.Parameters.Count; i++)
                {
                    if (command.Parameters[i].Direction != ParameterDirection.Input)
                        command.Parameters[i].Value = ((IDataParameter)cmd.Parameters[i]).Value;
                }
                return result;
            }
            finally
            {
                if (opened)
                    Connection.Close();
            }
        }
    }
}
