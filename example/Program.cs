/*
 * Prints the zone list and the driver, owner and vehicle lookups for a cedula from a data folder,
 * then optionally saves a guide read from XML.
 */
using System;
using System.Data;
using QuavoTia;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- FOLDER CEDULA [GUIA.xml]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DataLocal local = new DataLocal(args[0]);
            Console.WriteLine(local.getZonas());
            Console.WriteLine(local.getChofer(args[1]));
            Console.WriteLine(local.getPropietario(args[1]));
            Console.WriteLine(local.getVehiculo(args[1]));
            if (args.Length > 2)
            {
                DataSet guia = new DataSet();
                guia.ReadXml(args[2]);
                // An empty DataSet goes as the first argument, so no line is marked for deletion;
                // the printed reply is OK or an error message.
                Console.WriteLine(local.GuardarGuiaPDA(new DataSet(), guia));
            }
        }
    }
}
