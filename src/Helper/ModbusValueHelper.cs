using System;

namespace FlowVision.Helper
{
    class ModbusValueHelper
    {
        /// <summary>
        /// Reads register address of a Modbus reply's data (two bytes a register, high byte first)
        /// as type: "Signed" a 16-bit two's complement value, "Long" a 32-bit one spanning this
        /// register (high word) and the next.
        /// </summary>
        public static long Read(byte[] data, int address, string type)
        {
            int i = address * 2;
            switch (type)
            {
                case "Signed":
                    return (short)(data[i] << 8 | data[i + 1]);
                case "Long":
                    return data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
                default:
                    throw new ArgumentException("Unknown register type: " + type);
            }
        }
    }
}
