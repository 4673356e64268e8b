/*
 * An xUnit class fixture hosts the application server in the test process on a free loopback port,
 * and every test builds its own KNmIcsik client against it: Conectar sets the server and logs in,
 * while Leer and Escribir wrap AS_GetRecords and AS_ApplyUpdates with UTF-8 packets that hold one
 * row per line. Rows written to a provider stay on the server across sessions and across
 * Reiniciar, so tests write rows tagged with a Guid and look only for those. Reiniciar drops every
 * session, which lets tests check which calls the client retries after reconnecting and replaying
 * the login. Server faults and client-side failures reach the tests as COMException, checked by
 * their message text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using KNmIcsikBD;
using Xunit;

namespace KNmIcsikBD.Tests
{
    /// <summary>
    /// The stand-in server, hosted in the test process on a free loopback port.
    /// </summary>
    public class Servidor : IDisposable
    {
        /// <summary>
        /// Fixed for the fixture's whole life, so Reiniciar reopens the host on the same port the
        /// clients already point at.
        /// </summary>
        public readonly int Puerto;
        private ServiceHost host;

        public Servidor()
        {
            // Binding port 0 makes the system choose a free loopback port; the listener is stopped
            // at once so the ServiceHost can bind that same number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = AppServer.Program.Start(Puerto);
        }

        /// <summary>
        /// Closes the host and opens it again, which drops every client's session.
        /// </summary>
        public void Reiniciar()
        {
            // The old host must close first, because the port cannot be bound twice; closing it
            // drops every open session.
            host.Close();
            host = AppServer.Program.Start(Puerto);
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    /// <summary>
    /// IClassFixture gives all tests in this class one Servidor, so they share its providers' rows
    /// and its port.
    /// </summary>
    public class KNmIcsikTests : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;

        public KNmIcsikTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        private KNmIcsik Conectar(string usuario, string clave)
        {
            KNmIcsik cliente = new KNmIcsik();
            cliente.Set_Appserver("localhost", servidor.Puerto.ToString());
            object salida;
            string error;
            // The login result is ignored, so Conectar also yields a client whose login failed,
            // which the last part of ReconectaYRepiteElLogin relies on.
            cliente.ProgramLogin(new object[] { usuario, clave }, out salida, out error);
            return cliente;
        }

        private static string[] Leer(KNmIcsik cliente, string proveedor, out int registros, string comando = null, object parametros = null)
        {
            // A missing parametros goes to the client as DBNull.Value.
            parametros = parametros ?? DBNull.Value;
            object ownerData = null;
            object paquete = cliente.AS_GetRecords(proveedor, -1, out registros, 0, comando, ref parametros, ref ownerData);
            // Whatever goes in, DBNull or an array, the client hands Params back as an empty
            // string.
            Assert.Equal("", parametros);
            // An empty packet splits into one empty string, e.g. {""} with registros 0, so a
            // length check against registros holds only when the provider has rows.
            return Encoding.UTF8.GetString((byte[])paquete).Split('\n');
        }

        private static object Escribir(KNmIcsik cliente, string proveedor, string fila, out int errores)
        {
            object ownerData = null;
            // The row becomes the whole delta as UTF-8 bytes; -1 goes as MaxErrors and ownerData
            // starts as null.
            return cliente.AS_ApplyUpdates(proveedor, Encoding.UTF8.GetBytes(fila), -1, out errores, ref ownerData);
        }

        [Fact]
        public void DisposeSinSetAppserverNoHaceNada()
        {
            // Dispose must not throw on a client that was never connected.
            new KNmIcsik().Dispose();
        }

        [Fact]
        public void ProgramLoginAceptaYRechaza()
        {
            KNmIcsik cliente = new KNmIcsik();
            cliente.Set_Appserver("localhost", servidor.Puerto.ToString());
            object salida;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "secreto" }, out salida, out error));
            // On success the output array holds the user name, then a DateTime.
            Assert.Equal("ana", ((object[])salida)[0]);
            Assert.IsType<DateTime>(((object[])salida)[1]);

            // On the same, already logged-in client, an empty password gives 1 and an error text
            // that names the user.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "" }, out salida, out error));
            Assert.Equal("Falta la clave del usuario ana", error);
        }

        [Fact]
        public void ProveedoresLeen()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            // The Guid keeps this row distinct from rows that other tests leave in the shared
            // provider.
            string fila = "empresa " + Guid.NewGuid();
            int errores;
            Escribir(cliente, "Empresas", fila, out errores);

            int registros;
            string[] filas = Leer(cliente, "Empresas", out registros);
            Assert.Contains(fila, filas);
            Assert.Equal(filas.Length, registros);

            // The names come back as one packet in this order, one per line.
            Assert.Equal(new[] { "Empleados", "Empresas" }, Encoding.UTF8.GetString((byte[])cliente.AS_GetProviderNames()).Split('\n'));
            object ownerData = null;
            // AS_GetParams answers with the provider's row count, which matches registros as long
            // as nothing is written in between.
            Assert.Equal(registros, cliente.AS_GetParams("Empresas", ref ownerData));
            // DBNull.Value reaches the server as a one-element array whose item prints as empty
            // text, so the answer is the count 1, a colon and nothing after it.
            Assert.Equal("1:", cliente.AS_DataRequest("Empresas", DBNull.Value));
            // The server returns the rows that start with the given key; the Guid in the key makes
            // that exactly this one row.
            object detalle = cliente.AS_RowRequest("Empresas", Encoding.UTF8.GetBytes(fila), 0, ref ownerData);
            Assert.Equal(fila, Encoding.UTF8.GetString((byte[])detalle));
        }

        [Fact]
        public void ProveedoresEscriben()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            string fila = "empleado " + Guid.NewGuid();
            int errores = -1;
            // The client hands back DBNull.Value for this call and overwrites the preset -1 in
            // errores with 0.
            Assert.Equal(DBNull.Value, Escribir(cliente, "Empleados", fila, out errores));
            Assert.Equal(0, errores);
            int registros;
            // Passing the row itself as the command text selects only rows containing it, so
            // exactly one row comes back; the {"x"} parameters still come back as "".
            Assert.Equal(new[] { fila }, Leer(cliente, "Empleados", out registros, fila, new object[] { "x" }));
            Assert.Equal(1, registros);

            object parametros = "UPDATE";
            object ownerData = "propio";
            cliente.AS_Execute("Empleados", "UPDATE", ref parametros, ref ownerData);
            // AS_Execute replaces Params with a description of the run, while the next check shows
            // ownerData comes back unchanged.
            Assert.StartsWith("UPDATE en Empleados: ", (string)parametros);
            Assert.Equal("propio", ownerData);
        }

        [Fact]
        public void LlamadasPropias()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            object salida;
            // As with AS_DataRequest, DBNull becomes a one-element array, so Generic answers 1 and
            // echoes {""}.
            Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            cliente.BuscarPathProgramaArreglo(new object[] { "NOM001" }, "C:\\Programas", "A", "ana", out salida);
            // The path is folder, backslash, program code and ".exe".
            Assert.Equal(new object[] { "C:\\Programas\\NOM001.exe" }, salida);
            // GenerarRMT answers with how many items it was sent, here 2.
            Assert.Equal(2, cliente.GenerarRMT(new object[] { "EMP01", "2026" }));
            cliente.ActualizarSalidas("NOM001");
        }

        [Fact]
        public void AsignaEmpresaYEjecutarSQL()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            // The company is kept per session and EjecutarSQL echoes it with the session's user.
            cliente.AsignaEmpresa(new object[] { "EMP01" });
            object salida;
            string error;
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1", "ana", "EMP01" }, salida);
        }

        [Fact]
        public void DisposeCierraElCanal()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            cliente.Dispose();
            COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetProviderNames());
            // After Dispose, calls fail as COMException whose message starts with the name of the
            // exception type.
            Assert.StartsWith("System.ObjectDisposedException", ex.Message);
        }

        [Fact]
        public void FallaDelServidorLlegaComoCOMException()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            object ownerData = null;
            COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetParams("Nadie", ref ownerData));
            // The server's fault text arrives unchanged as the COMException message.
            Assert.Equal("Proveedor desconocido: Nadie", ex.Message);
        }

        [Fact]
        public void ReconectaYRepiteElLogin()
        {
            KNmIcsik cliente = Conectar("luis", "clave");
            int errores;
            string fila = "empleado " + Guid.NewGuid();
            Escribir(cliente, "Empleados", fila, out errores);
            servidor.Reiniciar();
            int registros;
            // A read right after a restart succeeds on the same client, so reads are sent again
            // over a rebuilt channel after the login is replayed; the row written before the
            // restart is still there.
            Assert.Contains(fila, Leer(cliente, "Empleados", out registros));

            // Here a dropped session surfaces as a timeout: a write or a statement is not sent again,
            // but the channel is rebuilt and the login replayed for the next call.
            servidor.Reiniciar();
            COMException ex = Assert.Throws<COMException>(() => Escribir(cliente, "Empleados", fila, out errores));
            // Only the prefix is checked: the exception's type name followed by the start of the
            // message text.
            Assert.StartsWith("System.TimeoutExceptionEl tiempo", ex.Message);
            servidor.Reiniciar();
            object salida;
            string error;
            ex = Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.StartsWith("System.TimeoutException  El tiempo", ex.Message);
            // The retry works, and the user in the answer shows the replayed login restored the
            // session as luis.
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal("luis", ((object[])salida)[1]);

            KNmIcsik rechazado = Conectar("luis", "");
            servidor.Reiniciar();
            ex = Assert.Throws<COMException>(() => Leer(rechazado, "Empleados", out registros));
            // For a client whose login was rejected, the replayed login fails again and its error
            // text becomes the COMException message.
            Assert.Equal("Falta la clave del usuario luis", ex.Message);
        }

        [Fact]
        public void ASExecuteNoReintenta()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            servidor.Reiniciar();
            object parametros = "UPDATE";
            object ownerData = null;
            Assert.Throws<COMException>(() => cliente.AS_Execute("Empleados", "UPDATE", ref parametros, ref ownerData));
            // The failed call is not sent again and Params keeps the value it was passed.
            Assert.Equal("UPDATE", parametros);
        }

        [Fact]
        public void ValorQueNoEsArreglo()
        {
            KNmIcsik cliente = Conectar("ana", "secreto");
            // A non-array value that is not DBNull makes AS_DataRequest throw InvalidCastException
            // directly, while BuscarPathProgramaArreglo reports the same kind of cast failure as a
            // COMException named after it.
            Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("Empleados", "texto"));
            object salida;
            COMException ex = Assert.Throws<COMException>(() => cliente.BuscarPathProgramaArreglo("texto", "", "", "", out salida));
            Assert.StartsWith("System.InvalidCastException", ex.Message);
        }
    }
}
