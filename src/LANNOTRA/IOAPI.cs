/*
 * Owns the open serial ports and the per-port module lists, and performs one request and reply per
 * call. doDCONCmd and doModbusCmd look up the port by io.usePort, so uart_Open must have succeeded
 * for that port first. Both clear the input buffer before sending so that the reply read belongs
 * to this request, and both record the raw command and reply in the CmdDebug passed in. Results
 * are short codes shared with Protocol, where 0 means a well-formed reply arrived.
 */
using System;
using System.Collections;
using System.IO.Ports;

namespace LANNOTRA
{
    /// <summary>
    /// 串口、DCON 与 Modbus 命令的收发，以及每个通信口上找到的模块
    /// 通信口 n 即串口设备 "COM" + n（Linux 上为工作目录中的路径）
    /// </summary>
    public static class IOAPI
    {
        /// <summary>
        /// Keys are boxed short port numbers, so lookups must also use short values to match.
        /// </summary>
        private static Hashtable ports = new Hashtable();      //通信口号 → SerialPort
        private static Hashtable clients = new Hashtable();    //"接口:通信口" → ClientInterface

        /// <summary>
        /// 以 115200, 8, N, 1 打开通信口，0 表示成功
        /// </summary>
        public static short uart_Open(short port)
        {
            return uart_Open(port, 115200, 8, 0, 1);
        }

        public static short uart_Open(short port, int baudrate, byte dataBit, byte parity, byte stopBit)
        {
            // Closing first lets a port be reopened with new settings without a second SerialPort
            // holding it.
            uart_Close(port);
            try
            {
                SerialPort sp = new SerialPort("COM" + port.ToString(), baudrate, (Parity)parity, dataBit, (StopBits)stopBit);
                sp.Open();
                ports[port] = sp;
                return 0;
            }
            catch (Exception)
            {
                // Any failure to create or open the port returns 2 and leaves the port out of the
                // table.
                return 2;
            }
        }

        public static void uart_Close(short port)
        {
            SerialPort sp = (SerialPort)ports[port];
            if (sp == null) return;
            ports.Remove(port);
            sp.Close();
        }

        /// <summary>
        /// 改变波特率（单位 baud）
        /// </summary>
        public static short uart_ChangeBaudrate(short port, int baudrate)
        {
            SerialPort sp = (SerialPort)ports[port];
            if (sp == null) return 8;
            sp.BaudRate = baudrate;
            return 0;
        }

        /// <summary>
        /// 改变数据格式，parity 为 Protocol.ParityType
        /// </summary>
        public static short uart_ChangeFormat(short port, byte dataBit, byte parity, byte stopBit)
        {
            SerialPort sp = (SerialPort)ports[port];
            if (sp == null) return 8;
            sp.DataBits = dataBit;
            // ParityType values 0, 1 and 2 line up with Parity.None, Odd and Even, so a plain cast
            // works.
            sp.Parity = (Parity)parity;
            sp.StopBits = (StopBits)stopBit;
            return 0;
        }

        /// <summary>
        /// 发送 DCON 命令（已含地址），io.useChecksum 为 1 时加上并检查校验和
        /// 返回 0：有回复（包括 "?"）；8：通信口未打开；12：不是 DCON 回复；15：超时；17：校验和错误
        /// </summary>
        public static short doDCONCmd(CIO io, CmdDebug debug, ref short recLen, string cmd, ref string recStr, ref short chkSum)
        {
            SerialPort sp = (SerialPort)ports[io.usePort];
            if (sp == null) return 8;

            string send = cmd;
            // For example, cmd "$012" sums 36+48+49+50 = 183 = 0xB7, so "$012B7" is sent.
            if (io.useChecksum == 1) send += Utility.Hex(CheckSum(cmd), 2);
            debug.cmd = send;
            debug.rec = string.Empty;
            recStr = string.Empty;
            recLen = 0;

            string rec;
            sp.DiscardInBuffer();
            sp.ReadTimeout = io.useTimeout;
            sp.Write(send + "\r");
            try
            {
                rec = sp.ReadTo("\r");
            }
            catch (TimeoutException)
            {
                return 15;
            }
            debug.rec = rec;

            // A "?" reply still returns 0 here; Protocol.DCON turns it into 13.
            if (rec.Length == 0 || "!>?".IndexOf(rec[0]) < 0) return 12;

            if (io.useChecksum == 1)
            {
                // The checksum covers every reply character before the last two. It is removed
                // afterwards so that callers see the same layout with or without a checksum.
                if (rec.Length < 3 || Utility.Hex(CheckSum(rec.Substring(0, rec.Length - 2)), 2) != rec.Substring(rec.Length - 2).ToUpper())
                    return 17;
                chkSum = Convert.ToInt16(rec.Substring(rec.Length - 2), 16);
                rec = rec.Substring(0, rec.Length - 2);
            }
            recStr = rec;
            recLen = (short)rec.Length;
            return 0;
        }

