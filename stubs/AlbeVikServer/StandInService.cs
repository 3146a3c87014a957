// Stand-in for the application server's service, not the real one: it answers each operation of
// IAlbeVikWCF from its input and from an in-memory SQLite database, where a provider is a table.
using System;
using System.Collections.Generic;
using EvdeRa.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AlbeVikServer
{
    /// <summary>
    /// One session's service; the database is shared by all sessions and each use of it is locked.
    /// </summary>
    public class StandInService : IAlbeVikWCF
    {
        private readonly SqliteConnection database;

        /// <summary>
        /// Starts a session, not yet logged in, on the shared database.
        /// </summary>
        public StandInService(SqliteConnection database, int number)
        {
            this.database = database;
            Number = number;
        }

        /// <summary>
        /// The session's number, counted by the server.
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// Whether ProgramLogin has succeeded in this session.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// The program code last given to ActualizarSalidas.
        /// </summary>
        public string ProgramCode { get; private set; }

        /// <summary>
        /// The company last given to AsignaEmpresa.
        /// </summary>
        public object Company { get; private set; }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            foreach (object row in (object[])Delta)
            {
                object[] values = (object[])row;
                string[] marks = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    marks[i] = "?" + (i + 1);
                }
                try
                {
                    Read("INSERT INTO " + Quote(ProviderName) + " VALUES (" + string.Join(", ", marks) + ")", values, 0, -1);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quote(ProviderName) : CommandText;
            object[] rows = Read(sql, Params, 0, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            List<string> names = new List<string>();
            foreach (object[] row in Read("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null, 0, -1))
            {
                names.Add((string)row[0]);
            }
            return string.Join(",", names);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            lock (database)
            {
                using (SqliteCommand command = Command("SELECT * FROM " + Quote(ProviderName) + " LIMIT 0", null, 0))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    object[] names = new object[reader.FieldCount];
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = reader.GetName(i);
                    }
                    return names;
                }
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object owner = null;
            string key = (string)((object[])AS_GetParams(ProviderName, ref owner))[0];
            return Read("SELECT * FROM " + Quote(ProviderName) + " WHERE " + Quote(key) + " = ?1", (object[])Row, 0, -1);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Read(CommandText, Params as object[], 0, -1);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length < 2
                || string.IsNullOrEmpty(Convert.ToString(pDataIN[0])) || string.IsNullOrEmpty(Convert.ToString(pDataIN[1])))
            {
                pStError = "A user and a password are required";
                return 1;
            }
            pStError = "";
            pDataOUT = new object[] { pDataIN[0], Number };
            LoggedIn = true;
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ProgramCode = pStCodProg;
            Console.WriteLine("session {0}: exits of program {1} updated", Number, pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                pDataOUT[i] = pArrPrograma[i] + ".exe" + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Read((string)pDataIN[0], pDataIN, 1, -1);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }

        /// <summary>
        /// Runs sql with values[first..] as its parameters ?1, ?2, ... and returns at most count rows
        /// (all when count is -1), each an object[].
        /// </summary>
        private object[] Read(string sql, object[] values, int first, int count)
        {
            List<object> rows = new List<object>();
            lock (database)
            {
                using (SqliteCommand command = Command(sql, values, first))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while ((count == -1 || rows.Count < count) && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows.ToArray();
        }

        private SqliteCommand Command(string sql, object[] values, int first)
        {
            SqliteCommand command = database.CreateCommand();
            command.CommandText = sql;
            for (int i = first; values != null && i < values.Length; i++)
            {
                command.Parameters.AddWithValue("?" + (i - first + 1), values[i] ?? DBNull.Value);
            }
            return command;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
