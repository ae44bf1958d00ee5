using System;
using System.Diagnostics;
using LANNOTRA;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the stand-in device (stubs/Device) in the tests' working directory with the given modules.
/// </summary>
sealed class StandIn : IDisposable
{
    readonly Process device;

    public StandIn(params string[] modules)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add("Device.dll");
        foreach (string m in modules) info.ArgumentList.Add(m);
        device = Process.Start(info);
        // Reading the first output line waits until the device is ready before any search starts.
        device.StandardOutput.ReadLine();
        Utility.Init();
    }

    public void Dispose()
    {
        // Waiting for exit lets the next test's device take the same port.
        device.Kill();
        device.WaitForExit();
    }
}
