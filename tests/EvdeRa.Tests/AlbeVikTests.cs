using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AlbeVikServer;
using Xunit;

namespace EvdeRa.Tests
{
    /// <summary>
    /// Drives AlbeVik as the desktop client does, against the stand-in server on a free loopback port.
    /// </summary>
    public class AlbeVikTests : IDisposable
    {
        private const string NotLoggedIn = "The session is not logged in";
        /// <summary>
        /// Port 0 lets the listener pick a free port. The field is not readonly because Restart
        /// replaces the server.
        /// </summary>
        private StandInServer server = new StandInServer(0);
        private readonly AlbeVik albeVik = new AlbeVik();
        /// <summary>
        /// Passed by ref to the AS_ calls; AsGetProviderNamesAndParams checks that it comes back
        /// unchanged.
        /// </summary>
        private object ownerData = "owner";

        public AlbeVikTests()
        {
            server.Start();
            // Port reads the listener's local endpoint, so with port 0 it gives the chosen port
            // only after Start.
            albeVik.Set_Appserver("localhost", server.Port.ToString());
        }

        public void Dispose()
        {
            albeVik.Dispose();
            server.Stop();
        }

        [Fact]
        public void SetAppserverConnectsAndACallBeforeItIsAComException()
        {
            AlbeVik unconnected = new AlbeVik();
            // This instance never had Set_Appserver called, so the call is expected to fail with a
            // COMException whose message starts with the NullReferenceException type name. Login
            // then shows that the connected fixture instance works.
            COMException ex = Assert.Throws<COMException>(() => unconnected.GenerarRMT(new object[] { 1 }));
            Assert.StartsWith("System.NullReferenceException", ex.Message);

            Login();
        }

        [Fact]
        public void ProgramLoginReturnsTheServersAnswer()
        {
            object dataOut;
            string error;
            Assert.Equal(0, albeVik.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error));
            Assert.Equal("ana", ((object[])dataOut)[0]);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProgramLoginRefusedOrWithNoServer()
        {
            object dataOut;
            string error;
            Assert.Equal(1, albeVik.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal("A user and a password are required", error);

            StandInServer stopped = new StandInServer(0);
            stopped.Start();
            stopped.Stop();
            AlbeVik unreachable = new AlbeVik();
            unreachable.Set_Appserver("localhost", stopped.Port.ToString());
            // Nothing listens on the stopped server's port. The test expects code 0, dataOut 0 and
            // a connection error text rather than an exception.
            Assert.Equal(0, unreachable.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.Contains("Could not connect", error);
        }

        [Fact]
        public void AsGetRecordsNormalisesParams()
        {
            Login();
            // DBNull.Value is expected to reach the server as a one-item array holding an empty
            // string, a scalar as a one-item array, and an array unchanged. SQLite gives integers
            // back as long, hence 5L.
            Assert.Equal(new object[] { new object[] { "" } }, Records("SELECT ?1", DBNull.Value));
            Assert.Equal(new object[] { new object[] { 5L } }, Records("SELECT ?1", 5));
            Assert.Equal(new object[] { new object[] { 1L, 2L } }, Records("SELECT ?1, ?2", new object[] { 1, 2 }));
        }

        [Fact]
        public void AsApplyUpdatesReturnsDbNullOrTheErrors()
        {
            Login();
            Sql("CREATE TABLE t (id INTEGER, name TEXT)");
            int errors;
            Assert.Equal(DBNull.Value, albeVik.AS_ApplyUpdates("t", new object[] { new object[] { 1, "one" } }, 0, out errors, ref ownerData));
            Assert.Equal(0, errors);
            object failed = albeVik.AS_ApplyUpdates("t", new object[] { new object[] { 2 } }, 0, out errors, ref ownerData);
            Assert.Equal(1, errors);
            Assert.Single((object[])failed);
            Assert.Equal(new object[] { new object[] { 1L, "one" } }, Sql("SELECT * FROM t"));
        }

        [Fact]
        public void AsGetProviderNamesAndParams()
        {
            Login();
            Sql("CREATE TABLE t (id INTEGER, name TEXT)");
            Assert.Equal("t", albeVik.AS_GetProviderNames());
            Assert.Equal(new object[] { "id", "name" }, albeVik.AS_GetParams("t", ref ownerData));
            Assert.Equal("owner", ownerData);
        }

        [Fact]
        public void AsRowRequestReturnsTheRow()
        {
            Login();
            Sql("CREATE TABLE t (id INTEGER, name TEXT)");
            Sql("INSERT INTO t VALUES (1, 'one'), (2, 'two')");
            Assert.Equal(new object[] { new object[] { 2L, "two" } }, albeVik.AS_RowRequest("t", new object[] { 2 }, 0, ref ownerData));
        }

        [Fact]
        public void AsDataRequestMapsDbNull()
        {
            Login();
            Assert.Equal(new object[] { "" }, albeVik.AS_DataRequest("t", DBNull.Value));
            Assert.Equal(new object[] { 1, "a" }, albeVik.AS_DataRequest("t", new object[] { 1, "a" }));
        }

        [Fact]
        public void AScalarWhereAnArrayIsDueIsAComException()
        {
            Login();
            object dataOut;
            // A scalar where the contract takes object[] is expected to fail with an
            // InvalidCastException, which reaches the caller as a COMException.
            COMException data = Assert.Throws<COMException>(() => albeVik.AS_DataRequest("t", 5));
            COMException generic = Assert.Throws<COMException>(() => albeVik.Generic(5, out dataOut));
            Assert.StartsWith("System.InvalidCastException", data.Message);
            Assert.StartsWith("System.InvalidCastException", generic.Message);
        }

        [Fact]
        public void AsExecuteRunsTheCommand()
        {
            Login();
            Sql("CREATE TABLE t (id INTEGER, name TEXT)");
            object parameters = new object[] { 1, "one" };
            albeVik.AS_Execute("t", "INSERT INTO t VALUES (?1, ?2)", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L, "one" } }, Sql("SELECT * FROM t"));
        }

