/*
 * Configures a new serial port object for 9600 baud with no parity, one stop bit and no handshake,
 * then raises an event carrying the port name.
 */
using System.IO.Ports;

namespace LORVAVIA
{
    public delegate void OnSerialPortChangeHandler(string portName);

    partial class Controller
    {
        public event OnSerialPortChangeHandler OnSerialPortChange;

        SerialPort sp;

        public void setSerialPort(string portName)
        {
            // Replaces any earlier port object; nothing here opens the port.
            sp = new SerialPort();
            sp.PortName = portName;
            sp.BaudRate = 9600;
            sp.Parity = Parity.None;
            sp.StopBits = StopBits.One;
            sp.Handshake = Handshake.None;

            if (OnSerialPortChange != null)
            {
                OnSerialPortChange(portName);
            }
        }
    }
}
