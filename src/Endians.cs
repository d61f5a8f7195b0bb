using System;

namespace Supervisor
{
    static class Endians
    {
        /// <summary>
        /// Los dos bytes del valor, el alto primero (orden Modbus).
        /// </summary>
        public static byte[] Uint16ToArray(UInt16 valor)
        {
            return new byte[] { (byte)(valor / 256), (byte)(valor % 256) };
        }

        /// <summary>
        /// El registro de 16 bits en buffer[offset]; con altoPrimero el byte alto va primero (orden Modbus).
        /// </summary>
        public static UInt16 ArrayRegistro(byte[] buffer, int offset, bool altoPrimero)
        {
            if (altoPrimero)
                return (UInt16)(buffer[offset] * 256 + buffer[offset + 1]);
            else
                return (UInt16)(buffer[offset] + buffer[offset + 1] * 256);
        }
    }
}
