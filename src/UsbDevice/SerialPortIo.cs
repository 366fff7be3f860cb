namespace FensaZa.UsbDevice
{
    using System.IO.Ports;

    /// <summary>
    /// The device's virtual COM port, open as soon as it is constructed.
    /// </summary>
    public class SerialPortIo : SerialPort
    {
        public SerialPortIo(string portName) : base(portName)
        {
            this.Open();
        }
    }
}
