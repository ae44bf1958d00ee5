/*
 * xUnit tests drive the Config_AI17 plugin and the auto-configuration file in two ways: offline,
 * on a CIO filled from the module INI and written to AutoConfig_0.ini, and online, against modules
 * described by the arguments given to StandIn. OfflineModule and OnlineModule build the CIO that a
 * test starts from, and SearchTests.SearchCom1 supplies serial modules. Static state in Document,
 * Utility and IOAPI carries over between calls. Tests therefore delete the INI file, clear the
 * backplane client or call Document.Init before relying on that state, and they close the ports
 * they open before StandIn is disposed.
 */
using System;
using System.Collections;
using System.IO;
using LANNOTRA;
using Xunit;

public class ConfigTests
{
    /// <summary>
    /// The plugin is loaded from the test output folder; the missing-file case passes a path that
    /// isn't there.
    /// </summary>
    static readonly string PluginPath = Path.Combine(AppContext.BaseDirectory, "Config_AI17.dll");

    /// <summary>
    /// A slot module as a program builds it to configure offline.
    /// </summary>
    static CIO OfflineModule(string id, short slot)
    {
        // The slot given here picks the entry of Document.configArr that the offline plugin
        // writes, e.g. slot 2 fills configArr[2]; the assert fails the test when LoadModuleINI
        // can't load the INI for the ID.
        CIO io = new CIO();
        io.module.ID = id;
        io.slotLocate = slot;
        Assert.True(Document.LoadModuleINI(id, ref io));
        return io;
    }

    /// <summary>
    /// The slot module as the backplane search finds it, its slot selected and the backplane port open.
    /// </summary>
    static CIO OnlineModule(short slot)
    {
        // Clearing the backplane client first makes index 0 the first module this search finds,
        // which is the only one when a single slot is given.
        IOAPI.GetClient(0, 0).Clear();
        Utility.SearchBackPlane();
        short port = 0;
        Assert.True(Utility.OpenBackPlaneCom(ref port));
        // The device program answers on port 0 only for the selected slot's module, so commands to
        // this module need the slot chosen first.
        Platform.ChangeToSlot((byte)slot);
        return IOAPI.GetClient(0, 0)[0];
    }

    [Fact]
    public void LoadIORunsThePluginOfflineOrReportsAMissingFile()
    {
        Utility.Init();
        // Deleting the file makes the plugin write into an empty file, so what is read back below
        // is only what this call wrote.
        File.Delete("AutoConfig_0.ini");
        Assert.True(Utility.LoadIO(PluginPath, OfflineModule("87017Z", 2), true));

        Assert.True(Document.LoadAutoConfigCmd("AutoConfig_0.ini"));
        // configArr is indexed by slot: slot 2's commands land in configArr[2], and configArr[0]
        // stays null because nothing was written for slot 0.
        AutoConfigStruct ac = Document.configArr[2];
        Assert.Equal("87017Z", ac.ID);
        Assert.Equal(23, ac.ConfigCmd.Count);
        Assert.Equal("2504000A0021F", ac.ConfigCmd[0]);
        Assert.Equal("247C9R0821F", ac.ConfigCmd[12]);
        Assert.Equal(23, ac.ConfigDescrName.Count);
        Assert.Equal("Analog Input Singnal Type = Differential", ac.ConfigDescr[4]);
        Assert.Null(Document.configArr[0]);

        string reported = null;
        // MessageEvent is static, so the handler is removed right after the call; the title it
        // records names the ID and the path that failed.
        EventCenter.MessageEventHandler report = (message, title) => reported = title;
        EventCenter.MessageEvent += report;
        Assert.False(Utility.LoadIO("missing/Config_AI17.dll", OfflineModule("87017Z", 1), true));
        EventCenter.MessageEvent -= report;
        Assert.Equal("Load IO 87017Z from missing/Config_AI17.dll", reported);
    }

