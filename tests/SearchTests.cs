/*
 * xUnit tests check that searches find the modules the device arguments put on the backplane and
 * on COM1. Each module must be found with the address, baud code, checksum, protocol and stop bits
 * it answers at. The tests also check that a DCON command reports a closed port, a timeout and a
 * checksum failure. Found modules are raised through EventCenter.FindIOEvent and collected in
 * found by the handler that the static constructor adds once. SearchCom1 searches and then closes
 * COM1, so callers that send commands afterwards, ConfigTests among them, reopen it.
 */
using System.Collections;
using System.Collections.Generic;
using LANNOTRA;
using Xunit;

public class SearchTests
{
    /// <summary>
    /// This list is static because xUnit builds a new SearchTests for each test; the handler is
    /// added once, and each test clears the list before searching.
    /// </summary>
    static List<CIO> found = new List<CIO>();

    static SearchTests()
    {
        EventCenter.FindIOEvent += io => found.Add(io);
    }

    /// <summary>
    /// Searches COM1 over addresses 1 to 6 with the option as set; returns what the port's client holds.
    /// </summary>
    internal static ClientInterface SearchCom1(SearchComportOption option)
    {
        // Only addresses 1 to 6 are tried, and every module these tests place sits inside that
        // range.
        option.startAddress = 1;
        option.endAddress = 6;
        option.useTimeout = 60;
        Utility.sOption = option;
        Assert.True(Utility.OpenCom(1));
        Utility.SearchComport();
        // COM1 is closed again, while the returned client still holds the found modules.
        Utility.CloseCom(1);
        return IOAPI.GetClient(0, 1);
    }

    [Fact]
    public void BackPlaneSearchFindsEachSlotModuleWithItsDataAndPlugin()
    {
        using (new StandIn("slot1:87017Z", "slot4:87017D:fw=B2.09"))
        {
            found.Clear();
            IOAPI.GetClient(0, 0).Clear();
            Utility.SearchBackPlane();

            ClientInterface client = IOAPI.GetClient(0, 0);
            Assert.Equal(2, client.Count);
            // Modules are listed in slot order, 1 then 4; the 87017Z reports 10 channels and the
            // 87017D 8, their differential-mode counts.
            Assert.Equal(new[] { "87017Z", "87017D" }, new[] { client[0].module.ID, client[1].module.ID });
            Assert.Equal(new short[] { 1, 4 }, new[] { client[0].slotLocate, client[1].slotLocate });
            Assert.Equal("C1.04", client[0].module.Firmware);
            Assert.Equal("B2.09", client[1].module.Firmware);
            Assert.Equal("Plugin_AI17", client[0].module.moduleClass);
            Assert.Equal(10, client[0].module.aiCh);
            Assert.Equal(8, client[1].module.aiCh);
            Assert.Equal(1, client[0].supportedProtocol);
            Assert.Equal(2, found.Count);

            // port starts at 5, so the assert of 0 shows that OpenBackPlaneCom sets it.
            short port = 5;
            Assert.True(Utility.OpenBackPlaneCom(ref port));
            Assert.Equal(0, port);
            CIO io = new CIO();
            // The one-slot search returns the ID of the slot's module, or an empty string for slot
            // 2, which holds none.
            Assert.Equal("87017Z", Utility.SearchBackPlane(1, ref io));
            Assert.Equal(1, io.slotLocate);
            Assert.Equal(string.Empty, Utility.SearchBackPlane(2, ref io));
            Utility.CloseBackPlaneCom();
        }
    }

    [Fact]
    public void SerialSearchFindsEachModuleAtItsAddressAndBaudRate()
    {
        // Address 02 runs at baud code 10 and address 04 at code 6; useBaudrate keeps the code,
        // not the rate, and slotLocate is -1 for a serial module.
        using (new StandIn("com1@02:87017Z", "com1@04:87017Z:baud=6"))
        {
            found.Clear();
            ClientInterface client = SearchCom1(new SearchComportOption());

            Assert.Equal(2, client.Count);
            Assert.Equal(new short[] { 2, 4 }, new[] { client[0].netAddress, client[1].netAddress });
            Assert.Equal(new[] { 10, 6 }, new[] { client[0].useBaudrate, client[1].useBaudrate });
            Assert.Equal(-1, client[0].slotLocate);
            Assert.Equal("C1.04", client[1].module.Firmware);
            Assert.Equal(2, found.Count);

            SearchComportOption option = new SearchComportOption();
            // Searching baud code 7 alone finds nothing, as neither module answers at 19200.
            option.baudrate = new ArrayList { 7 };
            Assert.Empty(SearchCom1(option));
        }
    }

