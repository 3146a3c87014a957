/*
 * Exposes a sessioned WCF service to COM clients: each service method forwards its arguments over
 * one shared channel and turns most failures into a COMException, so COM callers see a single
 * error type. Set_Appserver must run first to build the channel from a host and port, and
 * ProgramLogin should follow, since its input is kept for later re-logins. On a communication
 * error, most of the AS_ provider calls and EjecutarSQL call InicializaServer, which rebuilds the
 * channel with the stored host and port and logs in again with the stored input; the call is then
 * retried once. Other methods report the error instead. Some inputs that arrive as DBNull are
 * replaced by the one-element array {""} before they are sent.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace EvdeRa
{
    /// <summary>
    /// AutoDual exposes the class's own public members to both late- and early-bound COM clients,
    /// and the fixed Guid and ProgId keep its registered identity stable across rebuilds.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("E5B027C7-3216-4957-A978-C56F192B1405")]
    [ProgId("EvdeRa.AlbeVik")]
    public class AlbeVik : IAlbeVik, Midas.IAppServer, IDisposable
    {
        #region Atributos

        /// <summary>
        /// Null until Set_Appserver runs, and replaced rather than reused after a reconnect. A call
        /// made before Set_Appserver fails with a null reference, which the general handler reports
        /// as a COMException.
        /// </summary>
        private ServiceReference.IAlbeVikWCF com;
        /// <summary>
        /// Last input passed to ProgramLogin, kept so InicializaServer can log a new session in
        /// with the same data. It is stored before the cast, so even an input that fails the cast
        /// is remembered.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output array of the automatic re-login in InicializaServer.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from the automatic re-login; it becomes the COMException message when that
        /// login returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused to rebuild the channel after a
        /// communication error.
        /// </summary>
        private string g_host;
        private string g_port;
        #endregion

        #region Implementacion de Midas

        /// <summary>
        /// On a communication error the channel is rebuilt, the session logged in again, and the
        /// call retried once; a failure in the retry leaves the method uncaught.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so a COM caller receives a Null variant
                // instead of an empty one.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // ahead of the next one. Otherwise an error returned by the service would trigger
                // a reconnect and a repeated update.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object result2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result2 == null)
                {
                    return DBNull.Value;
                }
                return result2;
            }
            catch (TimeoutException ex3)
            {
                // The server may have applied the delta before the reply timed out, so it is not
                // sent again.
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        /// <summary>
        /// Normalizes the variant inputs into the array the contract expects, then forwards them.
        /// On both communication errors and timeouts it reconnects and retries once.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (null == CommandText)
            {
                CommandText = "";
            }

            // Example: Params = DBNull becomes "" here and then {""} below; Params = 5 is sent as
            // {5}; an object[] is sent as it is.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] parametros;
            if (Params is object[] && !(Params is DBNull))
            {
                parametros = (object[])Params;
            }
            else
            {
                parametros = new object[1];
                parametros[0] = Params;
            }

            try
            {
                // The array goes to the service by reference, but whatever it writes back stays in
                // parametros. After each successful call the caller's Params is reset to an empty
                // string.
                object salida = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return salida;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object salida2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return salida2;
            }
            catch (TimeoutException)
            {
                // A timeout here also rebuilds the connection and retries once, unlike the other
                // provider calls, which only report it.
                InicializaServer();
                object salida3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return salida3;
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Declared outside the try so the reconnect handler can resend the same array. The
            // array is already built by the time the service call can raise a communication error.
            object[] parametros = null;

            try
            {
                // Any non-DBNull Data is cast straight to object[]; a scalar fails the cast and is
                // reported as a COMException.
                if (!(Data is DBNull))
                {
                    parametros = (object[])Data;
                }
                else
                {
                    // Example: Data = DBNull is sent as the one-element array {""}.
                    parametros = new object[1];
                    parametros[0] = "";
                }

                return com.AS_DataRequest(ProviderName, parametros);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, parametros);
            }
            catch (TimeoutException ex3)
            {
                // A timeout is not retried; it is reported as the exception's type name followed
                // directly by the inactivity message.
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        /// <summary>
        /// Follows the same forward, reconnect-once and error-mapping steps as AS_DataRequest, with
        /// no argument conversion.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        /// <summary>
        /// Row and OwnerData are forwarded unchanged, and the retry after a reconnect sends the
        /// same values.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        /// <summary>
        /// Unlike the other provider calls, a communication error is not retried here. It is
        /// reported with its own message, and the channel stays as it is until a later reconnect
        /// replaces it.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.Message);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }
        #endregion

        #region Metodos Publicos

        /// <summary>
        /// Metodo Login del Program
        /// </summary>
        /// <param name="p_data_in">Arreglo de Entrada</param>
        /// <param name="p_data_out">Arreglo de Salida</param>
        /// <param name="p_txtError">Texto Indica si hay errores</param>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored for InicializaServer, so every explicit login changes the data used by
                // later automatic re-logins.
                g_data_in = p_data_in;
                object[] data_in = (object[])p_data_in;
                object[] data_out;
                int ret = com.ProgramLogin(data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // Communication errors and timeouts do not throw here. The method returns 0, the
                // output becomes the boxed integer 0 rather than an array, and the exception
                // message goes to p_txtError.
                p_data_out = 0;
                p_txtError = ex2.Message;
                return 0;
            }
            catch (TimeoutException ex3)
            {
                p_data_out = 0;
                p_txtError = ex3.Message;
                return 0;
            }
            catch (Exception ex4)
            {
                // Other errors, including an input that is not an object array, are thrown with
                // the message alone, without the type name that the other methods prepend.
                throw new COMException(ex4.Message);
            }
        }

        /// <summary>
        /// Metodo Generic
        /// </summary>
        /// <param name="pDataIN">Arreglo de Entrada</param>
        /// <param name="pDataOUT">Arreglo de Salida</param>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            try
            {
                object[] dataIN;
                // Example: DBNull is sent as {""}. Any other value that is not an object array
                // fails the cast and is reported as a COMException starting with
                // InvalidCastException's type name.
                if (pDataIN is DBNull)
                {
                    dataIN = new object[1];
                    dataIN[0] = "";
                }
                else
                {
                    dataIN = (object[])pDataIN;
                }

                object[] dataOUT;
                int ret = com.Generic(dataIN, out dataOUT);
                pDataOUT = dataOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // Communication errors are not retried here; like timeouts, they carry the
                // inactivity message.
                throw new COMException(ex2.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + ex4.Message);
            }
        }

        /// <summary>
        /// Metodo BuscarFechaServidor
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                // In this method and the ones below, the type name and the message are separated
                // by two spaces; the methods above join them directly.
                throw new COMException(ex2.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        /// <summary>
        /// Metodo ActualizarSalidas
        /// </summary>
        /// <param name="pStCodProg">Codigo del Programa</param>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        /// <summary>
        /// Metodo BuscarPathProgramaArreglo
        /// </summary>
        /// <param name="pArrPrograma">Arreglo de Entrada con Codigo del Programa</param>
        /// <param name="pStParams">Parametros</param>
        /// <param name="pStTipUsua">Tipo Usuario</param>
        /// <param name="pStCodUsua">Codigo Usuario</param>
        /// <param name="pDataOUT">Arreglo de Salida</param>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
           string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // pDataOUT is assigned only on success, because every failure path throws before
                // the caller could read it.
                object[] arrPrograma = (object[])pArrPrograma;
                object[] dataOut;
                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua,
                   pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        /// <summary>
        /// Metodo GenerarRMT
        /// </summary>
        /// <param name="pDataIN">Entrada de datos</param>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // A value that is not an object array fails this cast before any service call and
                // is reported with InvalidCastException's type name and message.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        /// <summary>
        /// Metodo AsignaEmpresa
        /// </summary>
        /// <param name="pDataIN">Entrada de datos</param>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex2)
            {
                throw new COMException(ex2.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex3)
            {
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        /// <summary>
        /// Like the data methods, retries once after reconnecting on a communication error; the input
        /// is cast again inside that handler because the try-block variable is out of scope there.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                int ret = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                int ret2 = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return ret2;
            }
            catch (TimeoutException ex3)
            {
                // The SQL may have run on the server before the reply timed out, so it is not run
                // again.
                throw new COMException(ex3.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex4)
            {
                throw new COMException(ex4.GetType().FullName + "  " + ex4.Message);
            }
        }

        #endregion
        /// <summary>
        /// Appended to the exception type name when a timeout is reported, and in some methods a
        /// communication error too; the text asks the user to sign in again.
        /// </summary>
        string MensajeInactividad = @"El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Initializes a new instance of the <see cref="AlbeVik"/> class.
        /// </summary>
        public AlbeVik()
        {
        }
        /// <summary>
        /// Inicializa el server y vuelve a iniciar sesion
        /// </summary>
        private void InicializaServer()
        {
            // Reuses the last host and port, so Set_Appserver must have run before any reconnect.
            // Logging in through ProgramLogin applies that method's own error handling to the
            // re-login.
            Set_Appserver(g_host, g_port);
            // Only a return of 1 counts as a failed login and is thrown with the server's error
            // text. A 0 returned for a communication or timeout failure passes, so the caller's
            // retry still goes ahead.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Inicializa la conexcion.
        /// </summary>
        /// <param name="valueA">The application server's host.</param>
        /// <param name="valueB">The application server's port.</param>
        public void Set_Appserver(string valueA, string valueB)
        {
            // Host and port are stored before the channel is built, so a later reconnect uses them
            // even if building the channel fails here.
            g_host = valueA;
            g_port = valueB;
            // The old channel is aborted rather than closed, which releases it at once and does
            // not throw if it is already faulted.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The contract requires sessions, so a new channel starts a new session; this is why
            // InicializaServer logs in again right after calling this method.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAlbeVikWCF>(g_host, g_port).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {

        }



        /// <summary>
        /// Releases the channel; does nothing when Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // Close throws on a faulted channel, so a faulted channel is aborted instead,
                // while a healthy one is closed gracefully and ends its session.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }
    }
}
