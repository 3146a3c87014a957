/*
 * Declares the COM-visible contract, with a fixed GUID, for channel setup and the non-provider
 * service calls that AlbeVik implements. Array data crosses COM as object, and the implementation
 * casts it to object[] before each service call.
 */
using System;
using System.Runtime.InteropServices;

namespace EvdeRa
{
    [ComVisible(true)]
    [Guid("4FA27C6D-E22C-4C84-B95C-9BF74F3B2D5E")]
    public interface IAlbeVik
    {  
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
           string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
