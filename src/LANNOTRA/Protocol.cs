/*
 * Turns module operations into DCON strings or Modbus function 70 requests, sends them through
 * IOAPI and parses fixed positions in the reply. DCON commands are written without an address, and
 * DCON inserts io.netAddress after the first character; replies therefore start with a status
 * character and two address characters, which is why most parsers read from index 3. Getters write
 * their ref outputs only when the code is 0. Setters that change the address update io.netAddress
 * on success so that later calls reach the module. ReadText chooses DCON or Modbus from
 * io.useProtocol; every other method here uses one fixed protocol.
 */
using System;
using System.Text;

namespace LANNOTRA
{
    /// <summary>
    /// 模块命令：组成命令、经 IOAPI 发送、解析回复
    /// 返回 0：模块回复 "!"；13：模块回复 "?"；其余为 IOAPI 的错误代码
    /// </summary>
    public static class Protocol
    {
        public enum ProtocolType
        {
            ePROTOCOL_TYPE_DCON = 0,
            ePROTOCOL_TYPE_MODBUS_RTU = 1,
            ePROTOCOL_TYPE_MODBUS_ASCII = 2,
            ePROTOCOL_TYPE_NONE = 3,
        }

        public enum CheckSumType
        {
            eNon_CHECK_SUM = 0,
            eCHECK_SUM = 1,
        }

        public enum ParityType
        {
            eNoneParity = 0,
            eOddParity = 1,
            eEvenParity = 2,
        }

        public enum ModuleFamily
        {
            Analog_Input = 1,
        }

        /// <summary>
        /// Passes straight through to Platform.GetVersion.
        /// </summary>
        public static string GetVersion()
        {
            return Platform.GetVersion();
        }

        /// <summary>
        /// 把 value 的第 i 位放入 bits[i]（i < count）
        /// </summary>
        public static void toBinary(uint value, int count, byte[] bits)
        {
            // bits must hold at least count elements, because Array.Copy copies exactly count of
            // them.
            Array.Copy(Utility.ToBitArray(value, count), bits, count);
        }

        #region DCON
        /// <summary>
        /// 发送 DCON 命令：cmd 为首字符加命令内容，地址插在首字符之后
        /// </summary>
        internal static short DCON(CIO io, CmdDebug debug, string cmd, ref string rec)
        {
            short recLen = 0;
            short chkSum = 0;
            // For example, cmd "$2" with address 1 becomes "$012".
            short errCode = IOAPI.doDCONCmd(io, debug, ref recLen, cmd.Substring(0, 1) + Utility.Hex(io.netAddress, 2) + cmd.Substring(1), ref rec, ref chkSum);

            // doDCONCmd returns 0 only with a reply of at least one character, so there is always
            // a first character to test.
            if (errCode == 0 && rec.Substring(0, 1) == "?") return 13;
            return errCode;
        }

        /// <summary>
        /// 通道号：16 通道以内一位十六进制，以上两位
        /// </summary>
        internal static string Channel(CIO io, short ch)
        {
            // For example, channel 10 on an 8-channel module is "A", and channel 5 on a 20-channel
            // module is "05". A 16-channel module still uses one digit.
            return Utility.Hex(ch, io.module.aiCh > 16 ? 2 : 1);
        }

        /// <summary>
        /// $00M：读取底板插槽中（Platform.ChangeToSlot 所选）模块的名称
        /// </summary>
        public static short GetModuleName(int slot, ref CIO io)
        {
            short recLen = 0;
            short chkSum = 0;
            string rec = string.Empty;
            // This form sends "$00M" with the fixed address 00 straight through doDCONCmd, so the
            // status check is done here: any reply not starting with "!" gives 13.
            short errCode = IOAPI.doDCONCmd(io, new CmdDebug("GetModuleName"), ref recLen, "$00M", ref rec, ref chkSum);

            if (errCode != 0) return errCode;
            if (rec.Substring(0, 1) != "!") return 13;
            // On success the ID is the text after "!" and the two address characters, and the slot
            // is recorded so that slotLocate is no longer -1.
            io.module.ID = rec.Substring(3);
            io.slotLocate = (short)slot;
            return 0;
        }

