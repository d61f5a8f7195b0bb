/*
 * Tests ModbusTCP against a Python stub started once per test class and, in one test, a hand-built
 * listener. xUnit makes a new test instance and client for each test, but the stub and its
 * registers are shared, so tests use separate addresses. Failures show as an empty list from Read
 * and as false from Write or Conectar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Supervisor
{
    /// <summary>
    /// Arranca stubs/modbus_server.py en un puerto libre de 127.0.0.1 y lo detiene al final.
    /// </summary>
    public class ServidorModbus : IDisposable
    {
        public readonly ushort Puerto = PuertoLibre();
        private readonly Process proceso;

        public ServidorModbus()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "modbus_server.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));

            proceso = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                Path.Combine(dir, "stubs", "modbus_server.py") + " " + Puerto) { UseShellExecute = false });

            // Waits for the stub to accept connections: up to 100 tries 100 ms apart, about 10 s,
            // after which the constructor returns anyway.
            for (int i = 0; i < 100 && !new ModbusTCP("127.0.0.1", Puerto).Conectar(); i++)
                Thread.Sleep(100);
        }

        public static ushort PuertoLibre()
        {
            // Port 0 lets the system choose a free port; the listener is then stopped so the stub
            // can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            ushort puerto = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        public void Dispose()
        {
            proceso.Kill();
            proceso.WaitForExit();
        }
    }

    public class ModbusTCPTests : IClassFixture<ServidorModbus>
    {
        private readonly ModbusTCP modbus;

        public ModbusTCPTests(ServidorModbus servidor)
        {
            modbus = new ModbusTCP("127.0.0.1", servidor.Puerto);
        }

        [Fact]
        public void EscribeConFunciones16y6YLeeConFuncion3()
        {
            Assert.True(modbus.Write(16, 300, new List<UInt16> { 1, 0xABCD, 3 }));
            Assert.True(modbus.Write(6, 302, new List<UInt16> { 0x1234 }));

            Assert.Equal(new List<UInt16> { 1, 0xABCD, 0x1234 }, modbus.Read(3, 300, 3));
        }

        [Fact]
        public void Funcion4LeeRegistrosDeEntrada()
        {
            Assert.True(modbus.Write(16, 400, new List<UInt16> { 7, 8 }));

            // Input registers read with function 4 are apart from the holding registers written
            // with function 16, so address 400 still reads 0.
            Assert.Equal(new List<UInt16> { 0, 0 }, modbus.Read(4, 400, 2));
        }

        [Fact]
        public void RespuestaDeExcepcionDaListaVaciaYFalse()
        {
            // Two registers from 65535 pass the end of the address space, so the stub answers with
            // an exception.
            Assert.Empty(modbus.Read(3, 65535, 2));
            Assert.False(modbus.Write(16, 65535, new List<UInt16> { 1, 2 }));
        }

        [Fact]
        public void SinServidorNoConectaNiLee()
        {
            ModbusTCP nadie = new ModbusTCP("127.0.0.1", ServidorModbus.PuertoLibre());

            Assert.False(nadie.Conectar());
            Assert.Empty(nadie.Read(3, 0, 1));
        }

        [Fact]
        public void TrasDesconectarVuelveAConectar()
        {
            Assert.True(modbus.Conectar());
            modbus.Desconectar();
            Assert.False(modbus.Conectado);

            Assert.Single(modbus.Read(3, 0, 1));
            Assert.True(modbus.Conectado);
        }

        [Fact]
        public void RespuestaPartidaSeCompletaYConIdentificadorAjenoSeReconecta()
        {
            TcpListener servidor = new TcpListener(IPAddress.Loopback, 0);
            servidor.Start();
            List<TcpClient> conexiones = new List<TcpClient>();
            // Cada conexion responde en dos partes; la primera con otro identificador
            Thread hilo = new Thread(() =>
            {
                // Stop in the finally block makes a pending AcceptTcpClient throw; the empty catch
                // lets the thread end so Join returns.
                try
                {
                    for (int c = 0; c < 2; c++)
                    {
                        conexiones.Add(servidor.AcceptTcpClient());
                        NetworkStream ns = conexiones[c].GetStream();
                        byte[] pedido = new byte[12];
                        ns.Read(pedido, 0, 12);
                        // Byte 1 is the low byte of the transaction identifier; XOR with 1 - c
                        // changes it on the first connection only. Length 5 counts the unit,
                        // function and byte count plus two data bytes.
                        byte[] r = { pedido[0], (byte)(pedido[1] ^ (1 - c)), 0, 0, 0, 5, 1, 3, 2, 0x12, 0x34 };
                        // Sending 4 bytes, pausing, then sending the rest makes the client gather
                        // a reply that arrives in parts.
                        ns.Write(r, 0, 4);
                        Thread.Sleep(100);
                        ns.Write(r, 4, r.Length - 4);
                    }
                }
                catch
                {
                }
            });
            hilo.Start();

            try
            {
                ModbusTCP cliente = new ModbusTCP("127.0.0.1", (ushort)((IPEndPoint)servidor.LocalEndpoint).Port);
                // The foreign identifier gives an empty list and drops the connection, so the next
                // Read opens the second connection and gets 0x1234.
                Assert.Empty(cliente.Read(3, 0, 1));
                Assert.Equal(new List<UInt16> { 0x1234 }, cliente.Read(3, 0, 1));
            }
            finally
            {
                servidor.Stop();
                hilo.Join();
                conexiones.ForEach(t => t.Close());
            }
        }
    }
}
