// Stand-in application server's operations: one instance per connection, that is per session.
// Data lives in the server's in-memory SQLite database; a provider is the table of that name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using KNmParmeBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class Service : IKNmParmeWCF
    {
        private readonly SqliteConnection db;
        private string user;
        private string company;

        public Service(SqliteConnection db)
        {
            this.db = db;
        }

        public bool LoggedIn
        {
            get { return user != null; }
        }

        /// <summary>
        /// Runs SQL whose parameters are named $1, $2, … and bound in order; SQL NULL comes back as null.
        /// </summary>
        private object[] Query(string sql, params object[] values)
        {
            lock (db)
            {
                using SqliteCommand command = db.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$" + (i + 1), values[i] ?? DBNull.Value);
                using SqliteDataReader reader = command.ExecuteReader();
                List<object> rows = new List<object>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
                return rows.ToArray();
            }
        }

        /// <summary>
        /// Query for the provider operations, whose SQL errors go back as faults.
        /// </summary>
        private object[] Data(string sql, object values)
        {
            try
            {
                return Query(sql, values as object[] ?? (values == null ? new object[0] : new[] { values }));
            }
            catch (SqliteException ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        private static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object[] rows = (object[])Delta;
            if (rows.Length > 0)
                Data("CREATE TABLE IF NOT EXISTS " + Table(ProviderName) + " ("
                    + string.Join(", ", ((object[])rows[0]).Select((v, i) => "C" + (i + 1))) + ")", null);
            List<object> failed = new List<object>();
            foreach (object[] row in rows)
            {
                try
                {
                    Query("INSERT INTO " + Table(ProviderName) + " VALUES ("
                        + string.Join(", ", row.Select((v, i) => "$" + (i + 1))) + ")", row);
                }
                catch (SqliteException)
                {
                    failed.Add(row);
                }
            }
            ErrorCount = failed.Count;
            return failed.Count == 0 ? null : failed.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] rows = Data(CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText, Params);
            if (Count >= 0)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return ((object[])this.Data("SELECT COUNT(*) FROM " + Table(ProviderName), null)[0])[0];
        }

        /// <summary>
        /// The contract gives this operation no known types, so the names go back as one string,
        /// separated by commas.
        /// </summary>
        public object AS_GetProviderNames()
        {
            return string.Join(",", Data("SELECT name FROM sqlite_master WHERE type = 'table'", null).Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Data("SELECT name FROM pragma_table_info($1)", ProviderName).Select(r => ((object[])r)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string key = Convert.ToString(((object[])Row)[0], CultureInfo.InvariantCulture);
            return Data("SELECT * FROM " + Table(ProviderName), null)
                .FirstOrDefault(r => Convert.ToString(((object[])r)[0], CultureInfo.InvariantCulture) == key);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Data(CommandText, Params);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user };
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
            Query("CREATE TABLE IF NOT EXISTS SALIDAS (PROGRAMA, USUARIO, EMPRESA, FECHA)");
            Query("INSERT INTO SALIDAS VALUES ($1, $2, $3, $4)", pStCodProg, user, company, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(AppContext.BaseDirectory, p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Query("CREATE TABLE IF NOT EXISTS RMT (ITEM)");
            foreach (object item in pDataIN)
                Query("INSERT INTO RMT VALUES ($1)", item);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = Convert.ToString(pDataIN[0], CultureInfo.InvariantCulture);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