    [Fact]
    public void SearchWithChecksumFindsOnlyTheModuleThatHasItOn()
    {
        using (new StandIn("com1@02:87017Z", "com1@03:87017Z:chk=1"))
        {
            SearchComportOption option = new SearchComportOption();
            // With only checksummed commands sent, module 02, whose checksum is off, replies ?02,
            // which isn't counted, so only 03 is found.
            option.noChecksum = false;
            option.needChecksum = true;
            ClientInterface client = SearchCom1(option);

            CIO io = (CIO)Assert.Single(client);
            Assert.Equal(3, io.netAddress);
            Assert.Equal(1, io.useChecksum);
            Assert.Equal("C1.04", io.module.Firmware);
        }
    }

    [Fact]
    public void ModbusSearchFindsRtuAndAsciiModulesByName()
    {
        // Four modules share COM1: RTU at 05, ASCII at 06, DCON at 02, and ASCII at 03 with two
        // stop bits. The first search, DCON off and in the default format, finds 05 and 06; the
        // second, N82 only, finds only 03.
        using (new StandIn("com1@05:87017Z:proto=rtu:fw=B2.10", "com1@06:87017D:proto=ascii", "com1@02:87017Z",
                           "com1@03:87017Z:proto=ascii:fmt=1"))
        {
            SearchComportOption option = new SearchComportOption();
            option.useDCON = false;
            option.useRTU = true;
            option.useASCII = true;
            ClientInterface client = SearchCom1(option);

            Assert.Equal(2, client.Count);
            Assert.Equal("87017Z", client[0].module.ID);
            Assert.Equal((short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_RTU, client[0].useProtocol);
            Assert.Equal("B2.10", client[0].module.Firmware);
            Assert.Equal((short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON, client[0].supportedProtocol);
            Assert.Equal("87017D", client[1].module.ID);
            Assert.Equal((short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII, client[1].useProtocol);

            option.useRTU = false;
            option.useN81 = false;
            option.useN82 = true;
            CIO io = (CIO)Assert.Single(SearchCom1(option));
            Assert.Equal(3, io.netAddress);
            Assert.Equal(2, io.useStopBit);
        }
    }

    [Fact]
    public void DconCommandTimesOutOrFailsItsChecksum()
    {
        using (new StandIn("com1@02:87017Z"))
        {
            CIO io = new CIO();
            io.usePort = 1;
            io.useTimeout = 60;
            CmdDebug debug = new CmdDebug("test");
            short recLen = 0, chkSum = 0;
            string rec = string.Empty;
            // Before uart_Open the command returns 8, Comport not open; after it, address 07 has
            // no module and times out with 15.
            Assert.Equal(8, IOAPI.doDCONCmd(io, debug, ref recLen, "$02M", ref rec, ref chkSum));

            Assert.Equal(0, IOAPI.uart_Open(1));
            Assert.Equal(0, IOAPI.doDCONCmd(io, debug, ref recLen, "$02M", ref rec, ref chkSum));
            Assert.Equal("!0287017Z", rec);
            Assert.Equal(15, IOAPI.doDCONCmd(io, debug, ref recLen, "$07M", ref rec, ref chkSum));
            io.useChecksum = 1;
            // With useChecksum set, the command goes out as $02MD3, where D3 is the low byte of
            // the character sum 36+48+50+77 = 211; the module has checksum off and answers ?02
            // with no checksum, giving 17, Checksum error.
            Assert.Equal(17, IOAPI.doDCONCmd(io, debug, ref recLen, "$02M", ref rec, ref chkSum));
            Assert.Equal("$02MD3", debug.cmd);
            Assert.Equal("?02", debug.rec);
            IOAPI.uart_Close(1);
        }
    }
}
