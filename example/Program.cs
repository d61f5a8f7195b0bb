/*
 * Sends a HEX image to a Modbus TCP device and reads it back. The file is loaded into a HexFile,
 * and each whole packet below register 65536 is written with function 16. The same range is then
 * read with function 3 and stored into the image, which is saved to the output path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Supervisor
{
    /// <summary>
    /// Ejemplo: envia una imagen HEX al dispositivo en paquetes, la lee de vuelta y la guarda.
    /// Uso: Example.exe ENTRADA.hex HOST PUERTO SALIDA.hex
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            HexFile hex = new HexFile();
            hex.Load(File.ReadAllText(args[0]));

            ModbusTCP modbus = new ModbusTCP(args[1], ushort.Parse(args[2]));
            if (!modbus.Conectar())
            {
                Console.WriteLine("No se puede conectar con " + args[1] + ":" + args[2]);
                return 1;
            }

            int paquetes = 0;
            // The bound keeps every packet below register 65536, so the ushort cast never wraps; a
            // tail shorter than one packet is not sent.
            for (int direccion = 0; direccion + HexFile.TAMANO_PAQUETE <= 65536; direccion += HexFile.TAMANO_PAQUETE)
            {
                if (!modbus.Write(16, (ushort)direccion, hex.Paquete(direccion)))
                {
                    Console.WriteLine("Error escribiendo el paquete en " + direccion);
                    return 1;
                }
                paquetes++;
            }

            int diferentes = 0;
            for (int direccion = 0; direccion + HexFile.TAMANO_PAQUETE <= 65536; direccion += HexFile.TAMANO_PAQUETE)
            {
                List<UInt16> datos = modbus.Read(3, (ushort)direccion, HexFile.TAMANO_PAQUETE);
                if (datos.Count < HexFile.TAMANO_PAQUETE)
                {
                    Console.WriteLine("Error leyendo el paquete en " + direccion);
                    return 1;
                }
                // SetPaquete stores the read values and returns true when they differ from the
                // image, so the saved file reflects what the device holds.
                if (hex.SetPaquete(direccion, datos))
                    diferentes++;
            }

            File.WriteAllLines(args[3], hex.Save());
            modbus.Desconectar();

            Console.WriteLine("Paquetes escritos: " + paquetes + ". Paquetes diferentes: " + diferentes + ".");
            return 0;
        }
    }
}