        /// <summary>
        /// 发送 Modbus 命令：pdu 为功能码与数据，按 io.useProtocol 组成 RTU 或 ASCII 帧送往 io.netAddress
        /// reply 为回复的功能码与数据；返回码同 doDCONCmd，异常回复为 13
        /// </summary>
        public static short doModbusCmd(CIO io, CmdDebug debug, byte[] pdu, ref byte[] reply)
        {
            SerialPort sp = (SerialPort)ports[io.usePort];
            if (sp == null) return 8;

            byte[] frame = new byte[pdu.Length + 1];
            frame[0] = (byte)io.netAddress;
            pdu.CopyTo(frame, 1);
            byte[] rec;

            sp.DiscardInBuffer();
            if (io.useProtocol == (short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII)
            {
                // The ASCII frame is ":" plus the hex of the address and PDU plus the LRC, ended
                // by CR LF. For example, bytes 01 46 00 sum to 0x47, giving an LRC of 0xB9.
                debug.cmd = ":" + Convert.ToHexString(frame) + Utility.Hex(LRC(frame, frame.Length), 2);
                sp.ReadTimeout = io.useTimeout;
                sp.Write(debug.cmd + "\r\n");
                try
                {
                    debug.rec = sp.ReadTo("\n").Trim();
                }
                catch (TimeoutException)
                {
                    return 15;
                }
                // A valid reply is a colon followed by an even number of hex digits, hence the odd
                // total length, and it needs at least two decoded bytes.
                if (debug.rec.Length < 5 || debug.rec[0] != ':' || debug.rec.Length % 2 == 0) return 12;
                rec = Convert.FromHexString(debug.rec.Substring(1));
                if (LRC(rec, rec.Length - 1) != rec[rec.Length - 1]) return 17;
                Array.Resize(ref rec, rec.Length - 1);
            }
            else
            {
                byte[] send = new byte[frame.Length + 2];
                frame.CopyTo(send, 0);
                ushort crc = CRC16(frame, frame.Length);
                // The CRC is sent low byte first.
                send[frame.Length] = (byte)crc;
                send[frame.Length + 1] = (byte)(crc >> 8);
                debug.cmd = Convert.ToHexString(send);
                sp.Write(send, 0, send.Length);

                //读到 CRC 正确的一帧为止（整帧的 CRC 为 0）
                byte[] buf = new byte[256];
                int n = 0;
                int end = Environment.TickCount + io.useTimeout;
                while (n < 4 || CRC16(buf, n) != 0)
                {
                    // Each read waits only for the time left before the deadline. The unchecked
                    // int subtraction stays correct when Environment.TickCount wraps.
                    int left = end - Environment.TickCount;
                    try
                    {
                        if (left <= 0 || n == buf.Length) throw new TimeoutException();
                        sp.ReadTimeout = left;
                        n += sp.Read(buf, n, buf.Length - n);
                    }
                    catch (TimeoutException)
                    {
                        debug.rec = Convert.ToHexString(buf, 0, n);
                        // Receiving nothing is a timeout (15). Bytes with no valid CRC by the
                        // deadline, or a full 256-byte buffer, count as a checksum error (17).
                        return (short)(n == 0 ? 15 : 17);
                    }
                }
                debug.rec = Convert.ToHexString(buf, 0, n);
                // The two CRC bytes are dropped so that both branches leave the address, function
                // code and data in rec.
                rec = new byte[n - 2];
                Array.Copy(buf, rec, n - 2);
            }

            // The reply must echo the request's address, and reply drops it so it starts at the
            // function code. An exception reply sets bit 7 of the function code and returns 13
            // with reply still filled in.
            if (rec.Length < 2 || rec[0] != frame[0]) return 12;
            reply = new byte[rec.Length - 1];
            Array.Copy(rec, 1, reply, 0, reply.Length);
            if ((reply[0] & 0x80) != 0) return 13;
            return 0;
        }

        /// <summary>
        /// 某接口某通信口上找到的模块，第一次使用时建立
        /// </summary>
        public static ClientInterface GetClient(short interfaceType, short portIndex)
        {
            string key = interfaceType.ToString() + ":" + portIndex.ToString();
            // Created lazily, so repeated calls with the same interface and port share one list.
            if (clients[key] == null) clients[key] = new ClientInterface();
            return (ClientInterface)clients[key];
        }

        public static ClientInterface GetClient(CIO io)
        {
            return GetClient(io.useInterface, io.usePort);
        }

        /// <summary>
        /// DCON 校验和：各字符之和 mod 256
        /// </summary>
        private static int CheckSum(string str)
        {
            int sum = 0;
            foreach (char c in str) sum += c;
            return sum & 0xFF;
        }

        private static byte LRC(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            // The LRC is the two's complement of the byte sum, truncated to a byte.
            return (byte)(-sum);
        }

        private static ushort CRC16(byte[] data, int count)
        {
            // This is the Modbus CRC-16: it starts at 0xFFFF and uses the reflected polynomial
            // 0xA001.
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
