/*
 * Declares the contract that COM clients see on KNmParme under a fixed GUID: they pick the server
 * host and port, log in, and pass object arrays to remote operations, with results returned
 * through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmParmeBD
{
    [ComVisible(true)]
    [Guid("4A1FAD25-0B77-42E9-B3B6-6217F8221FEB")]
    public interface IKNmParme
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
