/*
 * Runs AlbeVik once from the command line. It points the client at the given host and port and
 * logs in with the given user and password. It then creates a cities table, inserts three rows,
 * reads the table back with AS_GetRecords and prints the server's date.
 */
using System;
using EvdeRa;

namespace Example
{
    /// <summary>
    /// Plays the desktop client's part: logs in through AlbeVik, writes a few rows, reads them back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// dotnet run --project example -- &lt;host&gt; &lt;port&gt; &lt;user&gt; &lt;password&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            using (AlbeVik albeVik = new AlbeVik())
            {
                albeVik.Set_Appserver(args[0], args[1]);
                object dataOut;
                string error;
                int code = albeVik.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: {0} {1}", code, error);
                // A nonzero code ends the run here, after the error text has been printed.
                if (code != 0)
                {
                    return;
                }

                albeVik.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS cities (id INTEGER, name TEXT)" }, out dataOut, out error);
                string[] names = new string[] { "Bogota", "Medellin", "Cali" };
                for (int i = 0; i < names.Length; i++)
                {
                    // The SQL text is the first item and the values after it fill ?1 and ?2, so
                    // the ids run 1, 2, 3.
                    albeVik.EjecutarSQL(new object[] { "INSERT INTO cities VALUES (?1, ?2)", i + 1, names[i] }, out dataOut, out error);
                }

                int recsOut;
                object parameters = DBNull.Value;
                object ownerData = "";
                // -1 asks for every row and the empty CommandText leaves the query to the
                // provider. parameters and ownerData are passed by ref, so the call may hand back
                // new values.
                object[] rows = (object[])albeVik.AS_GetRecords("cities", -1, out recsOut, 0, "", ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: {0} rows", recsOut);
                // Each row comes back as an object array in column order.
                foreach (object[] row in rows)
                {
                    Console.WriteLine("  {0} {1}", row[0], row[1]);
                }
                Console.WriteLine("BuscarFechaServidor: {0}", albeVik.BuscarFechaServidor());
            }
        }
    }
}
