/*
 * Exposes a remote application server to COM clients. A COM-visible class forwards the Midas
 * provider calls and a set of extra operations over a WCF channel typed as IAppServerWcf, and
 * wraps the errors it catches in COMException. Set_Appserver must run first to build the channel,
 * and ProgramLogin should follow. Both store values that InicializaServer later replays to rebuild
 * the channel and log in again. Several methods catch a CommunicationException, reconnect through
 * InicializaServer and repeat the call once; the rest only wrap the error. All calls on one
 * instance share the same channel, and Dispose releases it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using KNmIcsikBD.ServiceReference;
using KactusDiscovery;
using System.Runtime.InteropServices;

namespace KNmIcsikBD
{
    /// <summary>
    /// The fixed Guid gives COM clients a stable interface identity. Apart from Set_Appserver, each
    /// of these operations forwards to the service method of the same name.
    /// </summary>
    [ComVisible(true)]
    [Guid("06499327-7E64-4176-A933-72EE8DD26AE8")]
    public interface IKNmIcsik
    {
        void Set_Appserver(String host, String port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual generates a class interface from all public members, so COM clients see the Midas
    /// methods as well as IKNmIcsik. The ProgId is the name used to create the object.
    /// </summary>
    [ComVisible(true)]
    [Guid("30CF6660-A8E6-42EA-B349-2C7F169917DD")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmIcsikBD.KNmIcsik")]
    public class KNmIcsik : Midas.IAppServer, IKNmIcsik, IDisposable
    {
        /// <summary>
        /// The WCF client channel all calls go through. It is null until Set_Appserver runs; until
        /// then, calls inside a try fail with a NullReferenceException that the general catch wraps
        /// in a COMException.
        /// </summary>
        private IAppServerWcf com;
        /// <summary>
        /// Appended to the exception type name when a call times out or loses its connection,
        /// telling the user to log in again.
        /// </summary>
        private String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The last ProgramLogin input and the endpoint from Set_Appserver are kept so
        /// InicializaServer can replay them; g_data_out and g_Txterror receive the replayed login's
        /// outputs.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_host;
        private string g_port;

        #region Metodos Midas

        /// <summary>
        /// Returns DBNull instead of null so COM callers receive an empty variant rather than a
        /// null reference. A failure of the repeated call inside the CommunicationException clause
        /// leaves that catch block unwrapped, since sibling catch clauses do not handle it.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return System.DBNull.Value;
                }
                return result;
            }
            catch (FaultException fault)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // first; otherwise a server-side fault would trigger a reconnect and resend the
                // delta.
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                // Rebuilds the channel and logs in again before resending the same delta and
                // OwnerData.
                InicializaServer();
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return System.DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException to)
            {
                // The server may have applied the delta already, so it is not sent again: the
                // channel is rebuilt for the next call and the timeout reaches the caller.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // The text is the type name followed directly by the message with no separator,
                // for example System.NullReferenceException plus its message when com was never
                // built.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] var_params;
            object result;

            // The service takes a string and an object[], so a null CommandText becomes "". A
            // DBNull Params becomes "" and then the one-element array {""}. Any other non-array
            // value is wrapped the same way, so 5 becomes {5}.
            if (CommandText == null)
            { CommandText = ""; }
            if (Params is System.DBNull)
            { Params = ""; }
            if ((Params is object[]) && !(Params is System.DBNull))
            { var_params = (object[])Params; }
            else { var_params = new object[] { Params }; };

            try
            {
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref var_params, ref OwnerData);
                // On success the caller's Params always comes back as "", and whatever the service
                // wrote into var_params is not passed on.
                Params = "";
                return result;
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref var_params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also reconnects and repeats the read
                // once.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref var_params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] var_data;
            // This cast runs before the try, so a Data that is neither DBNull nor object[] raises
            // InvalidCastException straight to the caller instead of a COMException. A null Data
            // passes on as a null array.
            if (!(Data is System.DBNull))
            {
                var_data = (object[])Data;
            }
            else
            { var_data = new object[] { "" }; }
            try
            {
                return com.AS_DataRequest(ProviderName, var_data);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, var_data);
            }
            catch (TimeoutException to)
            {
                // Timeouts are not retried here, and the channel is left as it is.
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);

            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// AS_Execute never reconnects: a communication failure is only wrapped, carrying the
        /// exception's own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }


        /// <summary>
        /// Rebuilds the channel from the address values saved by the last Set_Appserver, then
        /// replays the last ProgramLogin input. Both must have been called before any retry path
        /// runs; otherwise the values passed on are null. A login result of 1 becomes a
        /// COMException carrying the server's error text. Any other result, including the 0 that
        /// ProgramLogin returns on a communication failure or timeout, lets the caller go ahead on
        /// the new channel, where it retries or raises its own timeout.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        #endregion


        #region Métodos Públicos

        /// <summary>
        /// COM creation through the ProgId needs a public parameterless constructor. No channel
        /// exists until Set_Appserver is called.
        /// </summary>
        public KNmIcsik()
        {
        }

        public void Set_Appserver(String host, String port)
        {
            g_host = host;
            g_port = port;
            // The endpoint values are kept so that InicializaServer can rebuild the channel later.
            // Each call replaces com with a new channel and aborts the previous one.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new ServiceWrapper<IAppServerWcf>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion


        /// <summary>
        /// Communication failures and timeouts are reported through the return value rather than
        /// thrown: it returns 0, p_data_out is set to the boxed integer 0 and p_txtError holds the
        /// exception message. Server faults and other errors, including an input that is not an
        /// object[], become a COMException carrying only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so a later reconnect replays this input even when this
                // login failed.
                g_data_in = p_data_in;

                object[] pDataOUT;
                int result;
                result = this.com.ProgramLogin((object[])p_data_in, out pDataOUT, out p_txtError);

                // The object[] is handed back as a plain object so the COM caller receives it as a
                // variant.
                p_data_out = pDataOUT;
                return result;
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                p_data_out = 0;
                p_txtError = comm.Message;
                return 0;

            }
            catch (TimeoutException to)
            {
                p_data_out = 0;
                p_txtError = to.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] var_pDataIN;
            // DBNull becomes {""}. The cast of any other input runs outside the try, so a
            // non-array raises InvalidCastException unwrapped. Nothing in this method reconnects,
            // and every caught error becomes a COMException.
            if (pDataIN is System.DBNull) { var_pDataIN = new object[] { "" }; }
            else { var_pDataIN = (object[])pDataIN; }
            try
            {
                object[] varpDataOUT;
                int result;
                result = this.com.Generic(var_pDataIN, out varpDataOUT);
                pDataOUT = varpDataOUT;
                return result;
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// This and the operations after it share one pattern, with no reconnect. The message is
        /// the exception type name, two spaces, then the inactivity text for communication failures
        /// and timeouts or the exception's own message otherwise; for example, a timeout yields
        /// System.TimeoutException, two spaces, then the text in Message.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUTT;

                // The cast sits inside the try, so an input that is not an object[] becomes a
                // COMException that starts with System.InvalidCastException.
                this.com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUTT);
                pDataOUT = pDataOUTT;
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }


        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // A non-array input is cast inside the try and becomes a COMException naming
                // InvalidCastException.
                return this.com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // As in GenerarRMT, a wrong input type is reported as a COMException rather than
                // an unhandled cast error.
                this.com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException comm)
            {
                throw new System.Runtime.InteropServices.COMException(comm.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException to)
            {
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The only method outside the Midas region that reconnects. A CommunicationException
        /// rebuilds the channel, logs in again and runs the statement a second time, and a failure
        /// of that repeat escapes unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOUTT;
                int result;
                result = this.com.EjecutarSQL((object[])pDataIN, out pDataOUTT, out pStError);
                pDataOUT = pDataOUTT;
                return result;
            }
            catch (FaultException fault)
            {
                throw new System.Runtime.InteropServices.COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The retry repeats the cast and call with the same pDataIN, so the statement is
                // sent exactly twice at most.
                object[] pDataOUTT;
                int result;
                result = this.com.EjecutarSQL((object[])pDataIN, out pDataOUTT, out pStError);
                pDataOUT = pDataOUTT;
                return result;
            }
            catch (TimeoutException to)
            {
                // The server may still be running the statement, so it is not run again: the
                // channel is rebuilt for the next call and the timeout reaches the caller.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(to.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// A faulted WCF channel throws on Close, so it is aborted instead; any other state gets a
        /// graceful Close. The com field is not cleared, so later calls still reach the closed
        /// channel.
        /// </summary>
        public void Dispose()
        {
            if (this.com == null)
            {
                return;
            }
            IClientChannel channel = (IClientChannel)this.com;
            // Checking the state first avoids the exception Close would raise on a channel left
            // faulted by an earlier failure.
            if (channel.State == CommunicationState.Faulted)
            {
                channel.Abort();
                return;
            }
            channel.Close();
        }

    }
}
