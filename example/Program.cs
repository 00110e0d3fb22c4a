/*
 * Exercises each Database job in turn on the class table: three inserts, a select whose rows are
 * printed, three scalar reads typed by TypeCode, an update, a delete, and last an insert with
 * nothing queued that is expected to fail. Parameters go into db.queryParameters right before the
 * call that uses them. DatabaseTests expects every call to leave that list empty, so no parameter
 * carries over from one call to the next.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using recherchedb;

namespace example {
    // Plays the caller: runs each Database job on the class hours schema (schema.sql) through the
    // connection that App.config names.
    public static class Program {
        public static void Main() {
            Database db = new Database();
            string[] names = { "Algebra", "Biology", "Chemistry" };
            for (int i = 0; i < names.Length; i++) {
                db.queryParameters.Add(new SqlParameter("@name", names[i]));
                // Hours run 30, 40 and 50 for the three names, and the start dates fall a week
                // apart.
                db.queryParameters.Add(new SqlParameter("@hours", 30 + 10 * i));
                db.queryParameters.Add(new SqlParameter("@startDate", new DateTime(2026, 9, 1 + 7 * i)));
                Console.WriteLine("runInsert " + names[i] + ": " + db.runInsert("addClass") + " row(s)");
            }

            DataTable classes = db.runSelect("listClasses", false);
            Console.WriteLine("runSelect listClasses: " + db.getResultTableSize() + " row(s)");
            foreach (DataRow row in classes.Rows)
                Console.WriteLine("  " + row["id"] + " " + row["name"] + ", " + row["hours"] + " hours, from " + row["startDate"]);

            Console.WriteLine("runScalar countClasses (Int32): " + db.runScalar("countClasses", false, TypeCode.Int32));
            // The id of the last listed row feeds both getClassName and getClassStart.
            object id = classes.Rows[classes.Rows.Count - 1]["id"];
            db.queryParameters.Add(new SqlParameter("@id", id));
            Console.WriteLine("runScalar getClassName " + id + " (String): " + db.runScalar("getClassName", true, TypeCode.String));
            // @id is queued again because the getClassName call is expected to have cleared the
            // list.
            db.queryParameters.Add(new SqlParameter("@id", id));
            DateTime start = (DateTime)db.runScalar("getClassStart", true, TypeCode.DateTime);
            Console.WriteLine("runScalar getClassStart " + id + " (DateTime): " + start.ToString("yyyy-MM-dd"));

            db.queryParameters.Add(new SqlParameter("@name", "Biology"));
            db.queryParameters.Add(new SqlParameter("@hours", 45));
            // Biology's hours go from 40 to 45.
            Console.WriteLine("runUpdate setClassHours Biology: " + db.runUpdate("setClassHours") + " row(s)");
            db.queryParameters.Add(new SqlParameter("@name", "Algebra"));
            Console.WriteLine("runDelete deleteClass Algebra: " + db.runDelete("deleteClass") + " row(s)");
            Console.WriteLine("getParamCount: " + db.getParamCount() + ", isConnected: " + db.isConnected());

            try {
                // Nothing is queued for this call, so the insert is expected to throw.
                // DatabaseTests checks this case and expects the message about missing required
                // parameters.
                db.runInsert("addClass");
            } catch (Exception e) {
                Console.WriteLine("runInsert with no parameter: " + e.Message);
            }
        }
    }
}
