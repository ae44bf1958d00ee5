// Uses LANNOTRA as a program on the controller would: run it in the folder where the stand-in device runs.
using System;
using System.IO;
using LANNOTRA;

class Example
{
    static void Main()
    {
        Utility.Init();
        // Both handlers are attached before any search, so messages and found modules reported
        // during the searches below reach the console.
        EventCenter.MessageEvent += (message, title) => Console.WriteLine("EventCenter: {0}: {1}", title, message);
        EventCenter.FindIOEvent += io => Console.WriteLine("EventCenter: found {0} on port {1}", io.module.ID, io.usePort);

        Console.WriteLine("== Backplane");
        Utility.SearchBackPlane();
        CIO ai = null;
        foreach (CIO io in IOAPI.GetClient(0, 0))
        {
            Console.WriteLine("slot {0}: {1} firmware {2}, plug-in {3}.{4}", io.slotLocate, io.module.ID, io.module.Firmware,
                              io.module.moduleNameSpace, io.module.moduleClass);
            // Only the first module whose ID contains "17Z" is kept; the null check skips later
            // matches.
            if (ai == null && io.module.ID.IndexOf("17Z") >= 0) ai = io;
        }
        // Without such a module the program ends here, skipping the plug-in, auto-configuration
        // and serial sections.
        if (ai == null) return;

        Console.WriteLine("== I-87017Z in slot {0}, online", ai.slotLocate);
        short port = 0;
        // The port value set through the reference is not read afterwards.
        Utility.OpenBackPlaneCom(ref port);
        Platform.ChangeToSlot((byte)ai.slotLocate);
        Config_AI17 config = new Config_AI17(ai, false);
        uint mask = 0;
        byte typeCode = 0;
        float value = 0;
        short hex = 0;
        // GetConfig runs first, and the Address, BaudRate, Checksum, DataFormat and AICh values
        // printed below are read after it.
        config.GetConfig();
        // The 32-byte buffer is discarded; only the mask is printed.
        config.GetChannelStatus(ref mask, new byte[32]);
        config.GetChTypeCode(0, ref typeCode);
        short err = config.ReadAI(0, ref value, ref hex);
        // BaudRate serves as an index into BaudRateSelection, as typeCode does into gsRangeCode
        // below.
        Console.WriteLine("address {0:X2}, baud rate {1}, checksum {2}, data format {3}, channels {4}, mask {5:X}h",
                          config.Address, Var.BaudRateSelection[config.BaudRate], config.Checksum, config.DataFormat, config.AICh, mask);
        Console.WriteLine("channel 0 ({0}): {1} (error code {2})", Var.gsRangeCode[typeCode], value, err);
        Utility.CloseBackPlaneCom();

        Console.WriteLine("== Plug-in, offline");
        // The plug-in path is built from the application's base directory, not from the current
        // folder.
        Console.WriteLine("LoadIO: {0}", Utility.LoadIO(Path.Combine(AppContext.BaseDirectory, "Config_AI17.dll"), ai, true));

        Console.WriteLine("== Auto-configuration");
        AutoConfig.DoAutoConfiguration("AutoConfig_0.ini");
        // Only entries 0 to 7 are printed; ConfigDescrName, DebugCmd and DebugRec are indexed in
        // step with CmdExecuteStatus.
        for (int slot = 0; slot < 8; slot++)
        {
            AutoConfigStruct ac = Document.configArr[slot];
            Console.WriteLine("slot {0}: {1} status {2}", slot, ac.ID, ac.SlotStatus);
            for (int j = 0; j < ac.CmdExecuteStatus.Count; j++)
                Console.WriteLine("  {0,-22} {1,-14} -> {2,-8} status {3}", ac.ConfigDescrName[j], ac.DebugCmd[j], ac.DebugRec[j], ac.CmdExecuteStatus[j]);
        }

        Console.WriteLine("== Serial port COM1, addresses 1 to 5");
        Utility.sOption = new SearchComportOption();
        Utility.sOption.startAddress = 1;
        Utility.sOption.endAddress = 5;
        Utility.sOption.useTimeout = 100;
        // Search and close run only when COM1 opens; the listing below runs either way.
        if (Utility.OpenCom(1))
        {
            Utility.SearchComport();
            Utility.CloseCom(1);
        }
        foreach (CIO io in IOAPI.GetClient(0, 1))
            Console.WriteLine("address {0:X2}: {1} firmware {2} at {3} baud", io.netAddress, io.module.ID, io.module.Firmware,
                              Var.BaudRateSelection[io.useBaudrate]);
    }
}
