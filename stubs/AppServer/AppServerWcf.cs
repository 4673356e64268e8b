// Stand-in for the application server's service (see Program.cs). Providers are named lists of rows in
// memory, shared by all sessions; a data packet is a byte array holding the rows as lines of UTF-8 text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using KNmIcsikBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerWcf : IAppServerWcf
    {
        private static readonly Dictionary<string, List<string>> proveedores = new Dictionary<string, List<string>>
        {
            { "Empleados", new List<string>() },
            { "Empresas", new List<string>() }
        };

        private string usuario;
        private string empresa;

        /// <summary>
        /// The rows of a provider, for a session that has logged in.
        /// </summary>
        private List<string> Proveedor(string ProviderName)
        {
            List<string> filas;
            if (usuario == null)
            {
                throw new FaultException("La sesión no ha hecho login");
            }
            if (ProviderName == null || !proveedores.TryGetValue(ProviderName, out filas))
            {
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            }
            return filas;
        }

        private static byte[] Paquete(IEnumerable<string> filas)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", filas));
        }

        private static string[] Filas(object paquete)
        {
            return Encoding.UTF8.GetString((byte[])paquete).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Dato(object[] datos, int indice)
        {
            return datos != null && datos.Length > indice ? Convert.ToString(datos[indice]) : "";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<string> filas = Proveedor(ProviderName);
            lock (filas)
            {
                filas.AddRange(Filas(Delta));
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            List<string> filas = Proveedor(ProviderName);
            List<string> tomadas;
            lock (filas)
            {
                // CommandText picks the rows that hold it.
                IEnumerable<string> elegidas = filas.Where(f => f.Contains(CommandText));
                tomadas = (Count < 0 ? elegidas : elegidas.Take(Count)).ToList();
            }
            RecsOut = tomadas.Count;
            return Paquete(tomadas);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Proveedor(ProviderName);
            return Data.Length + ":" + string.Join("|", Data);
        }

        public object AS_GetProviderNames()
        {
            return Paquete(proveedores.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            List<string> filas = Proveedor(ProviderName);
            lock (filas)
            {
                return filas.Count;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            List<string> filas = Proveedor(ProviderName);
            string clave = Encoding.UTF8.GetString((byte[])Row);
            lock (filas)
            {
                return Paquete(filas.Where(f => f.StartsWith(clave)).ToList());
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            List<string> filas = Proveedor(ProviderName);
            lock (filas)
            {
                Params = CommandText + " en " + ProviderName + ": " + filas.Count + " filas";
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = Dato(pDataIN, 0);
            string clave = Dato(pDataIN, 1);
            pDataOUT = new object[0];
            if (user == "")
            {
                pStError = "Falta el usuario";
                return 1;
            }
            if (clave == "")
            {
                pStError = "Falta la clave del usuario " + user;
                return 1;
            }
            usuario = user;
            pDataOUT = new object[] { user, DateTime.Now };
            pStError = "";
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
            Console.WriteLine("ActualizarSalidas: " + pStCodProg + " (usuario " + usuario + ")");
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(pStParams + "\\" + p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Console.WriteLine("GenerarRMT: " + string.Join(", ", pDataIN));
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Dato(pDataIN, 0);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string sentencia = Dato(pDataIN, 0);
            if (sentencia == "")
            {
                pDataOUT = new object[0];
                pStError = "La sentencia SQL está vacía";
                return 1;
            }
            // No SQL runs here: the answer shows what the session would run it as.
            pDataOUT = new object[] { sentencia, usuario, empresa };
            pStError = "";
            return 0;
        }
    }
}