    [Fact]
    public void OnlineConfigReadsAndChangesTheModule()
    {
        // The arguments put an 87017Z in slot 0 with input 2.5 on channel 0 and -1.25 on channel
        // 1; its channels start at type code 8 and its data format at 0, engineering units.
        using (new StandIn("slot0:87017Z:in=2.5,-1.25"))
        {
            Config_AI17 config = new Config_AI17(OnlineModule(0), false);
            config.GetConfig();

            byte typeCode = 0;
            // Each setter is checked by its getter: 0 means success, and typeCode reads back the
            // 0x09 just stored.
            Assert.Equal(0, config.SetChTypeCode(1, 0x09));
            Assert.Equal(0, config.GetChTypeCode(1, ref typeCode));
            Assert.Equal(0x09, typeCode);

            uint mask = 0;
            byte[] bits = new byte[32];
            // Mask 0x0F enables channels 0 to 3; GetChannelStatus returns the mask and one byte
            // per channel, 1 where the bit is set, so bits[4] is 0.
            Assert.Equal(0, config.SetChannelStatus(0x0F));
            Assert.Equal(0, config.GetChannelStatus(ref mask, bits));
            Assert.Equal(0x0Fu, mask);
            Assert.Equal(new byte[] { 1, 1, 1, 1, 0 }, bits[..5]);

            float value = 0;
            short hex = 0;
            // In engineering format the module replies "-1.2500" for channel 1, which parses to
            // exactly -1.25.
            Assert.Equal(0, config.ReadAI(1, ref value, ref hex));
            Assert.Equal(-1.25F, value);

            short delay = 0;
            // dsub starts at 9, so the assert of 0 shows that GetDSubStatus wrote it.
            byte mode = 0, dsub = 9;
            Assert.Equal(0, config.SetDelayTime(12));
            Assert.Equal(0, config.GetDelayTime(ref delay));
            Assert.Equal(12, delay);
            Assert.Equal(0, config.SetSingleMode(1));
            Assert.Equal(0, config.GetSingleMode(ref mode));
            Assert.Equal(1, mode);
            // Once single-ended mode is set, AICh reports 20 for the 87017Z, against 10 in
            // differential mode.
            Assert.Equal(20, config.AICh);
            Assert.Equal(0, config.GetDSubStatus(ref dsub));
            Assert.Equal(0, dsub);
            Utility.CloseBackPlaneCom();
        }
    }

    [Fact]
    public void UpdateModuleConfigAppliesAddressFormatAndWatchdogButKeepsTheChecksumUntilReset()
    {
        using (new StandIn("slot0:87017Z:in=2.5"))
        {
            CIO io = OnlineModule(0);
            Config_AI17 config = new Config_AI17(io, false);
            config.GetConfig();
            // Address, format, fast mode, checksum and watchdog all change in one
            // UpdateModuleConfig call; io.netAddress takes the new address, so the reread below
            // reaches the module at 7.
            config.Address = 7;
            config.DataFormat = 2;
            config.FastMode = 1;
            config.Checksum = true;
            config.EnableSoftWDT = true;
            Assert.Equal(0, config.UpdateModuleConfig());
            Assert.Equal(7, io.netAddress);

            Config_AI17 reread = new Config_AI17(io, false);
            reread.GetConfig();
            Assert.Equal(2, reread.DataFormat);
            Assert.Equal(1, reread.FastMode);
            // Checksum reads back as stored, while the device program keeps answering with the
            // checksum setting it started with and applies the new one only on restart; that is
            // why the reads below still succeed.
            Assert.True(reread.Checksum);
            Assert.True(reread.EnableSoftWDT);

            float value = 0;
            short hex = 0;
            Assert.Equal(0, reread.ReadAI(0, ref value, ref hex));
            // Data format 2 is hexadecimal two's complement of full scale: type code 8 has a full
            // range of 10, so 2.5 / 10 * 32767 = 8191.75, which rounds to 8192, 0x2000, and
            // converts back to 2.5 within 0.001.
            Assert.Equal(0x2000, hex);
            Assert.Equal(2.5F, value, 0.001F);
            Utility.CloseBackPlaneCom();
        }
    }

