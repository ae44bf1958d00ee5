/*
 * Read-only lookup tables turn module codes into values or text: DCON baud codes 3 to 10 into baud
 * rates, 0 or 1 settings into names, error numbers 0 to 17 into messages, and input-range codes
 * into range names. The range table holds only nulls until Init fills it, so Init must run before
 * any range code is looked up.
 */
namespace LANNOTRA
{
    /// <summary>
    /// 共用的数据表
    /// </summary>
    public static class Var
    {
        /// <summary>
        /// DCON 波特率代码 → 波特率（代码 3 至 10）
        /// </summary>
        public static readonly int[] BaudRateSelection = { 0, 0, 0, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        /// <summary>
        /// The four flag tables are indexed by a 0 or 1 setting, and index 1 names the set state,
        /// e.g. checksum 1 gives "Enable" and filter 1 gives "50Hz Rejection".
        /// </summary>
        public static readonly string[] checksumStr = { "Disable", "Enable" };
        public static readonly string[] fastModeStr = { "Normal", "Fast" };
        public static readonly string[] filterStr = { "60Hz Rejection", "50Hz Rejection" };
        public static readonly string[] singleEndedString = { "Differential", "Single-Ended" };

        /// <summary>
        /// IOAPI 与 Protocol 返回的错误代码文字
        /// </summary>
        public static readonly string[] ErrorCodeStr = {
            "No error",                             //0
            "Unknown error",                        //1
            "Can not open comport",                 //2
            "Unknown error", "Unknown error", "Unknown error", "Unknown error", "Unknown error",
            "Comport not open",                     //8
            "Unknown error", "Unknown error", "Unknown error",
            "Reply is not a module reply",          //12
            "Module answered the command invalid",  //13
            "Unknown error",
            "Time out",                             //15
            "Unknown error",
            "Checksum error",                       //17
        };

        /// <summary>
        /// 输入范围代码 → 输入范围文字
        /// </summary>
        public static readonly string[] gsRangeCode = new string[256];

        public static void Init()
        {
            // A name's position in this list is its range code: 0x08 gives "+/-10V", 0x0E gives
            // "Type J", and the last, 0x1B, gives "+/-150V".
            string[] known = {
                "+/-15mV", "+/-50mV", "+/-100mV", "+/-500mV", "+/-1V", "+/-2.5V", "+/-20mA",
                "4~20mA", "+/-10V", "+/-5V", "+/-1V", "+/-500mV", "+/-150mV", "+/-20mA",
                "Type J", "Type K", "Type T", "Type E", "Type R", "Type S", "Type B", "Type N", "Type C",
                "Type L", "Type M", "Type L (DIN43710)", "0~20mA", "+/-150V" };

            // Every one of the 256 entries is set, so any byte-sized code finds a string, and
            // codes 0x1C and above read "Unknown".
            for (int i = 0; i < gsRangeCode.Length; i++)
                gsRangeCode[i] = i < known.Length ? known[i] : "Unknown";
        }
    }
}
