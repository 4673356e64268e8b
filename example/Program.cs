// Does the COM client's part: Example.exe host port user password company [row ...]
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using KNmIcsikBD;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Created before the try so the finally block can always dispose it.
            KNmIcsik servidor = new KNmIcsik();
            try
            {
                // Arguments are positional: host and port here, then user, password, company and
                // any number of rows.
                servidor.Set_Appserver(args[0], args[1]);
                object salida;
                string error;
                int resultado = servidor.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error);
                Console.WriteLine("ProgramLogin: " + resultado + " [" + Texto(salida) + "] " + error);
                // A failed login ends the run; the finally block still disposes the client.
                if (resultado != 0)
                {
                    return;
                }
                servidor.AsignaEmpresa(new object[] { args[4] });

                int errores;
                object ownerData = null;
                // Each argument after the company becomes one line of the delta, e.g. rows "a" and
                // "b" give the UTF-8 bytes of "a\nb"; with no rows the delta is empty.
                byte[] delta = Encoding.UTF8.GetBytes(string.Join("\n", args.Skip(5)));
                // The same ownerData variable is passed by reference to both provider calls.
                object respuesta = servidor.AS_ApplyUpdates("Empleados", delta, -1, out errores, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + respuesta.GetType().Name + ", errores " + errores);
                int registros;
                object parametros = DBNull.Value;
                object paquete = servidor.AS_GetRecords("Empleados", -1, out registros, 0, null, ref parametros, ref ownerData);
                // The packet is read as UTF-8 text, and its rows are printed on one line by
                // turning line breaks into commas.
                Console.WriteLine("AS_GetRecords: " + registros + " filas [" + Encoding.UTF8.GetString((byte[])paquete).Replace("\n", ", ") + "]");

                Console.WriteLine("Generic: " + servidor.Generic(new object[] { args[2], args[4] }, out salida) + " [" + Texto(salida) + "]");
                Console.WriteLine("BuscarFechaServidor: " + servidor.BuscarFechaServidor());
                servidor.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "C:\\Programas", "A", args[2], out salida);
                Console.WriteLine("BuscarPathProgramaArreglo: [" + Texto(salida) + "]");
                Console.WriteLine("GenerarRMT: " + servidor.GenerarRMT(new object[] { args[4], DateTime.Today }));
                servidor.ActualizarSalidas("NOM001");
                Console.WriteLine("ActualizarSalidas: hecho");
                resultado = servidor.EjecutarSQL(new object[] { "SELECT * FROM EMPLEADOS" }, out salida, out error);
                Console.WriteLine("EjecutarSQL: " + resultado + " [" + Texto(salida) + "] " + error);
            }
            catch (COMException ex)
            {
                // Only COMException is caught, which is how the client reports call failures;
                // other exceptions propagate after the finally block runs.
                Console.WriteLine("COMException: " + ex.Message);
            }
            finally
            {
                servidor.Dispose();
            }
        }

        private static string Texto(object valor)
        {
            // Arrays print as their items joined by commas, e.g. {"ana", date} as "ana, " plus the
            // date; anything else goes through Convert.ToString, which turns null into an empty
            // string.
            return valor is object[] ? string.Join(", ", (object[])valor) : Convert.ToString(valor);
        }
    }
}