        /// <summary>
        /// $AAM，或 Modbus 模式下功能 70 子功能 0x00
        /// </summary>
        public static short GetModuleName(CIO io, ref string name)
        {
            return ReadText(io, new CmdDebug("GetModuleName"), "$M", 0x00, ref name);
        }

        /// <summary>
        /// $AAF，或 Modbus 模式下功能 70 子功能 0x20
        /// </summary>
        public static short GetFirmware(CIO io, ref string firmware)
        {
            return ReadText(io, new CmdDebug("GetFirmware"), "$F", 0x20, ref firmware);
        }

        private static short ReadText(CIO io, CmdDebug debug, string cmd, byte sub, ref string text)
        {
            string rec = string.Empty;
            short errCode;

            // Every protocol value other than DCON, including none, takes the Modbus path.
            if (io.useProtocol == (short)ProtocolType.ePROTOCOL_TYPE_DCON)
            {
                errCode = DCON(io, debug, cmd, ref rec);
                if (errCode == 0) text = rec.Substring(3);
            }
            else
            {
                byte[] data = null;
                errCode = Function70(io, debug, sub, new byte[0], ref data);
                // The Modbus reply bytes after the sub-function are read as ASCII text.
                if (errCode == 0) text = Encoding.ASCII.GetString(data);
            }
            return errCode;
        }

        /// <summary>
        /// $AA2，回复 !AATTCCFF
        /// </summary>
        public static short GetModuleConfig(CIO io, ref CmdDebug debug, ref byte typeCode, ref byte baudReg, ref byte formatReg)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "$2", ref rec);

