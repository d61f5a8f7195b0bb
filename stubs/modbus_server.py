#!/usr/bin/python3
# Stand-in for the device: a plain Modbus TCP server on 127.0.0.1 at the port given as its
# argument, with 65536 holding and 65536 input registers addressed from 0.
import sys
from pymodbus.datastore import ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartTcpServer

contexto = ModbusServerContext(slaves=ModbusSlaveContext(zero_mode=True), single=True)
StartTcpServer(context=contexto, address=("127.0.0.1", int(sys.argv[1])))
