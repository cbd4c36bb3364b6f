/*
 * Checks how start-up arguments become settings, and how PropertiesService merges them with the
 * key=value lines of the token file and with the stored credential. Each test resets shared state
 * through TestEnvironment.Prepare. It then drives the singleton PropertiesService and reads the
 * results back from ClientConfigs and from the file.
 */
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Services;
using static MyE911.Tests.TestEnvironment;

namespace MyE911.Tests;

/// <summary>
/// The start-up arguments and the properties file that PropertiesService keeps with the credential.
/// </summary>
public class ConfigTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so Prepare runs before each one.
    /// </summary>
    public ConfigTests() => TestEnvironment.Prepare();

    [Fact]
    public void ArgumentsArePairsOfLowercasedKeysWithoutDashesAndAnEmptyOrDefaultValueDropsThePair()
    {
        // Only two of the pairs survive. API is lowercased to api, and the values default and a
        // single blank are dropped together with their keys. The dashed logging pair does not
        // appear, and the trailing lldp-timeout has no value.
        Assert.Equal(new Dictionary<string, string> { ["api"] = "host", ["freq"] = "5" },
            ClientConfigs.ConvertAppArgs("API", "host", "lldp", "default", "--logging", "debug", "dwelling", " ", "freq", "5", "lldp-timeout"));
    }

    [Fact]
    public void FirstStartMakesTheDeviceIdThatLaterStartsKeep()
    {
        // Removing both the file and the credential makes the next call a first start with no id
        // to read.
        File.Delete(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH);
        CredentialManager.DeleteCredentials("BrisaLin");

        PropertiesService.Instance.SetupProperties("freq", "7");
        Guid deviceId = PropertiesService.Instance.GetToken();
        Assert.NotEqual(Guid.Empty, deviceId);
        // The new id is also stored as the credential's username, and the second call reads it
        // back instead of making another.
        Assert.Equal(deviceId, CredentialManager.GetUsernameGuid("BrisaLin"));

        PropertiesService.Instance.SetupProperties("freq", "7");
        Assert.Equal(deviceId, PropertiesService.Instance.GetToken());
    }

    [Fact]
    public void AStartWithoutArgumentsKeepsTheDwellingTimeAndThresholdThatTheFileDoesNotHold()
    {
        using var server = new CirrusServer();
        Start(server);
        // The file holds only a reachable api line, so neither dwelling setting is in it.
        File.WriteAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH, ["api=" + server.Url]);
        ClientConfigs.CLIENT_CONFIGS.SetDwellingTime(30);
        ClientConfigs.CLIENT_CONFIGS.SetDwellingThresholdTime(5);

        PropertiesService.Instance.SetupProperties();
        Assert.Equal((30, 5), (ClientConfigs.CLIENT_CONFIGS.GetDwellingTime(), ClientConfigs.CLIENT_CONFIGS.GetDwellingThresholdTime()));
    }

    [Fact]
    public void StoredSettingsWinOverArgumentsUnlessOverrideIsTrueOrTheFileHoldsNone()
    {
        // Override stores freq=7 whatever Prepare left behind, so the next call's 9 loses to the
        // stored value.
        PropertiesService.Instance.SetupProperties("freq", "7", "override", "true");
        PropertiesService.Instance.SetupProperties("freq", "9");
        Assert.Equal(7, ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency());

        // Override is matched without regard to case. The override pair itself is not written to
        // the file.
        PropertiesService.Instance.SetupProperties("freq", "9", "override", "TRUE");
        Assert.Equal(9, ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency());
        Assert.Contains("freq=9", File.ReadAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH));
        Assert.DoesNotContain(File.ReadAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH), line => line.StartsWith("override"));

        // An empty file stores nothing, so the argument applies and is saved.
        File.WriteAllText(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH, "");
        PropertiesService.Instance.SetupProperties("freq", "8");
        Assert.Equal(8, ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency());
        Assert.Contains("freq=8", File.ReadAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH));
    }
}
