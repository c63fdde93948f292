/*
 * Runs KNmParme end to end against the AppServer over loopback net.tcp. ServerFixture picks a free
 * port and starts one Server that every test in KNmParmeTests shares, so they all use the same
 * in-memory SQLite database. Tables such as CLIENTES and SALIDAS are therefore visible across
 * tests. All tests but one log in a fresh client before calling, and each assertion checks a value
 * after its round trip through the session. LostSessionReconnectsOrReportsExpiry starts its own
 * server with a one-second idle timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using AppServer;
using KNmParmeBD;
using Xunit;

public class ServerFixture : IDisposable
{
    /// <summary>
    /// Initialised before the constructor body runs, so the constructor can start the server on
    /// this port.
    /// </summary>
    public readonly string Port = FreePort().ToString();
    private readonly Server server;

    public ServerFixture()
    {
        server = new Server(int.Parse(Port));
        server.Start();
    }

    /// <summary>
    /// Binding port 0 lets the operating system choose a free port. The listener is stopped before
    /// returning so the Server can bind that port.
    /// </summary>
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Stopping the listener ends the server's accept loop through its SocketException, and the
        // shared database is closed.
        server.Stop();
    }
}

public class KNmParmeTests : IClassFixture<ServerFixture>
{
    private readonly string port;
    private object owner;
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with DBNull.Value. Calls that pass
    /// this field by ref overwrite it with an empty string, so later calls in the same test send an
    /// empty string.
    /// </summary>
    private object noParams = DBNull.Value;

    public KNmParmeTests(ServerFixture fixture)
    {
        port = fixture.Port;
    }

    private static KNmParme Login(string port)
    {
        KNmParme client = new KNmParme();
        client.Set_Appserver("localhost", port);
        // The service answers 0 and echoes the user name as a one-element array.
        Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out object user, out string error));
        Assert.Equal(new object[] { "ana" }, user);
        return client;
    }

    [Fact]
    public void LoginAndServerDate()
    {
        KNmParme client = Login(port);
        Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

        KNmParme refused = new KNmParme();
        refused.Set_Appserver("localhost", port);
        // An empty password is refused before any session state is set.
        Assert.Equal(1, refused.ProgramLogin(new object[] { "ana", "" }, out _, out string error));
        Assert.Equal("Usuario y clave son obligatorios", error);

        KNmParme unreachable = new KNmParme();
        unreachable.Set_Appserver("localhost", ServerFixture.FreePort().ToString());
        // Nothing listens on the fresh port, so login is expected to fail with an error naming the
        // host.
        Assert.Equal(1, unreachable.ProgramLogin(new object[] { "ana", "clave" }, out _, out error));
        Assert.Contains("localhost", error);
    }

    [Fact]
    public void CallBeforeLoginRaisesTheServerFault()
    {
        KNmParme client = new KNmParme();
        client.Set_Appserver("localhost", port);
        // The service's login check raises a FaultException, which is expected to surface here as
        // a COMException carrying the same message.
        Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => client.BuscarFechaServidor()).Message);
    }

    [Fact]
    public void ProviderData()
    {
        KNmParme client = Login(port);
        object[] rows = { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } };
        // Two rows of two values create table CLIENTES with columns C1 and C2. No failed rows
        // gives a null result, which is expected as DBNull.Value.
        Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("CLIENTES", rows, 0, out int errors, ref owner));
        Assert.Equal(0, errors);
        Assert.Equal(rows, client.AS_GetRecords("CLIENTES", -1, out int count, 0, null, ref noParams, ref owner));
        Assert.Equal("", noParams);
        object minimum = 1L;
        // With minimum 1 both rows match, and a Count of 1 keeps only the first, Ana.
        Assert.Equal(new object[] { new object[] { "Ana" } },
            client.AS_GetRecords("CLIENTES", 1, out count, 0, "SELECT C2 FROM CLIENTES WHERE C1 >= $1", ref minimum, ref owner));
        Assert.Equal(1, count);
        Assert.Equal("", minimum);

        // Provider names come back as one comma-separated string.
        Assert.Contains("CLIENTES", ((string)client.AS_GetProviderNames()).Split(','));
        Assert.Equal(new object[] { "C1", "C2" }, client.AS_GetParams("CLIENTES", ref owner));
        // The key 2 and the stored 2L match because both become the invariant string "2".
        Assert.Equal(rows[1], client.AS_RowRequest("CLIENTES", new object[] { 2 }, 0, ref owner));
        // The count is returned whatever the Data argument holds.
        Assert.Equal(2L, client.AS_DataRequest("CLIENTES", DBNull.Value));
        Assert.Equal(2L, client.AS_DataRequest("CLIENTES", new object[] { "x" }));

        object update = new object[] { "Eva", 1L };
        client.AS_Execute("CLIENTES", "UPDATE CLIENTES SET C2 = $1 WHERE C1 = $2", ref update, ref owner);
        Assert.Equal(new object[] { new object[] { "Eva" } },
            client.AS_GetRecords("CLIENTES", -1, out count, 0, "SELECT C2 FROM CLIENTES WHERE C1 = 1", ref noParams, ref owner));
        // A missing table gives an SqliteException, which becomes a fault and then a COMException.
        Assert.Throws<COMException>(() => client.AS_GetRecords("NINGUNO", -1, out count, 0, "", ref noParams, ref owner));
    }

    [Fact]
    public void EjecutarSQL()
    {
        KNmParme client = Login(port);
        // $1 is bound to 41, so the first column is 42 as a long and SQL NULL comes back as null.
        Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT $1 + 1, NULL", 41L }, out object rows, out string error));
        Assert.Equal(new object[] { new object[] { 42L, null } }, rows);
        Assert.Equal(1, client.EjecutarSQL(new object[] { "SELEC 1" }, out rows, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void Generic()
    {
        KNmParme client = Login(port);
        Assert.Equal(2, client.Generic(new object[] { 1L, "a" }, out object result));
        Assert.Equal(new object[] { 1L, "a" }, result);
        // Generic echoes its input and returns its length. So the expected one-element array
        // holding an empty string is what reached the server for DBNull.Value.
        Assert.Equal(1, client.Generic(DBNull.Value, out result));
        Assert.Equal(new object[] { "" }, result);
    }

    [Fact]
    public void SalidasRmtAndPaths()
    {
        KNmParme client = Login(port);
        client.AsignaEmpresa(new object[] { "E01" });
        client.ActualizarSalidas("NOM100");
        client.EjecutarSQL(new object[] { "SELECT USUARIO, EMPRESA FROM SALIDAS WHERE PROGRAMA = $1", "NOM100" }, out object rows, out _);
        // The SALIDAS row carries the user from login and the company set just before.
        Assert.Equal(new object[] { new object[] { "ana", "E01" } }, rows);
        Assert.Equal(3, client.GenerarRMT(new object[] { "a", "b", "c" }));
        client.BuscarPathProgramaArreglo(new object[] { "NOM100", "NOM200" }, "", "", "", out object paths);
        Assert.EndsWith("NOM200.exe", (string)((object[])paths)[1]);
    }

    [Fact]
    public void LostSessionReconnectsOrReportsExpiry()
    {
        int idlePort = ServerFixture.FreePort();
        // Uses an idle timeout of one second.
        Server idle = new Server(idlePort, 1);
        idle.Start();
        try
        {
            KNmParme client = Login(idlePort.ToString());
            // Each 2.5-second sleep outlasts the one-second receive timeout, so the server has
            // closed the session before the next call. The data calls are still expected to
            // succeed, and after the third wait the plain calls are expected to fail with a
            // message containing inactividad.
            Thread.Sleep(2500);
            Assert.Equal(new object[] { new object[] { 1L } },
                client.AS_GetRecords("", -1, out int count, 0, "SELECT 1", ref noParams, ref owner));
            Thread.Sleep(2500);
            Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT 1" }, out object rows, out string error));
            Thread.Sleep(2500);
            Assert.Contains("inactividad", Assert.Throws<COMException>(() => client.BuscarFechaServidor()).Message);
            Assert.Contains("inactividad", Assert.Throws<COMException>(() => client.Generic(new object[] { 1L }, out rows)).Message);
            client.Dispose();
        }
        finally
        {
            // Runs in finally so the extra listener and database are released even when an
            // assertion fails.
            idle.Stop();
        }
    }
}