            if (errCode == 0)
            {
                // The type code starts at index 3, the baud code at 5 and the data format at 7,
                // each two hex digits.
                typeCode = Convert.ToByte(rec.Substring(3, 2), 16);
                baudReg = Convert.ToByte(rec.Substring(5, 2), 16);
                formatReg = Convert.ToByte(rec.Substring(7, 2), 16);
            }
            return errCode;
        }

        /// <summary>
        /// %AANNTTCCFF，回复 !NN；成功后 io 改用新地址
        /// </summary>
        public static short SetModuleConfig(CIO io, ref CmdDebug debug, byte newAddress, byte typeCode, byte baudReg, byte formatReg)
        {
            string rec = string.Empty;
            // For example, moving to new address 2 with type 08, baud code 0A and format 00 builds
            // "%02080A00", and the current address is inserted after "%".
            short errCode = DCON(io, debug, "%" + Utility.Hex(newAddress, 2) + Utility.Hex(typeCode, 2) + Utility.Hex(baudReg, 2) + Utility.Hex(formatReg, 2), ref rec);

            // Later commands through this io must use the new address, so it is switched only
            // after the module has accepted the change.
            if (errCode == 0) io.netAddress = newAddress;
            return errCode;
        }

        /// <summary>
        /// $AAP，回复 !AASC：S 模块支持的协议，C 模块使用的协议
        /// </summary>
        public static short GetModuleProtocol(CIO io, ref CmdDebug debug, ref byte useProtocol, ref byte supportedProtocol)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "$P", ref rec);

            if (errCode == 0)
            {
                // The supported protocol is the digit at index 3, and the one in use is at index
                // 4.
                supportedProtocol = Convert.ToByte(rec.Substring(3, 1), 16);
                useProtocol = Convert.ToByte(rec.Substring(4, 1), 16);
            }
            return errCode;
        }

        /// <summary>
        /// $AAPN：N 为 ProtocolType
        /// </summary>
        public static short SetModuleProtocol(CIO io, ref CmdDebug debug, byte protocol)
        {
            string rec = string.Empty;
            return DCON(io, debug, "$P" + Utility.Hex(protocol, 1), ref rec);
        }

        /// <summary>
        /// $AA6，回复 !AA 加通道使能屏蔽码
        /// </summary>
        public static short GetChannelStatus(CIO io, ref CmdDebug debug, ref uint status)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "$6", ref rec);

            // Everything after the address is the mask; for example, "!0103" gives 3.
            if (errCode == 0) status = Convert.ToUInt32(rec.Substring(3), 16);
            return errCode;
        }

        /// <summary>
        /// $AA5 加屏蔽码：8、16 通道以内两位、四位，以上六位十六进制
        /// </summary>
        public static short SetChannelStatus(CIO io, ref CmdDebug debug, uint status)
        {
            string rec = string.Empty;
            // For example, 8 channels give 2 digits, 16 give 4 and 20 give 6. The mask is cast to
            // int for formatting.
            int digits = io.module.aiCh > 16 ? 6 : (io.module.aiCh > 8 ? 4 : 2);
            return DCON(io, debug, "$5" + Utility.Hex((int)status, digits), ref rec);
        }

        /// <summary>
        /// $AA8Ci，回复 !AACiRrr
        /// </summary>
        public static short GetChTypeCode(CIO io, ref CmdDebug debug, short ch, ref byte typeCode)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "$8C" + Channel(io, ch), ref rec);

            // The type code is the two hex digits after the first 'R' in the reply, so the width
            // of the channel field does not matter.
            if (errCode == 0) typeCode = Convert.ToByte(rec.Substring(rec.IndexOf('R') + 1, 2), 16);
            return errCode;
        }

        /// <summary>
        /// $AA7CiRrr
        /// </summary>
        public static short SetChTypeCode(CIO io, ref CmdDebug debug, short ch, byte typeCode)
        {
            string rec = string.Empty;
            // For example, channel 3 on an 8-channel module with type 0x08 builds "$7C3R08" before
            // the address is inserted.
            return DCON(io, debug, "$7C" + Channel(io, ch) + "R" + Utility.Hex(typeCode, 2), ref rec);
        }

        /// <summary>
        /// ~AARD，回复 !AAtt（毫秒）
        /// </summary>
        public static short GetResponseDelayTime(CIO io, ref CmdDebug debug, ref short delay)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "~RD", ref rec);

            // The delay is the two hex digits after the address; for example, "!010A" gives 10.
            if (errCode == 0) delay = Convert.ToInt16(rec.Substring(3, 2), 16);
            return errCode;
        }

        /// <summary>
        /// ~AARDtt
        /// </summary>
        public static short SetResponseDelayTime(CIO io, ref CmdDebug debug, short delay)
        {
            string rec = string.Empty;
            return DCON(io, debug, "~RD" + Utility.Hex(delay, 2), ref rec);
        }

        /// <summary>
        /// D-Sub 接头状态：$AAD，回复 !AAs（0 已连接，1 未连接）
        /// </summary>
        public static short GetDSubConnector(CIO io, ref CmdDebug debug, ref byte status)
        {
            string rec = string.Empty;
            short errCode = DCON(io, debug, "$D", ref rec);

            if (errCode == 0) status = Convert.ToByte(rec.Substring(3), 16);
            return errCode;
        }
        #endregion

        #region Modbus
        /// <summary>
        /// Modbus 功能 70 (0x46)：子功能 sub 加参数，data 为回复中子功能之后的数据
        /// </summary>
        private static short Function70(CIO io, CmdDebug debug, byte sub, byte[] args, ref byte[] data)
        {
            // The PDU is 0x46, then the sub-function, then the args.
            byte[] pdu = new byte[args.Length + 2];
            pdu[0] = 0x46;
            pdu[1] = sub;
            args.CopyTo(pdu, 2);

            byte[] reply = null;
            short errCode = IOAPI.doModbusCmd(io, debug, pdu, ref reply);
            if (errCode != 0) return errCode;
            // Exception replies have already returned 13 from doModbusCmd. A reply echoing another
            // function or sub-function counts as not a valid reply (12).
            if (reply.Length < 2 || reply[0] != 0x46 || reply[1] != sub) return 12;

            data = new byte[reply.Length - 2];
            Array.Copy(reply, 2, data, 0, data.Length);
            return 0;
        }

        private static short ReadByte(CIO io, CmdDebug debug, byte sub, ref byte value)
        {
            byte[] data = null;
            short errCode = Function70(io, debug, sub, new byte[0], ref data);

            // Only the first data byte is used.
            if (errCode == 0) value = data[0];
            return errCode;
        }

        /// <summary>
        /// 子功能 0x05：回复波特率代码、校验和、数据位，以及 0（模块也支持 DCON）或其协议
        /// </summary>
        public static short GetCommunicationPara(CIO io, ref CmdDebug debug, ref byte baud, ref byte checksum, ref byte dataBit, ref byte protocol)
        {
            byte[] data = null;
            short errCode = Function70(io, debug, 0x05, new byte[0], ref data);

            if (errCode == 0)
            {
                // The data bytes come in this order: baud code, checksum, data bits, protocol.
                baud = data[0];
                checksum = data[1];
                dataBit = data[2];
                protocol = data[3];
            }
            return errCode;
        }

        /// <summary>
        /// 子功能 0x06：波特率代码、校验、协议
        /// </summary>
        public static short SetCommunicationPara(CIO io, ref CmdDebug debug, byte baud, byte parity, byte protocol)
        {
            byte[] data = null;
            // The arguments go in the order baud code, parity, protocol.
            return Function70(io, debug, 0x06, new byte[] { baud, parity, protocol }, ref data);
        }

        /// <summary>
        /// 子功能 0x04：成功后 io 改用新地址
        /// </summary>
        public static short SetModbusAddress(CIO io, ref CmdDebug debug, byte address)
        {
            byte[] data = null;
            short errCode = Function70(io, debug, 0x04, new byte[] { address }, ref data);

            // As with SetModuleConfig, io follows the new address only after success.
            if (errCode == 0) io.netAddress = address;
            return errCode;
        }

        /// <summary>
        /// 子功能 0x07
        /// </summary>
        public static short GetModuleTypeCode(CIO io, ref CmdDebug debug, ref byte typeCode)
        {
            return ReadByte(io, debug, 0x07, ref typeCode);
        }

        /// <summary>
        /// 子功能 0x25 读取、0x26 设置 Modbus 数据格式（读取 0 表示十六进制补码）
        /// </summary>
        public static short GetModbusDataFormat(CIO io, ref CmdDebug debug, ref byte format)
        {
            return ReadByte(io, debug, 0x25, ref format);
        }

        public static short SetModbusDataFormat(CIO io, ref CmdDebug debug, byte format)
        {
            byte[] data = null;
            return Function70(io, debug, 0x26, new byte[] { format }, ref data);
        }

        /// <summary>
        /// 子功能 0x27 读取、0x28 设置滤波与快速模式：快速模式第 5 位，滤波第 7 位
        /// </summary>
        public static short GetModuleFF(CIO io, ref CmdDebug debug, ref byte filter, ref byte fastMode)
        {
            byte ff = 0;
            short errCode = ReadByte(io, debug, 0x27, ref ff);

            if (errCode == 0)
            {
                // For example, 0xA0 gives fastMode 1 and filter 1, while 0x80 gives filter 1 and
                // fastMode 0.
                fastMode = (byte)((ff >> 5) & 1);
                filter = (byte)((ff >> 7) & 1);
            }
            return errCode;
        }

        public static short SetModuleFF(CIO io, ref CmdDebug debug, byte ff)
        {
            // ff is sent as it is, so the caller must place fast mode in bit 5 and the filter in
            // bit 7.
            byte[] data = null;
            return Function70(io, debug, 0x28, new byte[] { ff }, ref data);
        }
        #endregion
    }
}
