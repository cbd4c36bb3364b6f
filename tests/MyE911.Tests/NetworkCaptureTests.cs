using MyE911.Utilities;

namespace MyE911.Tests;

/// <summary>
/// NetworkCapture.exe run as MyE911 runs it, with the LAN identifiers its WinRT stand-in reads.
/// </summary>
public class NetworkCaptureTests
{
    public NetworkCaptureTests() => TestEnvironment.Prepare();

    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetworkCapture.exe");

    private static string Capture(string lanIdentifiers)
    {
        if (lanIdentifiers == null)
        {
            File.Delete(TestEnvironment.LanIdentifiers);
        }
        else
        {
            File.WriteAllText(TestEnvironment.LanIdentifiers, lanIdentifiers);
        }

        return CommandUtilities.CaptureCommandOutput(Exe, "0");
    }

    [Fact]
    public void PrintsTheChassisAndPortTlvsInBase64ThenTheirDescriptions()
    {
        // Chassis: type 2, length 7, subtype 4 (MAC address), 00 1a 2b 3c 4d 5e. Port: type 4,
        // length 0x16 (the subtype and 21 bytes), subtype 5 (interface name), "GigabitEthernet1/0/24".
        string line = Capture("4 00-1a-2b-3c-4d-5e 5 47-69-67-61-62-69-74-45-74-68-65-72-6e-65-74-31-2f-30-2f-32-34\n");

        Assert.Equal("BBYFR2lnYWJpdEV0aGVybmV0MS8wLzI0,AgcEABorPE1e, " +
                     "Found Chassis Subtype Mac Address. Length: 6 Type: 4 Value: 0-26-43-60-77-94, " +
                     "Found Port Subtype Interface Name. Length: 21 Type: 5 Value: 71-105-103-97-98-105-116-69-116-104-101-114-110-101-116-49-47-48-47-50-52",
            line);
    }

    [Fact]
    public void SaysSoWhenThereAreNoLanIdentifiers()
    {
        Assert.Equal("No lan identifiers found, LLDP may not be enabled for you.", Capture(null));
    }

    [Fact]
    public void SaysUndefinedForASubtypeOutsideOneToSeven()
    {
        Assert.StartsWith("Undefined, No chassis or port subtype condition defined. No chassis or port subtype condition defined for ChassisSubtype:  9, PortSubtype: 5",
            Capture("9 00-1a-2b-3c-4d-5e 5 47-69\n"));
    }
}
