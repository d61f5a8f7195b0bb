/*
 * Keeps a 256 KiB memory image that it reads from and writes back to Intel HEX text, and that
 * callers access as packets of 16-bit little-endian words. Load fills the image in address order,
 * padding gaps with 0xFF through FillTo and checking each record's checksum. Save writes the whole
 * image out as four 64 KiB blocks of 16-byte records. Paquete and SetPaquete take word addresses,
 * so word address direccion maps to byte 2*direccion.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Supervisor
{
    class HexFile
    {
        /// <summary>
        /// Words per packet, so one packet covers 128 bytes of the image.
        /// </summary>
        public const int TAMANO_PAQUETE = 64;

        private string          texto;
        private byte[]          contenido;              //Arreglo de bytes del contenido en el archivo. 256K bytes
        /// <summary>
        /// Count of bytes already set in contenido; FillTo pads with 0xFF from this index, so Load
        /// depends on records arriving in address order.
        /// </summary>
        private int             lcontenido;

        #region Conversiones internas
        /// <summary>
        /// Accepts either letter case; any other character throws, which makes Load fail on
        /// malformed text.
        /// </summary>
        private int HexChar(char c)
        {
            if ((c >= '0') && (c <= '9'))
                return c - '0';
            if ((c >= 'a') && (c <= 'f'))
                return c - 'a' + 10;
            if ((c >= 'A') && (c <= 'F'))
                return c - 'A' + 10;                
            throw new Exception("Valor Hex no reconocido: " + c);
        }

        /// <summary>
        /// Reads two digits as one byte, e.g. "3F" gives 3*16+15 = 63.
        /// </summary>
        private int HexValue(string s, int offset)
        {
            return HexChar(s[offset]) * 16 + HexChar(s[offset + 1]);
        }

        /// <summary>
        /// Reads four digits high byte first, e.g. "0100" gives 1*256+0 = 256.
        /// </summary>
        private int HexRegister(string s, int offset)
        {
            return HexValue(s, offset) * 256 + HexValue(s, offset + 2);
        }

        /// <summary>
        /// Callers pass only nibbles 0..15, which are turned into uppercase digits.
        /// </summary>
        private char HexChar(byte b)
        {
            if (b < 10)
                return (char)('0' + b);
            else
                return (char)('A' + b - 10);
        }

        private string HexString(byte b)
        {
            return HexChar((byte)(b / 16)).ToString() + HexChar((byte)(b % 16)).ToString();
        }
        #endregion

        public HexFile()
        {
            contenido = new byte[256 * 1024];
        }

        public void Load(string text)
        {
            texto = text;
            lcontenido = 0;
            // Fields are read at fixed positions: the count at 1, the address at 3, the type at 7,
            // data from 9, and the checksum right after the data.
            string[] l = texto.Split('\n');
            int linea = 0;
            int segmento = 0;

            foreach (string s in l)
            {
                if (s[0] != ':')
                    throw new Exception("Linea " + linea + "no comienza con :");

                int lchunk = HexValue(s, 1);
                int offset = HexRegister(s, 3);
                int marca = HexValue(s, 7);

                if (marca == 1)         //Fin de archivo
                    break;
                if (marca == 2)         //Segmento
                {
                    // The value times 16 is added to the addresses of later data records.
                    segmento = HexRegister(s, 9) * 16;
                    continue;
                }
                if (marca == 4)         //Direccion lineal extendida
                {
                    // The value becomes the upper 16 bits of later data addresses.
                    segmento = HexRegister(s, 9) * 65536;
                    continue;
                }

                // The checksum sums the count, the type, both address bytes and every data byte.
                // Its low byte's two's complement must equal the record's last byte. For example,
                // count 2, address 0, type 0 and data 01 02 give a sum of 5, so the record must
                // end in FB.
                int crc = lchunk + marca + HexValue(s, 3) + HexValue(s, 5);
                // Pads with 0xFF up to where this record starts.
                FillTo(offset + segmento);
                for (int i = 0; i < lchunk; i++)
                {
                    byte v = (byte)HexValue(s, 9 + i * 2);
                    contenido[offset + segmento + i] = v;
                    lcontenido++;
                    crc += v;
                }
                crc &= 0xff;
                int ncrc = ((crc ^ 0xff) + 1) & 0xff;

                if (HexValue(s, 9 + lchunk * 2) != ncrc)
                    throw new Exception("Linea " + linea + ". CRC incorrecto.");

                linea++;
            }
            // Pads the rest of the image so unset areas read as 0xFF.
            FillTo(256 * 1024);

            //Limpiando palabras de configuracion y UserID de lectura previa
            for (int i = 0; i < 4; i++)
            {
                contenido[130044 + i] = 0;      //UserID
                contenido[261116 + i] = 0;      //Config
            }
        }

        /// <summary>
        /// Produces 4096 records per block for four blocks, plus three type-2 records and the final
        /// end record, which makes 16388 lines. Load can read these back.
        /// </summary>
        public List<string> Save()
        {
            List<string> result = new List<string>();

            //Codigo, UserID y configuracion sin identacion
            for (int s = 0; s < 4; s++)
            {
                if (s == 1)      //UserID
                    result.Add(":020000021000EC");
                if (s == 2)      //Configuracion
                    result.Add(":020000022000DC");
                if (s == 3)      // Segmento 3 de palabras de configuracion
                    result.Add(":020000023000CC");

                for (int b = 0; b < 0x10000; b += 16)
                {
                    string res;
                    // The sum starts at 16 because every record holds 0x10 data bytes; type 00
                    // adds nothing.
                    int crc = 16;
                    byte dirh = (byte)(b / 256);
                    byte dirl = (byte)(b % 256);

                    crc += dirh + dirl;
                    res = ":10" + HexString(dirh) + HexString(dirl) + "00";
                    for (int l = 0; l < 16; l++)
                    {
                        crc += contenido[s * 65536 + b + l];
                        res += HexString(contenido[s * 65536 + b + l]);

                    }
                    crc &= 0xff;
                    // A sum of 0 gives 256 here, and the cast to byte below writes it as 00.
                    int ncrc = (crc ^ 0xff) + 1;
                    res += HexString((byte)ncrc);
                    result.Add(res);
                }
            }

            result.Add(":00000001FF");

            return result;
        }

        /// <summary>
        /// Does nothing when pos is at or below lcontenido.
        /// </summary>
        private void FillTo(int pos)
        {
            while (lcontenido < pos)
            {
                contenido[lcontenido] = 0xff;
                lcontenido++;
            }
        }

        /// <summary>
        /// Word i is low byte + high byte * 256, so bytes 34 12 give 0x1234. direccion + 64 must
        /// not exceed 131072, or the index runs past the image.
        /// </summary>
        public List<UInt16> Paquete(int direccion)
        {
            List<UInt16> data = new List<ushort>();

            for (int i = 0; i < TAMANO_PAQUETE; i++)
                data.Add((ushort)(contenido[(direccion + i) * 2] + contenido[(direccion + i) * 2 + 1] * 256));

            return data;
        }

        /// <summary>
        /// Returns true if any byte changed. The low byte is stored first, in the order Paquete
        /// reads.
        /// </summary>
        public bool SetPaquete(int direccion, List<UInt16> datos)
        {
            bool diferencias = false;
            // datos must hold at least TAMANO_PAQUETE values.
            for (int i = 0; i < TAMANO_PAQUETE; i++)
            {
                if (contenido[(direccion + i) * 2] != datos[i]%256)
                {
                    contenido[(direccion + i) * 2] = (byte)(datos[i] % 256);
                    diferencias = true;
                }
                
                if (contenido[(direccion + i) * 2 + 1] != datos[i]/256)
                {
                    contenido[(direccion + i) * 2 + 1] = (byte)(datos[i] / 256);
                    diferencias = true;
                }
            }

            return diferencias;
        }


    }
}
