using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace recherchedb {
    /// <summary>
    /// Wraps one SqlConnection and runs stored procedures on it. Each run method opens the
    /// connection, runs the command, then closes it and resets queryParameters, so callers must add
    /// parameters again before every call.
    /// </summary>
    public class Database {
        private SqlConnection connection;

        public DataTable resultsTable;
        public List<SqlParameter> queryParameters;

        public Database() {
            // The app setting named ConnectionString holds the name of the connection string
            // entry, not the connection string itself.
            connection = new SqlConnection(ConfigurationManager.ConnectionStrings[ConfigurationManager.AppSettings["ConnectionString"].ToString()].ToString());
            resultsTable = new DataTable();
            queryParameters = new List<SqlParameter>();
        }

        /// <summary>
        /// Loads the connection string entry with the given name. Any failure while constructing is
        /// rethrown as a general Exception with its own message.
        /// </summary>
        public Database(string connectionName) {
            try {
                connection = new SqlConnection(ConfigurationManager.ConnectionStrings[connectionName].ToString());
                resultsTable = new DataTable();
                queryParameters = new List<SqlParameter>();
            } catch {
                throw new Exception("A connection string with that name could not be found in web.config");
            }
        }

        /// <summary>
        /// Takes a literal connection string. The bool only selects this overload and is never
        /// read.
        /// </summary>
        public Database(string connectionString, bool manual) {
            connection = new SqlConnection(connectionString);
            resultsTable = new DataTable();
            queryParameters = new List<SqlParameter>();
        }

        // RUN SCALAR - Run a sql query that returns a single value (i.e. select max(id) from table)
        public object runScalar(string commandName, bool hasParameters, TypeCode returnType) {
            // A call that says it has parameters must have at least one queued. A call that says
            // it has none runs even when some are queued, but they are not attached.
            if ((hasParameters && queryParameters.Count > 0) || hasParameters == false) {
                SqlCommand myCommand = new SqlCommand(commandName, connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                // if there are parameters, add them to the command
                if (queryParameters != null & hasParameters) {
                    foreach (SqlParameter queryParameter in queryParameters) {
                        myCommand.Parameters.Add(queryParameter);
                    }
                }

                try {
                    connection.Open();

                    // Only Int32, String and DateTime are converted. Any other TypeCode gives -1,
                    // so -1 cannot be told apart from a real result of -1. Failures are rethrown.
                    if (returnType == TypeCode.Int32)
                        return (int)myCommand.ExecuteScalar();
                    else if (returnType == TypeCode.String)
                        return myCommand.ExecuteScalar().ToString();
                    else if (returnType == TypeCode.DateTime)
                        return Convert.ToDateTime(myCommand.ExecuteScalar());
                    else
                        return -1;

                } catch {
                    throw;
                } finally {
                    connection.Close();
                    // Runs whether the command succeeded or failed, so queued parameters never
                    // carry over to the next call.
                    cleanUp(); // clean up afterwards in case we have any other queries to run in the future
                }
            } else
                throw new Exception("You attempted to execute a select query with an incorrect number of required parameters. If the query doesn't need parameters, set hasParameters to false in method call.");

        }

        /// <summary>
        /// Fills a new DataTable and also stores it in resultsTable. Any failure is rethrown and
        /// leaves resultsTable null.
        /// </summary>
        public DataTable runSelect(string commandName, bool hasParameters) {
            if ((hasParameters && queryParameters.Count > 0) || hasParameters == false) {
                SqlCommand myCommand = new SqlCommand(commandName, connection);
                myCommand.CommandType = CommandType.StoredProcedure;
                // The value is in seconds, so a long select may run for up to 10 minutes before it
                // times out.
                myCommand.CommandTimeout = 600;

                // if there are parameters, add them to the command
                if (queryParameters != null & hasParameters) {
                    foreach (SqlParameter queryParameter in queryParameters) {
                        myCommand.Parameters.Add(queryParameter);
                    }
                }

                try {
                    SqlDataAdapter dataAdapter = new SqlDataAdapter();
                    dataAdapter.SelectCommand = myCommand;
                    resultsTable = new DataTable();
                    connection.Open();
                    dataAdapter.Fill(resultsTable);
                    return resultsTable;
                } catch (SqlException) {
                    resultsTable = null;
                    throw;
                } catch (Exception) {
                    resultsTable = null;
                    throw;
                } finally {
                    connection.Close();
                    cleanUp(); // clean up afterwards in case we have any other queries to run in the future
                }
            } else
                throw new Exception("You attempted to execute a select query with an incorrect number of required parameters. If the query doesn't need parameters, set hasParameters to false in method call.");
        }

        /// <summary>
        /// Requires at least one queued parameter. Returns the affected row count and rethrows any
        /// failure.
        /// </summary>
        public int runInsert(string commandName) {
            if (getParamCount() > 0) {
                SqlCommand myCommand = new SqlCommand(commandName, connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                if (queryParameters != null) {
                    foreach (SqlParameter param in queryParameters) {
                        myCommand.Parameters.Add(param);
                    }
                }

                try {
                    connection.Open();
                    int affectedRows = myCommand.ExecuteNonQuery();
                    return affectedRows;
                } catch (SqlException) {
                    throw;
                } catch (Exception) {
                    throw;
                } finally {
                    connection.Close();
                    cleanUp(); // clean up afterwards in case we have any other queries to run in the future
                }
            } else
                throw new Exception("Query is missing required parameters!");

        }

        /// <summary>
        /// Same as runInsert.
        /// </summary>
        public int runUpdate(string commandName) {
            if (getParamCount() > 0) {
                SqlCommand myCommand = new SqlCommand(commandName, connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                foreach (SqlParameter param in queryParameters) {
                    myCommand.Parameters.Add(param);
                }

                try {
                    connection.Open();
                    int affectedRows = myCommand.ExecuteNonQuery();
                    return affectedRows;
                } catch (SqlException) {
                    throw;
                } catch (Exception) {
                    throw;
                } finally {
                    connection.Close();
                    cleanUp(); // clean up afterwards in case we have any other queries to run in the future
                }
            } else
                throw new Exception("Query is missing required parameters!");

        }

        /// <summary>
        /// Same as runUpdate.
        /// </summary>
        public int runDelete(string commandName) {
            if (getParamCount() > 0) {
                SqlCommand myCommand = new SqlCommand(commandName, connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                // if there are parameters, add them to the command
                if (queryParameters != null) {
                    foreach (SqlParameter param in queryParameters) {
                        myCommand.Parameters.Add(param);
                    }
                } else {
                    // This branch is never reached, because the count check above returns -1 when
                    // the list is null and so fails first.
                    throw new Exception("");
                }

                try {
                    connection.Open();
                    int affectedRows = myCommand.ExecuteNonQuery();
                    return affectedRows;
                } catch (SqlException) {
                    throw;
                } catch (Exception) {
                    throw;
                } finally {
                    connection.Close();
                    cleanUp(); // clean up afterwards in case we have any other queries to run in the future
                }
            } else
                throw new Exception("Query is missing required parameters!");
        }

        public ConnectionState getConnectionState() {
            return connection.State;
        }

        public bool isConnected() {
            if (getConnectionState() == ConnectionState.Open)
                return true;
            else
                return false;
        }

        // STATUS METHODS - Database Info

        public int getResultTableSize() {
            // Returns -1 when there is no table, so it can be told apart from an empty result with
            // 0 rows.
            return resultsTable != null ? resultsTable.Rows.Count : -1;
        }


        public int getParamCount() {
            return queryParameters != null ? queryParameters.Count : -1;
        }


        private void cleanUp() {
            // Builds a new list instead of clearing the old one, so a list reference a caller kept
            // from earlier no longer belongs to this object.
            queryParameters = new List<SqlParameter>();
        }
    }
}