    [Fact]
    public void UpdateModuleConfigKeepsTheBaudRateFormatAndTypeCodeThatItIsNotAskedToChange()
    {
        // The module sits at address 03 at baud code 6 with format 1, two stop bits, so only an
        // N82 search finds it; SearchCom1 closed COM1, so it is reopened at the baud rate the
        // search found.
        using (new StandIn("com1@03:87017Z:baud=6:fmt=1"))
        {
            SearchComportOption option = new SearchComportOption();
            option.useN81 = false;
            option.useN82 = true;
            CIO io = SearchTests.SearchCom1(option)[0];
            IOAPI.uart_Open(1, Var.BaudRateSelection[io.useBaudrate], 8, 0, 2);

            Config_AI17 config = new Config_AI17(io, false);
            // This config never called GetConfig, so UpdateModuleConfig must keep the module's
            // baud code 6 and its two stop bits while storing only type code 0x08.
            config.TypeCode = 0x08;
            Assert.Equal(0, config.UpdateModuleConfig());
            config = new Config_AI17(io, false);
            config.GetConfig();
            Assert.Equal(6, config.BaudRate);
            Assert.Equal(2, config.StopBit);
            Assert.Equal(0x08, config.TypeCode);

            config.BaudRate = 7;    // stored: the module stays at 9600 until its reset
            Assert.Equal(0, config.UpdateModuleConfig());
            config = new Config_AI17(io, false);
            config.GetConfig();
            // A later update that changes only fast mode leaves the stored type code 0x08 and baud
            // code 7 in place.
            config.FastMode = 1;
            Assert.Equal(0, config.UpdateModuleConfig());
            config = new Config_AI17(io, false);
            config.GetConfig();
            Assert.Equal(0x08, config.TypeCode);
            Assert.Equal(7, config.BaudRate);
            IOAPI.uart_Close(1);
        }
    }

    [Fact]
    public void ModbusModuleIsConfiguredThroughItsModbusCommands()
    {
        // An RTU module at address 05 with firmware B2.10 is found by a search with DCON off and
        // RTU on.
        using (new StandIn("com1@05:87017Z:proto=rtu:fw=B2.10"))
        {
            SearchComportOption option = new SearchComportOption();
            option.useDCON = false;
            option.useRTU = true;
            CIO io = SearchTests.SearchCom1(option)[0];
            IOAPI.uart_Open(1, Var.BaudRateSelection[io.useBaudrate], 8, 0, 1);

            Config_AI17 config = new Config_AI17(io, false);
            config.GetConfig();
            Assert.Equal(0, config.DataFormat);
            // Address, fast mode and filter go through the Modbus configuration commands; the
            // reread shows both settings stored and io.netAddress moved to 9.
            config.Address = 9;
            config.FastMode = 1;
            config.InputFilter = 1;
            Assert.Equal(0, config.UpdateModuleConfig());
            Assert.Equal(9, io.netAddress);

            Config_AI17 reread = new Config_AI17(io, false);
            reread.GetConfig();
            Assert.Equal(1, reread.FastMode);
            Assert.Equal(1, reread.InputFilter);
            IOAPI.uart_Close(1);
        }
    }

    [Fact]
    public void OfflineConfigWritesTheFileThatItReadsBack()
    {
        // No StandIn runs here; the settings made below are written to AutoConfig_0.ini by
        // UpdateAutoConfigCmd.
        Utility.Init();
        File.Delete("AutoConfig_0.ini");
        Config_AI17 config = new Config_AI17(OfflineModule("87017Z", 3), true);
        byte mode = 0, typeCode = 0;
        config.GetSingleMode(ref mode);
        for (short ch = 0; ch < config.AICh; ch++) config.GetChTypeCode(ch, ref typeCode);
        config.SetChTypeCode(1, 0x0A);
        config.SetSingleMode(1);
        config.SetChannelStatus(0x1FF);
        config.DataFormat = 2;
        config.UpdateModuleConfig();
        config.UpdateAutoConfigCmd();

        // Document.Init clears what was loaded, so slot 3 is read back from the file itself; a
        // fresh offline config for slot 3 then takes its mask, type code and data format from it.
        Document.Init();
        Assert.True(Document.LoadAutoConfigCmd("AutoConfig_0.ini"));
        Assert.Equal("2505000A0221F", Document.configArr[3].ConfigCmd[0]);
        Config_AI17 reloaded = new Config_AI17(OfflineModule("87017Z", 3), true);
        uint mask = 0;
        reloaded.GetChannelStatus(ref mask, new byte[32]);
        Assert.Equal(0x1FFu, mask);
        reloaded.GetChTypeCode(1, ref typeCode);
        Assert.Equal(0x0A, typeCode);
        Assert.Equal(2, reloaded.DataFormat);

        // Running the plugin for slot 3 again and then writing an 87017D into slot 4 leaves slot
        // 3's first command unchanged, so each slot's entry is written on its own.
        Assert.True(Utility.LoadIO(PluginPath, OfflineModule("87017Z", 3), true));
        Config_AI17 dsub = new Config_AI17(OfflineModule("87017D", 4), true);
        dsub.SetChannelStatus(0x3F);
        dsub.SetChTypeCode(2, 0x0A);
        dsub.UpdateAutoConfigCmd();
        Document.Init();
        Assert.True(Document.LoadAutoConfigCmd("AutoConfig_0.ini"));
        Assert.Equal("2505000A0221F", Document.configArr[3].ConfigCmd[0]);
        reloaded = new Config_AI17(OfflineModule("87017D", 4), true);
        reloaded.GetChannelStatus(ref mask, new byte[32]);
        Assert.Equal(0x3Fu, mask);
        reloaded.GetChTypeCode(2, ref typeCode);
        Assert.Equal(0x0A, typeCode);
    }

