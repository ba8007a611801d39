using ConsoleApp1;
using Xunit;

namespace NFCReaderService.Tests;

/// <summary>
/// On Mono's registry in the home folder, whose Run key stubs/host creates as Windows has it.
/// </summary>
public class AutoStartTest
{
    [Fact]
    public void EnableAndDisableSetAndRemoveTheRunValue()
    {
        SystemTrayService.EnableAutoStart();
        Assert.True(SystemTrayService.IsAutoStartEnabled());

        SystemTrayService.DisableAutoStart();
        Assert.False(SystemTrayService.IsAutoStartEnabled());
    }
}
