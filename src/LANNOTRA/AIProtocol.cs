/*
 * Builds the DCON commands for analog input modules and sends them through Protocol.DCON, which
 * inserts the module address and turns a "?" reply into 13. Each method then picks its fields out
 * of the reply. Every method returns the DCON error code and writes its ref outputs only when that
 * code is 0.
 */
using System;
using System.Globalization;
using LANNOTRA;

namespace IOModule
{
    /// <summary>
    /// 模拟量输入模块的命令
    /// </summary>
    public static class AIProtocol
    {
        /// <summary>
        /// 各输入范围代码的满量程（mV 范围以 mV、V 范围以 V、电流以 mA 计；热电偶 0x0E-0x19 以满量程的比例计）
        /// </summary>
        private static readonly float[] FullRange = { 15, 50, 100, 500, 1, 2.5F, 20, 20, 10, 5, 1, 500, 150, 20,
                                                      1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 20, 150 };

        /// <summary>
        /// #AAN，回复 ">" 加数据：格式 0（工程单位）、1（满量程百分比）为十进制，格式 2 为四位十六进制补码
        /// </summary>
        public static short ReadAI(CIO io, ref CmdDebug debug, short ch, short dataFormat, short typeCode, ref float value, ref short hex)
        {
            string rec = string.Empty;
            short errCode = Protocol.DCON(io, debug, "#" + Protocol.Channel(io, ch), ref rec);

            if (errCode == 0)
            {
                // Format 2 reads four hex digits as unsigned, then casts to short, so "8000" gives
                // -32768 and "7FFF" gives 32767. The value is then scaled by the type code's full
                // range. For example, type 0x08 (full range 10) with 0x4000 gives 16384 × 10 /
                // 32767 ≈ 5.0002. Type codes past the 28-entry table scale by 1.
                if (dataFormat == 2)
                {
                    hex = (short)Convert.ToUInt16(rec.Substring(1), 16);
                    value = hex * (typeCode < FullRange.Length ? FullRange[typeCode] : 1) / 32767F;
                }
                else
                    value = float.Parse(rec.Substring(1), CultureInfo.InvariantCulture);
            }
            return errCode;
        }

        /// <summary>
        /// @AASm：0 差分，1 单端
        /// </summary>
        public static short Set17ZSingleEnded(CIO io, ref CmdDebug debug, byte mode)
        {
            string rec = string.Empty;
            return Protocol.DCON(io, debug, "@S" + Utility.Hex(mode, 1), ref rec);
        }

        /// <summary>
        /// @AAS，回复 !AAm
        /// </summary>
        public static short Get17ZSingleEnded(CIO io, ref CmdDebug debug, ref byte mode)
        {
            string rec = string.Empty;
            short errCode = Protocol.DCON(io, debug, "@S", ref rec);

            // The reply is "!" plus two address characters, so the mode digit sits at index 3.
            if (errCode == 0) mode = Convert.ToByte(rec.Substring(3, 1), 16);
            return errCode;
        }

        /// <summary>
        /// 软件看门狗（命令接收超时）：~AAW 读取，回复 !AAn（1 启用）
        /// </summary>
        public static short GetSoftWDT(CIO io, ref CmdDebug debug, ref short on)
        {
            string rec = string.Empty;
            short errCode = Protocol.DCON(io, debug, "~W", ref rec);

            if (errCode == 0) on = Convert.ToInt16(rec.Substring(3, 1), 16);
            return errCode;
        }

        /// <summary>
        /// ~AAWn 设置软件看门狗：n 为 1 启用，0 停用
        /// </summary>
        public static short SetSoftWDT(CIO io, ref CmdDebug debug, byte on)
        {
            string rec = string.Empty;
            return Protocol.DCON(io, debug, "~W" + Utility.Hex(on, 1), ref rec);
        }
    }
}
