/*
 * Holds the plain data shared by the communication layers. CModule records what was learned about
 * a module. CIO carries that record together with the port, address, protocol and serial settings
 * that each command is sent with. CmdDebug keeps the last command and reply. IOAPI and Protocol
 * read these fields, and the address setters change netAddress after a successful change.
 */
namespace LANNOTRA
{
    /// <summary>
    /// 模块的识别数据
    /// </summary>
    public class CModule
    {
        public string ID = string.Empty;
        public string Firmware = string.Empty;
        public int moduleType = -1;
        public string moduleNameSpace = string.Empty;
        public string moduleClass = string.Empty;
        /// <summary>
        /// Channel count: Protocol.Channel and SetChannelStatus choose hex digit widths from it,
        /// and 0 gives one-digit channel numbers.
        /// </summary>
        public short aiCh = 0;
    }

    /// <summary>
    /// 一个I/O模块以及访问它的方式（默认：底板上当前选中的插槽，115200 N81，无校验和）
    /// </summary>
    public class CIO
    {
        public CModule module = new CModule();
        public short usePort = 0;
        public short slotLocate = -1;        //-1: 不在底板插槽中
        public short netAddress = 0;
        public short useInterface = 0;
        public short useProtocol = 0;        //Protocol.ProtocolType
        public short useChecksum = 0;        //Protocol.CheckSumType
        public short useTimeout = 200;       //ms
        public int useBaudrate = 10;         //波特率代码，Var.BaudRateSelection 的索引
        public short useDataBit = 8;
        public short useParity = 0;          //Protocol.ParityType
        public short useStopBit = 1;
        public short supportedProtocol = 0;
    }

    /// <summary>
    /// 命令的调试信息：最后发送的命令及其回复
    /// </summary>
    public class CmdDebug
    {
        public string cmdName = string.Empty;
        public short cmdType = 0;
        public string cmd = string.Empty;
        public string rec = string.Empty;

        public CmdDebug(string name)
        {
            cmdName = name;
        }
    }

    public static class PlatVar
    {
        /// <summary>
        /// 平台类型，与 Utility.OSPlatform 对应
        /// </summary>
        public enum PlatformType
        {
            ePlatformNT = 1,
            ePlatformLinux = 2,
            eplatformInform = 3,
        }
    }
}
