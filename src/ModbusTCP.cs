/*
 * Modbus TCP client over one TcpClient. Read and Write build a request that starts with the unit
 * id. CrearMensajeTCP puts a transaction id, a protocol id of 0 and a length in front of it.
 * EnvioRespuestaR sends the frame through EnvioRespuesta, which connects on demand and checks the
 * reply's id and length. Any failure gives an empty reply, which Read turns into an empty list and
 * Write into false. After a failure the closed TcpClient is replaced with a new one, so a later
 * Conectar can connect again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Supervisor
{
    public class ModbusTCP
    {
        private TcpClient                           conexion;               //Conexión actual usada para Modbus.
        private byte                                esclavo;
        private string                              destino;
        private ushort                              puerto;
        private ushort identificador;
        private int                                 timeout;                //Tiempo de espera para envío de mensaje modbus

        /// <summary>
        /// Port 502 is the standard Modbus TCP port. The transaction id starts at 1 and the read
        /// timeout is 6000 ms.
        /// </summary>
        public ModbusTCP(string sip = "", ushort _puerto = 502, byte _esclavo = 1)
        {
            destino = sip;
            esclavo = _esclavo;
            puerto = _puerto;
            identificador = 1;
            timeout = 6000;

            conexion = new TcpClient();
        }
        public bool Conectar()
        {
            if (Conectado)
                return true;
            try
            {
                // Waits at most 5 s. On timeout the client is closed and replaced so the next call
                // starts clean.
                var result = conexion.BeginConnect(destino, puerto, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!success)
                {
                    conexion.Close();
                    conexion = new TcpClient();
                    return false;
                }
                // EndConnect throws if the connection failed, which the catch below handles the
                // same way as a timeout.
                conexion.EndConnect(result);
            }
            catch
            {
                conexion.Close();
                conexion = new TcpClient();
                return false;
            }

            return Conectado;
        }

        public bool Desconectar()
        {
            conexion.Close();

            conexion = new TcpClient();

            return true;
        }

        public bool Conectado { get { return conexion.Connected; } }

        public byte Esclavo { get { return esclavo; } set { esclavo = value; } }

        /// <summary>
        /// The length field counts mensajeApp, which already starts with the unit id. For a 6-byte
        /// read request the frame is 12 bytes with length 6. identificador wraps from 65535 to 0.
        /// </summary>
        private List<byte> CrearMensajeTCP(List<byte> mensajeApp)
        {
            List<byte> result = new List<byte>();

            result.AddRange(Endians.Uint16ToArray(identificador));
            identificador++;
            result.AddRange(Endians.Uint16ToArray(0));
            result.AddRange(Endians.Uint16ToArray((ushort)mensajeApp.Count()));
            result.AddRange(mensajeApp);
            
            return result;
        }
        public List<UInt16> Read(byte funcion, UInt16 inicio, UInt16 tamano)
        {
            List<UInt16> result = new List<UInt16>();
            List<byte> comando = new List<byte>();
            comando.Add(esclavo);
            comando.Add(funcion);
            comando.AddRange(Endians.Uint16ToArray(inicio));
            comando.AddRange(Endians.Uint16ToArray(tamano));

            List<byte> respuesta = EnvioRespuestaR(comando, 3);

            // A valid reply holds the unit id, the function, a byte count and 2 bytes per
            // register, so 23 bytes for 10 registers. An exception reply or any other size gives
            // an empty list.
            if (respuesta.Count() != tamano * 2 + 3)
                return result;

            byte[] r = respuesta.ToArray();

            for (int i = 0; i < tamano; i++)
            {
                result.Add(Endians.ArrayRegistro(r, 3 + i * 2, true));
            }

            return result;
        }

        public bool Write(byte funcion, UInt16 inicio, List<UInt16> datos)
        {
            List<byte> comando = new List<byte>();
            comando.Add(esclavo);
            comando.Add(funcion);
            comando.AddRange(Endians.Uint16ToArray(inicio));

            // Function 6 sends just datos[0], so datos must not be empty. Other functions send a
            // quantity, then a byte count, then the values, e.g. 3 values give quantity 3 and byte
            // count 6.
            if (funcion == 6)       //Escribir registro
                comando.AddRange(Endians.Uint16ToArray(datos[0]));
            else
            {
                comando.AddRange(Endians.Uint16ToArray((ushort)datos.Count()));
                comando.Add((byte)(datos.Count() * 2));
                foreach (ushort v in datos)
                    comando.AddRange(Endians.Uint16ToArray(v));
            }

            List<byte> respuesta = EnvioRespuestaR(comando);

            // Replies to functions 6 and 16 echo the address and the value or quantity, so they
            // hold at least 6 bytes. An exception reply sets the high bit of the function byte and
            // so returns false.
            if (respuesta.Count() < 6)
                return false;

            if (respuesta[1] == 6)      //Función
                return true;

            if (respuesta[1] == 16)      //Función
                return true;

            return false;
        }

        /*El envío de mensaje puede fallar porque el modbus esta ocupado. Se debe intentar varias veces antes de reportar que no se puede establecer comunicación*/
        private List<byte> EnvioRespuestaR(List<byte> mensaje, int intentos = 3)
        {
            // Only exceptions cause a retry, after a disconnect; an empty reply from a failed
            // check is returned at once without retrying, also after a disconnect so no unread
            // bytes are left in the stream for the next exchange.
            int i = 0;

            while (i < intentos)
            {
                try
                {
                    List<byte> r = EnvioRespuesta(mensaje);
                    if (r.Count == 0)
                        Desconectar();
                    return r;
                }
                catch
                {
                    Desconectar();
                }

                i++;
            }

            // Reached only when every attempt threw.
            return new List<byte>();
        }

        /*Envío de mensaje y respuesta. Se usa solo entre Conectar y desconectar*/
        private List<byte> EnvioRespuesta(List<byte> mensaje)
        {
            List<byte> respuesta = new List<byte>();

            // Conectar returns at once when already connected, so each exchange reconnects only
            // when needed.
            if (!Conectar())
                return respuesta;

            NetworkStream ns = conexion.GetStream();
            // A read that times out throws, and EnvioRespuestaR then disconnects and retries.
            ns.ReadTimeout = timeout;
            if (!ns.CanWrite)
                return respuesta;

            byte[] buf = CrearMensajeTCP(mensaje).ToArray();
            // Read back from the frame because CrearMensajeTCP has already advanced identificador.
            UInt16 id = Endians.ArrayRegistro(buf, 0, true);

            ns.Write(buf, 0, buf.Length);

            if (!ns.CanRead)
                return respuesta;

            byte[] header = new byte[6];
            // A reply may arrive split across several reads.
            int ltotal = LeerCompleto(ns, header, 6);

            if (ltotal != 6)
                return respuesta;

            // Drops a reply whose transaction id does not match this request, such as a late
            // answer to an earlier one.
            if (Endians.ArrayRegistro(header, 0, true) != id)
                return respuesta;

            // The length counts the unit id and the reply body, so it must be at least 2 (unit id
            // and function). A reply to a 10-register read gives 23.
            int lbytes = Endians.ArrayRegistro(header, 4, true);

            if ((lbytes < 2) || (lbytes > 255))
                return respuesta;

            byte[] response = new byte[lbytes];
            ltotal = LeerCompleto(ns, response, lbytes);

            if (ltotal != lbytes)
                return respuesta;

            return response.ToList();
        }

        /*Lee del stream hasta completar la cantidad pedida o hasta que se cierre la conexión*/
        private int LeerCompleto(NetworkStream ns, byte[] buffer, int cantidad)
        {
            // Returns less than cantidad only when Read returns 0, which happens when the peer has
            // closed the connection.
            int ltotal = 0;

            while (ltotal < cantidad)
            {
                int n = ns.Read(buffer, ltotal, cantidad - ltotal);
                if (n == 0)
                    break;
                ltotal += n;
            }

            return ltotal;
        }
    }
}
