/*
 * Tests exercise the INI file class, the Utility conversion helpers, the Platform calls and
 * Utility.Init, each as a standalone fact. The INI and SLOT files are read and written in the
 * working directory, and Document.configArr is static state shared between tests.
 */
using System;
using System.IO;
using System.Threading;
using LANNOTRA;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void IniFileWritesAtOnceReadsBackWithDefaultsAndRemovesSections()
    {
        File.Delete("test.ini");
        INI ini = new INI("test.ini", true);
        ini.WriteINI("Slot0", "Descr", "Signal Type = Differential");
        ini.WriteINI("Slot1", "ID", "87017Z");
        // Rewriting an existing key returns true, and the reread below expects the newer value.
        Assert.True(ini.WriteINI("Slot1", "ID", "87017D"));

        string val = string.Empty;
        // A second INI instance reads the file with no Save on ini, so each WriteINI must already
        // have reached the file.
        INI loaded = new INI("test.ini", false);
        Assert.True(loaded.ReadINI("Slot0", "Descr", "none", ref val));
        Assert.Equal("Signal Type = Differential", val);
        Assert.True(loaded.ReadINI("Slot1", "ID", "none", ref val));
        Assert.Equal("87017D", val);
        // A missing key returns false and leaves the default "none" in val.
        Assert.False(loaded.ReadINI("Slot1", "Firmware", "none", ref val));
        Assert.Equal("none", val);

        Assert.True(loaded.RemoveSection("Slot0"));
        // The new reader at the next line no longer finds Slot0, so this Save wrote back to
        // test.ini.
        loaded.Save(string.Empty);
        Assert.False(new INI("test.ini", false).ReadINI("Slot0", "Descr", "none", ref val));
    }

    [Fact]
    public void Conversions()
    {
        Assert.Equal("00FF", Utility.Hex(255, 4));
        Assert.Equal("A", Utility.Hex(10, 0));
        Assert.Equal(0xC104, Utility.ToFirmware("C1.04"));
        // "B2.9" gives 0xB209, so a one-digit minor part is padded to two digits.
        Assert.Equal(0xB209, Utility.ToFirmware("B2.9"));
        Assert.Equal(0xA105, Utility.ToFirmware("A105"));

        byte[] bits = Utility.ToBitArray(0x2A5, 10);
        // 0x2A5 is 1010100101, expected least-significant bit first, then a zero at index 10.
        Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 1, 0, 1, 0, 1, 0 }, bits[..11]);
        Assert.Equal(0x2A5u, Utility.BitToLong(bits, 10));
        // Only the low four bits of 0xFF5, 0101, are kept, so reading 32 bits gives 5.
        Assert.Equal(0x5u, Utility.BitToLong(Utility.ToBitArray(0xFF5, 4), 32));

        Assert.Equal("12", Utility.GetValidAddress("12"));
        Assert.Equal("255", Utility.GetValidAddress("300"));
        // "1A" keeps only its leading digit, and "300" above clamps to 255.
        Assert.Equal("1", Utility.GetValidAddress("1A"));
        Assert.Equal(Platform.GetVersion(), Utility.GetVersion());
    }

    [Fact]
    public void PlatformCallsReachThePlatformLibrary()
    {
        Assert.True(File.Exists(Path.Combine(Platform.GetAppPath(), "LANNOTRA.dll")));
        Assert.Equal((int)OSType.CE5, Platform.GetPlatForm());
        Assert.Equal(8, Platform.GetSlotCount());
        Platform.ChangeToSlot(5);
        Assert.Equal("5", File.ReadAllText("SLOT").Trim());

        long first = 0, second = 0, frequency = 0;
        Platform.QueryPerformanceCounter(ref first);
        Thread.Sleep(20);
        Platform.QueryPerformanceCounter(ref second);
        Platform.QueryPerformanceFrequency(ref frequency);
        Assert.Equal(1000000000L, frequency);
        // A frequency of 1e9 means nanosecond ticks, so 20 ms is frequency/50.
        Assert.InRange(second - first, frequency / 50, frequency);
    }

    [Fact]
    public void InitSetsPlatformAndEmptiesTheSlotTable()
    {
        // An entry is set first so the test shows Init clears it.
        Document.configArr[3] = new AutoConfigStruct();
        Utility.Init();

        Assert.Equal((short)PlatVar.PlatformType.ePlatformNT, Utility.OSPlatform);
        Assert.All(Document.configArr, Assert.Null);
        Assert.Equal("+/-10V", Var.gsRangeCode[0x08]);
        Assert.Equal("+/-150V", Var.gsRangeCode[0x1B]);
        Assert.Equal("Unknown", Var.gsRangeCode[0x40]);
    }
}
