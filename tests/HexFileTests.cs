/*
 * Checks HexFile on a small Intel HEX sample. Load places records by segment or linear base, fills
 * gaps with 0xFFFF, zeroes the UserID and Config words and rejects bad lines by zero-based number.
 * Save writes the whole image, and SetPaquete reports a change. Words are built low byte first, so
 * bytes 00 01 read as 0x0100.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Supervisor
{
    public class HexFileTests
    {
        /// <summary>
        /// The segment record sets base 0x10000, so the record at offset 0xFBF8 lands at byte
        /// 0x1FBF8 = 130040, covering words 65020..65023.
        /// </summary>
        private const string MUESTRA =
            ":10000000000102030405060708090A0B0C0D0E0F78\n" +
            ":10001000101112131415161718191A1B1C1D1E1F68\n" +
            ":020000021000EC\n" +
            ":04000000AABBCCDDEE\n" +
            ":08FBF8000101010101010101FD\n" +
            ":00000001FF\n";

        private static HexFile Cargar(string texto)
        {
            HexFile hex = new HexFile();
            hex.Load(texto);
            return hex;
        }

        [Fact]
        public void LoadColocaRegistrosRellenaHuecosYLimpiaUserIDyConfig()
        {
            HexFile hex = Cargar(MUESTRA);

            List<UInt16> p = hex.Paquete(0);
            Assert.Equal(0x0100, p[0]);
            Assert.Equal(0x1F1E, p[15]);
            Assert.Equal(0xFFFF, p[16]);

            // Segmento 0x1000: byte 0x10000, palabra 0x8000
            p = hex.Paquete(0x8000);
            Assert.Equal(new UInt16[] { 0xBBAA, 0xDDCC, 0xFFFF }, p.GetRange(0, 3));

            // Direccion lineal extendida 0x0001: tambien byte 0x10000
            p = Cargar(":020000040001F9\n:04000000AABBCCDDEE\n:00000001FF").Paquete(0x8000);
            Assert.Equal(new UInt16[] { 0xBBAA, 0xDDCC, 0xFFFF }, p.GetRange(0, 3));

            // UserID en bytes 130044..130047 (palabra 65022)
            p = hex.Paquete(65020);
            // Words 65020 and 65021 keep the sample's 0x0101, words 65022 and 65023 are zeroed by
            // Load, and word 65024 has no record, so it is 0xFFFF.
            Assert.Equal(new UInt16[] { 0x0101, 0x0101, 0, 0, 0xFFFF }, p.GetRange(0, 5));

            // Config en bytes 261116..261119 (palabra 130558)
            p = hex.Paquete(130558);
            Assert.Equal(new UInt16[] { 0, 0, 0xFFFF }, p.GetRange(0, 3));
        }

        [Fact]
        public void LoadRechazaLineaSinDosPuntosYCrcIncorrecto()
        {
            Exception e = Assert.Throws<Exception>(() => Cargar("10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF"));
            Assert.Contains("Linea 0", e.Message);

            e = Assert.Throws<Exception>(() => Cargar(MUESTRA.Replace("1E1F68", "1E1F69")));
            Assert.Contains("Linea 1", e.Message);
            Assert.Contains("CRC", e.Message);
        }

        [Fact]
        public void SaveEscribeSegmentosYFinYSeVuelveACargarIgual()
        {
            List<string> lineas = Cargar(MUESTRA).Save();

            // Every byte of four 64 KiB segments is written in 16-byte records: 4096 lines per
            // segment, a segment record before each of the last three, and the end record, so 4 ×
            // 4096 + 3 + 1 = 16388. Gaps are written as FF, as lineas[2] shows.
            Assert.Equal(16388, lineas.Count);
            Assert.Equal(":10000000000102030405060708090A0B0C0D0E0F78", lineas[0]);
            Assert.Equal(":10002000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE0", lineas[2]);
            Assert.Equal(":020000021000EC", lineas[4096]);
            Assert.Equal(":020000022000DC", lineas[8193]);
            Assert.Equal(":020000023000CC", lineas[12290]);
            Assert.Equal(":00000001FF", lineas[16387]);

            Assert.Equal(lineas, Cargar(string.Join("\n", lineas)).Save());
        }

        [Fact]
        public void SetPaqueteGuardaEnElOrdenDePaqueteYDiceSiCambio()
        {
            HexFile hex = Cargar(MUESTRA);
            List<UInt16> original = hex.Paquete(0);

            Assert.False(hex.SetPaquete(0, hex.Paquete(0)));
            Assert.Equal(original, hex.Paquete(0));

            List<UInt16> cambiado = new List<UInt16>(original);
            cambiado[5] = 0x1234;
            Assert.True(hex.SetPaquete(0, cambiado));
            Assert.Equal(cambiado, hex.Paquete(0));
        }
    }
}