        [Fact]
        public void GenericMapsDbNull()
        {
            Login();
            object dataOut;
            Assert.Equal(1, albeVik.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
            Assert.Equal(2, albeVik.Generic(new object[] { 1, "a" }, out dataOut));
            Assert.Equal(new object[] { 1, "a" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorReturnsTheServersDate()
        {
            Login();
            DateTime date = albeVik.BuscarFechaServidor();
            Assert.InRange(date, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasReachesTheServer()
        {
            COMException ex = Assert.Throws<COMException>(() => albeVik.ActualizarSalidas("P1"));
            Assert.Equal(NotLoggedIn, ex.Message);
            Login();
            albeVik.ActualizarSalidas("P1");
        }

        [Fact]
        public void BuscarPathProgramaArregloReturnsThePaths()
        {
            Login();
            object paths;
            albeVik.BuscarPathProgramaArreglo(new object[] { "A", "B" }, "-x", "1", "ana", out paths);
            Assert.Equal(new object[] { "A.exe -x", "B.exe -x" }, paths);
        }

        [Fact]
        public void GenerarRmtReturnsTheServersCount()
        {
            Login();
            Assert.Equal(3, albeVik.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AsignaEmpresaReachesTheServer()
        {
            COMException ex = Assert.Throws<COMException>(() => albeVik.AsignaEmpresa(new object[] { "E1" }));
            Assert.Equal(NotLoggedIn, ex.Message);
            Login();
            albeVik.AsignaEmpresa(new object[] { "E1" });
        }

        [Fact]
        public void EjecutarSqlReturnsRowsOrTheError()
        {
            Login();
            Sql("CREATE TABLE t (id INTEGER, name TEXT)");
            Sql("INSERT INTO t VALUES (?1, ?2)", 1, "one");
            Assert.Equal(new object[] { new object[] { 1L, "one" } }, Sql("SELECT * FROM t WHERE id = ?1", 1));

            object dataOut;
            string error;
            // The SQLite error is expected back in error with code 1, not as an exception.
            Assert.Equal(1, albeVik.EjecutarSQL(new object[] { "SELECT * FROM missing" }, out dataOut, out error));
            Assert.Contains("no such table", error);
        }

        [Fact]
        public void ADroppedSessionIsRebuiltAndLoggedInAgain()
        {
            Login();
            // Restart drops the session, yet the next call is expected to succeed, so AlbeVik must
            // rebuild the session and log in again.
            Restart();
            Assert.Equal(new object[] { new object[] { 7L } }, Records("SELECT ?1", 7));

            Restart();
            object parameters = new object[] { 1 };
            // Unlike AS_GetRecords above, AS_Execute is expected to throw after a restart.
            Assert.Throws<COMException>(() => albeVik.AS_Execute("", "SELECT ?1", ref parameters, ref ownerData));

            object dataOut;
            string error;
            albeVik.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error);
            Restart();
            COMException ex = Assert.Throws<COMException>(() => albeVik.AS_GetProviderNames());
            Assert.Equal("A user and a password are required", ex.Message);
        }

        [Fact]
        public void AnUpdateOrSqlWhoseReplyTimesOutIsNotSentAgain()
        {
            Login();
            // big holds 1 to 4000, so the trigger's self-join scans 16,000,000 pairs. Each insert
            // into t therefore runs far longer than the 100 ms timeout set below.
            Sql("CREATE TABLE big AS WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c LIMIT 4000) SELECT x FROM c");
            Sql("CREATE TABLE t (id INTEGER)");
            Sql("CREATE TRIGGER slow AFTER INSERT ON t BEGIN SELECT count(*) FROM big a, big b WHERE a.x + b.x < 0; END");
            // Reflection reads AlbeVik's private com field and casts it to IContextChannel to
            // shorten its OperationTimeout.
            FieldInfo com = typeof(AlbeVik).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            ((IContextChannel)com.GetValue(albeVik)).OperationTimeout = TimeSpan.FromMilliseconds(100);
            int errors;
            Assert.Throws<COMException>(() => albeVik.AS_ApplyUpdates("t", new object[] { new object[] { 1 } }, 0, out errors, ref ownerData));
            // The timed-out insert still ran once on the server; exactly one row shows that
            // AlbeVik did not send it again.
            Assert.Equal(new object[] { new object[] { 1L } }, Sql("SELECT id FROM t"));

            ((IContextChannel)com.GetValue(albeVik)).OperationTimeout = TimeSpan.FromMilliseconds(100);
            object dataOut;
            string error;
            Assert.Throws<COMException>(() => albeVik.EjecutarSQL(new object[] { "INSERT INTO t VALUES (2)" }, out dataOut, out error));
            // After the second timeout, rows 1 and 2 each appear exactly once.
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, Sql("SELECT id FROM t ORDER BY id"));
        }

        [Fact]
        public void DisposeClosesOrAbortsTheChannel()
        {
            Login();
            albeVik.Dispose();
            // After Dispose, a call is expected to fail with a message that starts with the
            // ObjectDisposedException type name.
            COMException ex = Assert.Throws<COMException>(() => albeVik.GenerarRMT(new object[] { 1 }));
            Assert.StartsWith("System.ObjectDisposedException", ex.Message);

            AlbeVik dropped = new AlbeVik();
            dropped.Set_Appserver("localhost", server.Port.ToString());
            object dataOut;
            string error;
            dropped.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error);
            server.Stop();
            // With the server stopped under a logged-in instance, both calls are expected to
            // throw. The Dispose that follows must not throw, or the test fails.
            Assert.Throws<COMException>(() => dropped.GenerarRMT(new object[] { 1 }));
            Assert.Throws<COMException>(() => dropped.GenerarRMT(new object[] { 1 }));
            dropped.Dispose();
        }

        private void Login()
        {
            object dataOut;
            string error;
            Assert.Equal(0, albeVik.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error));
        }

        private void Restart()
        {
            int port = server.Port;
            server.Stop();
            // The new server reuses the port, so AlbeVik's address stays valid. Start opens a
            // fresh in-memory database, so earlier tables are gone and new sessions start logged
            // out.
            server = new StandInServer(port);
            server.Start();
        }

        private object[] Sql(string sql, params object[] values)
        {
            object[] dataIn = new object[values.Length + 1];
            dataIn[0] = sql;
            values.CopyTo(dataIn, 1);
            object dataOut;
            string error;
            // Asserting code 0 here makes a SQL error fail the test at once instead of returning
            // null rows.
            Assert.Equal(0, albeVik.EjecutarSQL(dataIn, out dataOut, out error));
            return (object[])dataOut;
        }

        private object[] Records(string commandText, object parameters)
        {
            int recsOut;
            object[] rows = (object[])albeVik.AS_GetRecords("", -1, out recsOut, 0, commandText, ref parameters, ref ownerData);
            // Each call is expected to hand parameters back as an empty string and to set RecsOut
            // to the row count.
            Assert.Equal("", parameters);
            Assert.Equal(rows.Length, recsOut);
            return rows;
        }
    }
}
