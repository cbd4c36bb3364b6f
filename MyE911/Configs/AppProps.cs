/*
 * Constants shared by configuration code: the argument keys that ClientConfigs.SetAppArgs switches
 * on, plus text patterns.
 */
namespace MyE911.Configs;

public class AppProps
{
    // Cli Arg Keys
    public const string API = "api";
    public const string LLDP = "lldp";
    public const string LLDP_TIMEOUT = "lldp-timeout";
    public const string FREQ = "freq";
    public const string LOGGING = "logging";
    public const string DEBUG = "none";
    public const string HELP = "help";
    public const string TOKEN = "token";
    public const string SECRET = "secret";
    public const string OVERRIDE = "override";
    public const string DWELLING = "dwelling";
    public const string DWELLING_THRESHOLD = "dwelling-threshold";
    public const string PROXY_HOST = "proxy-host";
    public const string PROXY_PORT = "proxy-port";
    public const string PROXY_PROTOCOL = "proxy-protocol";

    // patterns
    public const string MAC_PATTERN = @"(?:[0-9A-Fa-f]{1,2}[:-]){5}[0-9A-Fa-f]{1,2}";
    public const string IP_PATTERN = @"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$";
    /// <summary>
    /// Group 1 captures the run of digits and dots after the colon.
    /// </summary>
    public const string GATEWAY_IP_PATTERN = @"\s+Default Gateway.*: ([\d\.]+)";

    //misc
    public const string WIN_CRED_NAME = "BrisaLin";
}
