using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using recherchedb;
using Xunit;

namespace tests {
    // Runs Database against the SQL Server stand-in, started once on the example's schema and on
    // the port of the connection string that App.config names. Each test adds classes of its own.
    public class DatabaseTests {
        /// <summary>
        /// Holds the name of a connection string, not the string itself; the next field looks the
        /// string up by this name.
        /// </summary>
        private static readonly string connectionName = ConfigurationManager.AppSettings["ConnectionString"];
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
        private static readonly DateTime start = new DateTime(2026, 9, 1, 10, 30, 15);

        static DatabaseTests() {
            string source = new SqlConnectionStringBuilder(connectionString).DataSource;
            // DataSource is read as host,port. The text after the first comma is parsed as the
            // port, so a data source without a comma throws here.
            stubs.SqlServer.start(Path.Combine(AppContext.BaseDirectory, "schema.sql"), int.Parse(source.Split(',')[1]));
        }

        private static void add(Database db, string name, object value) {
            db.queryParameters.Add(new SqlParameter(name, value));
        }

        private static string addClass(Database db) {
            // A GUID name never repeats, so the class can be found by name among rows left by
            // other tests.
            string name = Guid.NewGuid().ToString();
            add(db, "@name", name);
            add(db, "@hours", 20);
            add(db, "@startDate", start);
            Assert.Equal(1, db.runInsert("addClass"));
            return name;
        }

        private static DataRow findClass(Database db, string name) {
            // The name goes into a DataTable filter inside quotes, and GUID names contain none.
            // Null comes back unless exactly one row matches.
            DataRow[] rows = db.runSelect("listClasses", false).Select("name = '" + name + "'");
            return rows.Length == 1 ? rows[0] : null;
        }

        [Fact]
        public void defaultConstructorConnectsThroughTheAppSetting() {
            // runScalar returns object. With TypeCode.Int32 the test expects a boxed int, hence
            // the cast.
            Assert.True((int)new Database().runScalar("countClasses", false, TypeCode.Int32) >= 0);
        }

        [Fact]
        public void connectionNameConnectsOrThrows() {
            addClass(new Database(connectionName));
            // xUnit's Assert.Throws matches the exact type, so this test needs a plain Exception,
            // not a subclass.
            Exception e = Assert.Throws<Exception>(() => new Database("noSuchConnection"));
            Assert.Equal("A connection string with that name could not be found in web.config", e.Message);
        }

        [Fact]
        public void literalConnectionStringConnects() {
            Assert.True((int)new Database(connectionString, true).runScalar("countClasses", false, TypeCode.Int32) >= 0);
        }

        [Fact]
        public void runScalarConvertsTheValueOrGivesMinusOne() {
            Database db = new Database();
            int before = (int)db.runScalar("countClasses", false, TypeCode.Int32);
            string name = addClass(db);
            Assert.Equal(before + 1, db.runScalar("countClasses", false, TypeCode.Int32));
            object id = findClass(db, name)["id"];
            add(db, "@id", id);
            Assert.Equal(name, db.runScalar("getClassName", true, TypeCode.String));
            add(db, "@id", id);
            Assert.Equal(start, db.runScalar("getClassStart", true, TypeCode.DateTime));
            // Asking for Boolean is expected to give -1 instead of a converted value.
            Assert.Equal(-1, db.runScalar("countClasses", false, TypeCode.Boolean));
            Assert.Throws<SqlException>(() => db.runScalar("noSuchProcedure", false, TypeCode.Int32));
            // The failed call above is expected to have cleared the list, so getClassName runs
            // without @id and must throw a plain Exception rather than a SqlException.
            Assert.Throws<Exception>(() => db.runScalar("getClassName", true, TypeCode.String));
        }

        [Fact]
        public void runSelectFillsResultsTableOrThrows() {
            Database db = new Database();
            string first = addClass(db), second = addClass(db);
            DataTable table = db.runSelect("listClasses", false);
            Assert.Same(table, db.resultsTable);
            Assert.Equal(table.Rows.Count, db.getResultTableSize());
            // Exactly the two classes added here should match, each with the 20 hours that
            // addClass gives.
            Assert.Equal(2, table.Select("name IN ('" + first + "', '" + second + "') AND hours = 20").Length);
            Assert.Throws<SqlException>(() => db.runSelect("noSuchProcedure", false));
        }

        [Fact]
        public void runInsertCountsRowsOrFails() {
            Database db = new Database();
            Assert.Equal(20, findClass(db, addClass(db))["hours"]);
            add(db, "@name", "no hours nor start date");
            // With only @name queued, the call reaches the procedure and fails there as a
            // SqlException. The next call has nothing queued and gets the plain Exception.
            Assert.Throws<SqlException>(() => db.runInsert("addClass"));
            Exception e = Assert.Throws<Exception>(() => db.runInsert("addClass"));
            Assert.Equal("Query is missing required parameters!", e.Message);
        }

        [Fact]
        public void runUpdateCountsRowsOrGivesZero() {
            Database db = new Database();
            string name = addClass(db);
            add(db, "@name", name);
            add(db, "@hours", 45);
            Assert.Equal(1, db.runUpdate("setClassHours"));
            Assert.Equal(45, findClass(db, name)["hours"]);
            add(db, "@name", "no such class");
            add(db, "@hours", 45);
            // An unknown name updates no row, so the result is 0 rather than an exception.
            Assert.Equal(0, db.runUpdate("setClassHours"));
            add(db, "@name", name);
            // Without @hours the procedure fails. That failure is expected to drop @name as well,
            // so the following call runs with no parameters.
            Assert.Throws<SqlException>(() => db.runUpdate("setClassHours"));
            Assert.Throws<Exception>(() => db.runUpdate("setClassHours"));
        }

        [Fact]
        public void runDeleteCountsRowsOrThrows() {
            Database db = new Database();
            string name = addClass(db);
            add(db, "@name", name);
            Assert.Equal(1, db.runDelete("deleteClass"));
            Assert.Null(findClass(db, name));
            add(db, "@name", name);
            // The @name queued above goes with this failing call, which leaves deleteClass with
            // none.
            Assert.Throws<SqlException>(() => db.runDelete("noSuchProcedure"));
            Assert.Throws<Exception>(() => db.runDelete("deleteClass"));
        }

        [Fact]
        public void everyCallClosesTheConnectionAndResetsParameters() {
            Database db = new Database();
            addClass(db);
            Assert.Equal(0, db.getParamCount());
            add(db, "@id", 1);
            // A failing select is the harder case: parameters and connection must still be reset
            // after the exception.
            Assert.Throws<SqlException>(() => db.runSelect("noSuchProcedure", true));
            Assert.Equal(0, db.getParamCount());
            Assert.Equal(ConnectionState.Closed, db.getConnectionState());
            Assert.False(db.isConnected());
        }
    }
}
