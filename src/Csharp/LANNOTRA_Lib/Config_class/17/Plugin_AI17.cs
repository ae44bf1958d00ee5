/*
 * Reads an I-87017Z's configuration through Config_AI17 in the order its configuration screen
 * would (offline or online), then rebuilds the auto-configuration commands from what was read. The
 * channel loop runs config.AICh times, so a count of zero reads no type codes.
 */
namespace LANNOTRA
{
    /// <summary>
    /// I-87017Z 的插件：如同打开其配置画面，读取配置并更新自动配置命令（离线时写入 AutoConfig_端口.ini）
    /// </summary>
    public class Plugin_AI17 : IPlugin
    {
        public void Execute(CIO io, bool ifOffline)
        {
            Config_AI17 config = new Config_AI17(io, ifOffline);
            uint channelStatus = 0;
            byte singleMode = 0;
            byte typeCode = 0;

            config.GetConfig();
            config.GetSingleMode(ref singleMode);
            config.GetChannelStatus(ref channelStatus, new byte[32]);
            for (short ch = 0; ch < config.AICh; ch++)
                config.GetChTypeCode(ch, ref typeCode);
            config.UpdateAutoConfigCmd();
        }
    }
}
