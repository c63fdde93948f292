// Does the desktop client's part, which would reach KNmParme through COM:
// dotnet run --project example -- <host> <port> <user> <password> "<sql>"
using System;
using KNmParmeBD;

KNmParme server = new KNmParme();
server.Set_Appserver(args[0], args[1]);
int login = server.ProgramLogin(new object[] { args[2], args[3] }, out object dataOut, out string error);
Console.WriteLine("ProgramLogin: " + login + " " + error);
if (login == 1)
    return 1;
Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
if (server.EjecutarSQL(new object[] { args[4] }, out object rows, out error) == 0)
    foreach (object[] row in (object[])rows)
        Console.WriteLine(string.Join(" | ", row));
else
    Console.WriteLine(error);
server.Dispose();
return 0;
