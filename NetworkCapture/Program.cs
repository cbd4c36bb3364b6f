/*
 * Reads the LLDP neighbor data that Windows reports for this machine's LAN connection and prints
 * one comma-separated result line to the console. Main sets up file logging, takes a wait in
 * seconds from the first argument and calls GetLldpInformation, which spins until a one-second
 * timer driven by Tick has counted that many seconds. It then takes the first LAN identifier. For
 * chassis and port IDs with subtypes 1 to 7 it builds a readable subtype name, a base64 TLV
 * through ProcessLldp and GetBase64String, and a log text. All state lives in static fields shared
 * between these steps and the timer callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Text;
using Windows.Networking.Connectivity;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading;
using Serilog;
using Serilog.Sinks;
using Serilog.Events;
using System.Timers;

namespace NetworkCapture
{
    public class Program
    {
        public static readonly ILogger log = Log.ForContext<Program>();
        private static uint chassisSubType, portSubType;
        private static IReadOnlyList<byte> infrastructureChassisId;
        private static IReadOnlyList<byte> infrastructurePortId;
        /// <summary>
        /// The two base64 strings stay null unless their subtype check passes, and the final output
        /// test reads them to choose between the success line and the "Undefined" line.
        /// </summary>
        private static string base64ChassisStr, base64PortStr, subtypeName, portLog, chassisLog;
        /// <summary>
        /// Both count whole seconds; Tick raises elapsedSeconds on a timer thread while
        /// GetLldpInformation polls it.
        /// </summary>
        private static int elapsedSeconds = 0, lldpTimeout = 0;
        private static System.Timers.Timer timer;

        public static void Main(string[] args)
        {
            ConfigureLogging();
            // The first argument is required and must parse as a 16-bit integer; a missing or
            // non-numeric argument throws here, outside any try block. Zero or a negative value
            // means no wait.
            lldpTimeout = Convert.ToInt16(args[0]);
            GetLldpInformation();
        }

        public static void GetLldpInformation()
        {
            // Resetting the counter makes a repeat call wait the full timeout again.
            elapsedSeconds = 0;
            timer = new System.Timers.Timer(1000);
            timer.AutoReset = true;
            timer.Elapsed += Tick;
            timer.Enabled = true;
            try
            {
                // Busy-waits on the shared counter instead of sleeping, so the identifier query
                // runs only after lldpTimeout ticks, for example about 5 seconds for an argument
                // of 5.
                do
                { }
                while (elapsedSeconds < lldpTimeout);

                IReadOnlyList<LanIdentifier> lanIdentifiers = NetworkInformation.GetLanIdentifiers();

                // Only the first identifier is used, and both its port ID and infrastructure ID
                // must be present.
                if (lanIdentifiers != null && lanIdentifiers.Count > 0 && lanIdentifiers[0].PortId != null && lanIdentifiers[0].InfrastructureId != null)
                {
                    infrastructureChassisId = lanIdentifiers[0].InfrastructureId.Value;
                    chassisSubType = lanIdentifiers[0].InfrastructureId.Type;
                    List<byte> chassisIdVal = new List<byte>();

                    foreach (byte b in infrastructureChassisId)
                    {
                        chassisIdVal.Add(b);
                    }
                    // The ID is rendered as decimal bytes joined by hyphens, such as 0-17-34 for
                    // bytes 00 11 22, and is used only in the log text.
                    string cid = string.Join("-", chassisIdVal);

                    infrastructurePortId = lanIdentifiers[0].PortId.Value;
                    portSubType = lanIdentifiers[0].PortId.Type;
                    
                    List<byte> portIdVal = new List<byte>();

                    foreach (byte b in infrastructurePortId)
                    {
                        portIdVal.Add(b);
                    }

                    string pid = string.Join("-", portIdVal);          

                    // Indexing element 0 throws on an empty ID, which the catch block reports. The
                    // range 1 to 7 matches the cases that GetSubtypeName names.
                    if (!string.IsNullOrEmpty(chassisIdVal[0].ToString()) && chassisSubType >= 1 && chassisSubType <= 7)
                    {
                        subtypeName = GetSubtypeName(chassisSubType, 1);
                        base64ChassisStr = ProcessLldp("2", chassisIdVal, chassisSubType);
                        chassisLog = string.Format("{0} Length: {1} Type: {2} Value: {3}", subtypeName, chassisIdVal.Count, chassisSubType, cid);
                    }

                    if (!string.IsNullOrEmpty(portIdVal[0].ToString()) && portSubType >= 1 && portSubType <= 7)
                    {
                        subtypeName = GetSubtypeName(portSubType, 2);
                        base64PortStr = ProcessLldp("4", portIdVal, portSubType);
                        portLog = string.Format("{0} Length: {1} Type: {2} Value: {3}", subtypeName, portIdVal.Count, portSubType, pid);
                    }

                    // Both encodings must exist. A subtype outside 1 to 7 in either ID leaves its
                    // string null and sends output to the Undefined line.
                    if (!string.IsNullOrEmpty(base64PortStr) && !string.IsNullOrEmpty(base64ChassisStr))
                    {
                        // Commas are removed from the free-text parts so the printed line splits
                        // into exactly four fields: port, chassis, chassis text, port text.
                        chassisLog = chassisLog.Replace(",", "");
                        portLog = portLog.Replace(",", "");

                        Console.Write(base64PortStr + "," + base64ChassisStr + ", " + chassisLog + ", " + portLog);
                    }
                    else
                    {
                        chassisLog = string.Format("No chassis or port subtype condition defined for ChassisSubtype:  {0}", chassisSubType);
                        portLog = string.Format("PortSubtype: {0}", portSubType);
                        Console.Write("Undefined, No chassis or port subtype condition defined. " + chassisLog + ", " + portLog);
                    }
                }
                else
                {
                    Console.Write("No lan identifiers found, LLDP may not be enabled for you.");
                }
            }
            catch (Exception e)
            {
                // Commas are stripped so the message stays a single field after the "Unknown
                // error" label.
                string message = e.Message.Replace(",", "");
                Console.Write("Unknown error, " + message);
            }
        }

        /// <summary>
        /// Runs on a timer thread once a second. When the count reaches lldpTimeout it stops and
        /// disposes the timer, and the wait loop in GetLldpInformation ends.
        /// </summary>
        private static void Tick(Object sender, ElapsedEventArgs e)
        {
            elapsedSeconds++;
            if (elapsedSeconds >= lldpTimeout)
            {
                timer.Stop();
                timer.Dispose();
                timer.AutoReset = false;
            }
        }

        /// <summary>
        /// chassisOrPort selects the table: 1 gives chassis ID subtypes and any other value gives
        /// port ID subtypes. Numbers outside 1 to 7 give "Unknown Subtype."
        /// </summary>
        private static string GetSubtypeName(uint subType, int chassisOrPort)
        {
            if (chassisOrPort == 1)
            {
                switch (subType)
                {
                    case 1:
                        return ("Found Chassis Subtype Component.");
                    case 2:
                        return ("Found Chassis Subtype Interface Alias.");
                    case 3:
                        return ("Found Chassis Subtype Port Component.");
                    case 4:
                        return ("Found Chassis Subtype Mac Address.");
                    case 5:
                        return ("Found Chassis Subtype Network Address.");
                    case 6:
                        return ("Found Chassis Subtype Interface Name.");
                    case 7:
                        return ("Found Chassis Subtype Local.");
                    default:
                        return ("Unknown Subtype.");
                }
            }
            else
            {
                switch (subType)
                {
                    case 1:
                        return ("Found Port Subtype Interface Alias.");
                    case 2:
                        return ("Found Port Subtype Port Component.");
                    case 3:
                        return ("Found Port Subtype Mac Address.");
                    case 4:
                        return ("Found Port Subtype Network Address.");
                    case 5:
                        return ("Found Port Subtype Interface Name.");
                    case 6:
                        return ("Found Port Subtype Agent Circuit.");
                    case 7:
                        return ("Found Port Subtype Local.");
                    default:
                        return ("Unknown Subtype.");
                }
            }
        }

        /// <summary>
        /// Builds a space-separated hex text of a TLV: tlvType, then the length, then the subtype,
        /// then each ID byte in unpadded lowercase hex. The length counts the subtype byte plus the
        /// ID bytes. tlvType 2 or 4 matches the first header byte of an LLDP chassis (type 1) or
        /// port (type 2) TLV when the length fits in one byte. For subtype 4 and ID 00 11 22 33 44
        /// 55 the text is "2 7 4 0 11 22 33 44 55", which encodes to AgcEABEiM0RV.
        /// </summary>
        private static string ProcessLldp(string tlvType, List<byte> chassisOrPortIdVal, uint subType)
        {
            StringBuilder sb = new StringBuilder();

            for (int j = 0; j < chassisOrPortIdVal.Count; j++)
            {
                sb.Append(chassisOrPortIdVal[j].ToString("x"));

                if (j < chassisOrPortIdVal.Count - 1)
                {
                    sb.Append(" ");
                }
            }

            string tlv = sb.ToString();
            int chassisOrPortLen = chassisOrPortIdVal.Count;
            chassisOrPortLen++;
            // The subtype is written in decimal, which equals its hex form for the values 1 to 7
            // that reach this method.
            tlv = string.Format("{0} {1} {2} {3}", tlvType, chassisOrPortLen.ToString("x"), subType, tlv);

            return GetBase64String(tlv);
        }

        private static string GetBase64String(string tlv)
        {
            // Every token, the type, length and subtype included, is parsed as hex. A failure,
            // such as a length over 255, reaches Main, which prints it as an unknown error.
            string[] tokens = tlv.Split(' ');
            // Each token becomes one byte, so the array is two bytes longer than the length
            // written in the TLV.
            byte[] bytes = new byte[tokens.Length];

            for (int i = 0; i < tokens.Length; i++)
            {
                bytes[i] = Convert.ToByte(tokens[i], 16);
            }

            return Convert.ToBase64String(bytes);
        }

        private static void ConfigureLogging()
        {
            // The log file sits under the user's roaming application data folder. The path is
            // joined with backslashes, so it assumes Windows.
            string fileName = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\AppData\\Roaming\\Brisalin\\logs\\MyE911-lldpLogs.txt";

            // Files roll daily, each is capped at 1 GiB (1024 × 1024 × 1024 bytes), and the ten
            // newest are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(fileName, LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 10)
                .CreateLogger();
        }
    }
}