    [Fact]
    public void AutoConfigurationAppliesTheFileToTheSlotModule()
    {
        // The slot 2 module answers at address 00 as well as at its own address, which is how the
        // %00 command reaches it.
        using (new StandIn("slot2:87017Z"))
        {
            File.Delete("AutoConfig_0.ini");
            Assert.True(Utility.LoadIO(PluginPath, OfflineModule("87017Z", 2), true));
            bool fired = false;
            AutoConfig.AutoConfigEventHandler done = () => fired = true;
            AutoConfig.AutoConfigEvent += done;
            AutoConfig.DoAutoConfiguration("AutoConfig_0.ini");
            AutoConfig.AutoConfigEvent -= done;

            AutoConfigStruct ac = Document.configArr[2];
            Assert.True(fired);
            Assert.Equal(AutoConfig.SLOTOK, ac.SlotStatus);
            // Traced through the device program, the body 04000A00 sets address 04, type code 00,
            // baud register 0A and format 00, so the module now answers at 4.
            Assert.Equal("%0004000A00", ac.DebugCmd[0]);
            Assert.Equal(23, ac.CmdExecuteStatus.Count);
            // All 23 commands from the file report CMDOK, and AutoConfigEvent has fired.
            Assert.All(ac.CmdExecuteStatus.ToArray(), status => Assert.Equal(AutoConfig.CMDOK, status));

            CIO io = new CIO();
            // The name query at address 4 on slot 2 succeeds only because the first command moved
            // the module there.
            io.netAddress = 4;
            string name = string.Empty;
            IOAPI.uart_Open(0);
            Platform.ChangeToSlot(2);
            Assert.Equal(0, Protocol.GetModuleName(io, ref name));
            IOAPI.uart_Close(0);
        }
    }

    [Fact]
    public void AutoConfigurationMarksLostAndWrongModulesAndRefusesMissingFiles()
    {
        // An empty path returns -1; a path that doesn't exist is reported on the console, which is
        // captured here and restored before asserting.
        Assert.Equal(-1, AutoConfig.DoAutoConfiguration(string.Empty));
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        AutoConfig.DoAutoConfiguration("missing.ini");
        Console.SetOut(console);
        Assert.Contains("Can not find missing.ini", output.ToString());

        using (new StandIn("slot2:87017Z", "slot5:87017D"))
        {
            File.Delete("AutoConfig_0.ini");
            // Both entries hold 87017Z commands: slot 3 has no module and slot 5 holds an 87017D,
            // so the run marks slot 3 lost without sending its commands and slot 5 as a wrong ID.
            ArrayList commands = new ArrayList { "24503FF21F" };
            Document.AddSlotAutoConfigCmd("AutoConfig_0.ini", 3, "87017Z", commands, new ArrayList(), new ArrayList());
            Document.AddSlotAutoConfigCmd("AutoConfig_0.ini", 5, "87017Z", commands, new ArrayList(), new ArrayList());
            Document.SaveSlotAutoConfigCmd("AutoConfig_0");
            AutoConfig.DoAutoConfiguration("AutoConfig_0.ini");

            Assert.Equal(AutoConfig.SLOTOK, Document.configArr[0].SlotStatus);
            Assert.Equal(AutoConfig.SLOTEMPTY, Document.configArr[2].SlotStatus);
            Assert.Equal(AutoConfig.SLOTLOSTIO, Document.configArr[3].SlotStatus);
            Assert.Empty(Document.configArr[3].DebugCmd);
            Assert.Equal(AutoConfig.SLOTWRONGID, Document.configArr[5].SlotStatus);
        }
    }
}
