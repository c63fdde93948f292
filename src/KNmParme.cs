/*
 * Exposes a COM-creatable object that forwards IKNmParme and Midas.IAppServer calls to a WCF
 * channel and turns COM variants into the object arrays that channel expects. Set_Appserver opens
 * the channel and stores the host and port. ProgramLogin stores its login data. Callers must use
 * these two in that order before any other call. Every other method forwards one service operation
 * and converts failures into COMException. Several of them recover from a dropped connection or a
 * timeout through InicializaServer, which rebuilds the channel and logs in again from the stored
 * host, port and login data, and then they retry the call once.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
using KNmParmeBD.ServiceReference;

namespace KNmParmeBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmParmeBD.KNmParme")]
    [Guid("E22442CD-9BB0-4B39-8E0F-5EB3C2B7352F")]
    public class KNmParme : IKNmParme, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the session-mode service contract. It is aborted and replaced each time
        /// InicializaServer reconnects.
        /// </summary>
        private IKNmParmeWCF com=null;
        /// <summary>
        /// Login input from the last ProgramLogin call, kept so InicializaServer can log in again
        /// with the same data. It stays null until ProgramLogin runs.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of the reconnect login in InicializaServer. No caller reads it.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from the reconnect login. It becomes the COMException message when that login
        /// returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer to open an
        /// equivalent channel.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// Appended after the exception type name when a communication failure or timeout is
        /// reported instead of retried, telling the user to log in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// COM activation needs a public parameterless constructor. No channel exists until
        /// Set_Appserver runs, so a call made earlier reaches a null channel and, where that call
        /// sits inside a try, surfaces as a COMException naming NullReferenceException.
        /// </summary>
        public KNmParme()
        {
        }

        /// <summary>
        /// Reopens the channel with the stored host and port, which starts a new session because
        /// the contract requires sessions. It then repeats ProgramLogin with the stored login data.
        /// If the login returns 1, a COMException carrying the returned error text is thrown and
        /// the caller's retry is skipped. It depends on earlier Set_Appserver and ProgramLogin
        /// calls.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        /// <summary>
        /// Stores the host and port so that a reconnect can recreate the same channel, then opens a
        /// new one. Any earlier channel is aborted first.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            if (this.com != null)
                ((IClientChannel)this.com).Abort();
            this.com = new ServiceWrapper<IKNmParmeWCF>(host, port).Channel;
        }

        /// <summary>
        /// A null result is handed to the COM caller as DBNull.Value. FaultException must be caught
        /// before CommunicationException because it derives from it. In the other order, server
        /// faults would trigger a reconnect and retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object ret;
            try
            {
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ret == null)
                    return System.DBNull.Value;
                else
                    return ret;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The retry runs outside the try, so a second failure reaches the caller as
                // thrown, without the wrapping that the catch blocks below apply.
                InicializaServer();
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ret == null) return System.DBNull.Value;
                return ret;
            }
            catch (TimeoutException)
            {
                // TimeoutException is not a CommunicationException, so it needs its own catch to
                // get the same reconnect and single retry.
                InicializaServer();
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ret == null) return System.DBNull.Value;
                return ret;
            }
            catch (Exception ex)
            {
                // The full type name is prefixed with no separator. For example, a null channel
                // yields "System.NullReferenceException" directly followed by the message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM inputs before the call, because the service contract takes Params as
        /// an object array rather than a single variant.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object ret;
            if (CommandText == null)
                CommandText = "";
            // A DBNull is turned into an empty string, which the next step wraps, so the service
            // receives a one-element array holding "".
            if (Params is System.DBNull)
                Params = "";

            object[] arrParams;
            // An array passes through unchanged, and any other value is wrapped. For example,
            // Params = 5 is sent as a one-element array holding 5.
            if (Params is object[])
                arrParams = (object[])Params;
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }

            try
            {
                ret = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // Any array the service hands back through the ref argument stays in arrParams. On
                // every successful path the caller's Params is reset to an empty string instead.
                Params = "";
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Retries once with the already normalized arrParams. A second failure is not
                // caught here.
                InicializaServer();
                ret = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                ret= this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// DBNull data is sent as a one-element array holding an empty string. Any other value must
        /// be an object array, and this cast runs before the try, so a non-array escapes as an
        /// unwrapped InvalidCastException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrPar;
            if (!(Data is System.DBNull))
                arrPar = (object[])Data;
            else
            {
                arrPar = new object[1];
                arrPar[0] = "";
            }

            try
            {
                return this.com.AS_DataRequest(ProviderName, arrPar);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only communication failures are retried here. A timeout is reported with the
                // type name followed directly by Message, with no retry.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, arrPar);
            }
            catch (TimeoutException exTime)
            {
                throw new System.Runtime.InteropServices.COMException(exTime.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same handling as AS_DataRequest: one reconnect and retry after a communication
        /// failure, and a timeout reported without retry.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
               return this.com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException exTime)
            {
                throw new System.Runtime.InteropServices.COMException(exTime.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by ref straight through, so whatever the service writes into it
        /// reaches the COM caller. Retry and error handling match AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
               return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exTime)
            {
                throw new System.Runtime.InteropServices.COMException(exTime.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row is forwarded unchanged, without the DBNull or array normalization that
        /// AS_DataRequest applies.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
               return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exTime)
            {
                throw new System.Runtime.InteropServices.COMException(exTime.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Nothing is retried here. Communication failures and timeouts both become COMExceptions,
        /// so the channel stays broken until another method reconnects or Set_Appserver replaces
        /// it.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException exTime)
            {
                throw new System.Runtime.InteropServices.COMException(exTime.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Stores the input before casting it, so InicializaServer can repeat this login. The input
        /// must be an object array or null; anything else fails the cast and is rethrown as a
        /// COMException by the final catch. The service's result code is returned unchanged, and
        /// InicializaServer treats 1 as a failed login.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arrIN = (object[])p_data_in;
                object[] arrOUT;
                int ret = this.com.ProgramLogin(arrIN, out arrOUT, out p_txtError);
                p_data_out = arrOUT;
                return ret;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Connection failures return 1 with the message in p_txtError rather than
                // throwing, so InicializaServer raises them as a failed login.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                // A timeout is handled like a connection failure: 1 is returned with the exception
                // message, and p_data_out is set to 0 rather than to an array.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input becomes a one-element array holding an empty string. Any other value is
        /// cast outside the try, so a non-array escapes as an unwrapped InvalidCastException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrPara;
            if (pDataIN is System.DBNull)
            {
                arrPara = new object[1];
                arrPara[0] = "";
            }
            else
                arrPara = (object[])pDataIN;

            try
            {
                object[] arrOUT;
                int ret = this.com.Generic(arrPara, out arrOUT);
                pDataOUT = arrOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Communication failures and timeouts are not retried here. Both report the type
                // name followed directly by Message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// None of the methods from here through AsignaEmpresa reconnect. Their messages put two
        /// spaces between the type name and the text.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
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
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast sits inside the try here, so a non-array pArrPrograma is reported as a
        /// COMException naming InvalidCastException. The service's out array is passed back to the
        /// caller as is.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrIN = (object[])pArrPrograma;
                object[] arrOUT;
                this.com.BuscarPathProgramaArreglo(arrIN, pStParams, pStTipUsua, pStCodUsua, out arrOUT);
                pDataOUT = arrOUT;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast is inside the try, and the service's integer result is returned unchanged.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrIN = (object[])pDataIN;
                return this.com.GenerarRMT(arrIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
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
                object[] arrIN = (object[])pDataIN;
                this.com.AsignaEmpresa(arrIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Like AS_ApplyUpdates, this retries once after both communication failures and timeouts.
        /// Each catch casts the input again because the locals declared in the try are out of scope
        /// there.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrIN = (object[])pDataIN;
                object[] arrOUT;
                int ret = this.com.EjecutarSQL(arrIN, out arrOUT, out pStError);
                pDataOUT = arrOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // A failed reconnect login throws from InicializaServer. A second failure of the
                // call itself propagates without being wrapped.
                InicializaServer();
                object[] arrIN = (object[])pDataIN;
                object[] arrOUT;
                int ret = this.com.EjecutarSQL(arrIN, out arrOUT, out pStError);
                pDataOUT = arrOUT;
                return ret;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] arrIN = (object[])pDataIN;
                object[] arrOUT;
                int ret = this.com.EjecutarSQL(arrIN, out arrOUT, out pStError);
                pDataOUT = arrOUT;
                return ret;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// A faulted channel is aborted because Close on a faulted WCF channel throws. Any other
        /// state is closed normally. The field is not cleared, so this instance keeps the closed
        /// channel until Set_Appserver replaces it.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)this.com).Abort();
                }
                else
                    ((IClientChannel)this.com).Close();
            }
        }
    }
}
