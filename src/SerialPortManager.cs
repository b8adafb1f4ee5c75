using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

/// <summary>
/// Wraps one serial port. defaultPortName is the device's port; setting it tells PortChanged.
/// </summary>
public class SerialPortManager
{
    public static Action<string> PortChanged;
    private static string portName = "";
    private SerialPort serialPort;

    public static string defaultPortName
    {
        get { return portName; }
        set
        {
            portName = value;
            PortChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Looks for ports once a second until one exists, or gives an empty list when cancelled.
    /// </summary>
    public static List<string> GetAvailablePorts(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            string[] ports = SerialPort.GetPortNames();
            if (ports.Length > 0)
            {
                return ports.ToList();
            }
            token.WaitHandle.WaitOne(1000);
        }
        return new List<string>();
    }

    public void Open(string name, int baudRate)
    {
        serialPort = new SerialPort(name, baudRate);
        serialPort.ReadTimeout = 1000;
        serialPort.Open();
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        serialPort.Write(buffer, offset, count);
    }

    /// <summary>
    /// Gives -1 when nothing comes within the read timeout.
    /// </summary>
    public int ReadByte()
    {
        try
        {
            return serialPort.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
    }

    public string ReadLine()
    {
        return serialPort.ReadLine();
    }

    public void Close()
    {
        serialPort.Close();
    }
}
