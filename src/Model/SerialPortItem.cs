using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace FlowVision.Model
{
    /// <summary>
    /// A serial port polled by Monitor; only port, rate and isOnline are public data (and JSON).
    /// One Modbus RTU exchange runs at a time: Monitor and the HTTP handlers share the port.
    /// </summary>
    public class SerialPortItem
    {
        public string port { get; set; }
        public string rate { get; set; }
        public bool isOnline { get; set; }
        private SerialPort serial;
        private const int ReplyTimeout = 500;

        public SerialPort GetSerialInstance()
        {
            return serial;
        }

        /// <summary>
        /// Opens the port at rate, 8N1; the instance stays even when opening fails, so a later
        /// pass can see it closed and try again.
        /// </summary>
        public bool Open()
        {
            lock (this)
            {
                try
                {
                    serial?.Close();
                    serial = new SerialPort(port, Convert.ToInt32(rate), Parity.None, 8, StopBits.One);
                    serial.Open();
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(port + ": " + e.Message);
                    return false;
                }
            }
        }

        public void Close()
        {
            lock (this)
            {
                serial?.Close();
            }
        }

        public bool ModbusWrite(byte[] frame, bool wait)
        {
            return ModbusWrite(frame, wait, null, 0);
        }

        /// <summary>
        /// Sends frame with its CRC. With wait, reads the reply (function 3: address, 3, byte count,
        /// length data bytes, CRC; function 6: the echo) and hands its data bytes to callback, or
        /// null when no whole reply with the right address and CRC came in time. Returns whether
        /// one came. A port that fails to write is closed and the error thrown.
        /// </summary>
        public bool ModbusWrite(byte[] frame, bool wait, Action<byte[]> callback, int length)
        {
            byte[] data = null;
            lock (this)
            {
                byte[] request = frame.Concat(Crc(frame, frame.Length)).ToArray();
                try
                {
                    serial.DiscardInBuffer();
                    serial.Write(request, 0, request.Length);
                }
                catch (Exception)
                {
                    serial.Close();
                    throw;
                }
                if (!wait)
                {
                    return true;
                }
                int dataStart = frame[1] == 3 ? 3 : 2;
                byte[] reply = new byte[frame[1] == 3 ? 5 + length : 8];
                int got = 0;
                var watch = Stopwatch.StartNew();
                while (got < reply.Length && watch.ElapsedMilliseconds < ReplyTimeout)
                {
                    if (serial.BytesToRead > 0)
                    {
                        got += serial.Read(reply, got, Math.Min(serial.BytesToRead, reply.Length - got));
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                }
                byte[] crc = Crc(reply, reply.Length - 2);
                if (got == reply.Length && reply[0] == frame[0] && reply[1] == frame[1] && crc[0] == reply[reply.Length - 2] && crc[1] == reply[reply.Length - 1])
                {
                    data = reply.Skip(dataStart).Take(reply.Length - 2 - dataStart).ToArray();
                }
            }
            callback?.Invoke(data);
            return data != null;
        }

        /// <summary>
        /// Modbus CRC-16 of the first count bytes, low byte first.
        /// </summary>
        private static byte[] Crc(byte[] bytes, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
