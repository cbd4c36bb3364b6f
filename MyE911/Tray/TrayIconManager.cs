/*
 * Runs the Windows Forms tray icon of the client. It builds the notify icon with its context menu
 * and shows modal dialogs for settings, about, exit warning, device registration and snooze. Every
 * field is static, and Initialize(SynchronizationContext) makes a single instance that stores the
 * UI context. Later calls, which may come from worker threads, post balloon tips, menu changes and
 * icon swaps through that context. Snooze state (a flag, an end time and a one-shot timer) blocks
 * the registration dialog and page opening. ProcessingIcon and RegularIcon act as a counter that
 * keeps the loading icon up while requests run.
 */
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Exceptions;
using MyE911.Models;
using MyE911.NetworkWatcher;
using MyE911.Services;
using MyE911.Utilities;

using System.Reflection;
using System.Runtime.InteropServices;

using Serilog;

using MailAddress = System.Net.Mail.MailAddress;

namespace MyE911.Tray
{
    /// <summary>
    /// The instance exists only so that construction runs once. All members are static and shared,
    /// so Initialize(context) must run before any other public member, because most of them use
    /// trayIcon or uiContext.
    /// </summary>
    public class TrayIconManager
    {
        /// <summary>
        /// Each access builds a logger tagged with this class from whatever Serilog's global
        /// Log.Logger is at that moment, so it follows later replacement or closing of that logger.
        /// </summary>
        private static ILogger log => Log.ForContext<TrayIconManager>();
        private static String MYE911_TOOLTIP = "MyE911";
        /// <summary>
        /// Loaded once from the embedded tray.png when the type initialises. It is the first tray
        /// icon and the icon of the snooze dialog.
        /// </summary>
        private static readonly System.Drawing.Icon LOGO_IMAGE_REG = LoadIcon();
        /// <summary>
        /// Resource file names like this one are resolved by LoadFormIcon under the MyE911.Images.
        /// resource prefix.
        /// </summary>
        private static readonly String LOGO_IMAGE_LOADING = "loading.gif";
        private static readonly String LOGO_IMAGE_SNOOZED = "tray-snoozed.png";
        /// <summary>
        /// Template with three slots, handed by the Open menu item to OpenAuthorizedUIPage. It then
        /// goes to URL_PATHS.BuildUrlWithParams together with a token, an exchange code and the
        /// version-update status, in that argument order.
        /// </summary>
        public static readonly String MYE911_UI_LOCATION_INPUT_URL =
            "/login/{0}?exToken={1}&versionUpdate={2}";

        /// <summary>
        /// Email from the last accepted Send in the registration dialog. Verify sends it along with
        /// the code, and Retry refills the text box with it.
        /// </summary>
        private static String userEmail = "";
        /// <summary>
        /// Set true once a registration request is accepted, and back to false by Retry.
        /// </summary>
        private static Boolean registrationSent = false;
        /// <summary>
        /// Label text that switches the registration dialog's first field from email entry to code
        /// entry.
        /// </summary>
        private static String VERIFICATION_CODE_LABEL = "Enter verification code";

        // SNOOZE
        private static Boolean snoozeDialogIsOpen = false;
        /// <summary>
        /// True while snoozed. The snooze button toggles it, SetSnoozed writes it, and StopSnoozing
        /// clears it. IsSnoozed reads it to gate dialogs and pages.
        /// </summary>
        private static Boolean snoozed = false;
        private static String MYE911_TOOLTIP_SNOOZED = "MyE911 SnooZzzzzzed";
        /// <summary>
        /// One-shot timer that calls StopSnoozing when the snooze ends. Each ScheduleUnSnooze
        /// replaces it, and CancelSnooze disposes it so it cannot fire later.
        /// </summary>
        private static System.Threading.Timer? snoozeScheduler;
        /// <summary>
        /// Local wall-clock end of the snooze, set by SetSnoozedFor. It holds DateTime.MinValue
        /// until the first snooze.
        /// </summary>
        private static DateTime snoozedUntil;

        /// <summary>
        /// The open registration dialog. While it is set and not disposed, OpenRegistrationDialog
        /// brings it forward instead of building a second one.
        /// </summary>
        private static Form? registrationForm = null;
        private static TrayIconManager? instance;
        /// <summary>
        /// Created in Initialize. All menu, balloon and icon code dereferences it without a null
        /// check.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon? trayIcon;
        /// <summary>
        /// Shown as the device user in the About dialog. It is public so that other code can set it
        /// after login.
        /// </summary>
        public static string userName = "User not logged in";
        /// <summary>
        /// One embedded logo stream, opened when the type initialises and read by the PictureBox of
        /// every dialog.
        /// </summary>
        private static Stream imgStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyE911.Images.logo.png");
        /// <summary>
        /// Used only as a counter of in-flight requests. Its Count decides when the loading icon
        /// goes up and comes down.
        /// </summary>
        private static readonly List<Boolean> processing = new List<Boolean>();

        //Captures UI thread synchronization context
        private static SynchronizationContext? uiContext;

        /// <summary>
        /// Stores the UI context for later posts, then builds the tray icon on the calling thread.
        /// </summary>
        public TrayIconManager(SynchronizationContext context)
        {
            uiContext = context;
            Initialize();
        }

        /// <summary>
        /// Returns the single instance and creates it on the first call only. Later calls ignore
        /// their context argument, so the first caller's context is kept for every post.
        /// </summary>
        public static TrayIconManager? Initialize(SynchronizationContext context)
        {
            if (instance == null)
            {
                instance = new TrayIconManager(context);
            }
            return instance;
        }

        /// <summary>
        /// Builds the visible icon and a three-item menu: Settings, About and Exit. Open and Snooze
        /// are later inserted at the top by SetStandardMenu, and Download Update by
        /// CreateDownloadButton.
        /// </summary>
        private static void Initialize()
        {
            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = LOGO_IMAGE_REG,
                Text = MYE911_TOOLTIP,
                Visible = true
            };

            var contextMenu = new ContextMenuStrip();

            var settingsItem = new ToolStripMenuItem("Settings");
            settingsItem.Click += (sender, e) => ShowSettingsDialog();
            contextMenu.Items.Add(settingsItem);

            var aboutItem = new ToolStripMenuItem("About");
            aboutItem.Click += (sender, e) => ShowAboutDialog();
            contextMenu.Items.Add(aboutItem);

            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (sender, e) => ShowExitWarningDialog();
            contextMenu.Items.Add(exitItem);

            trayIcon.ContextMenuStrip = contextMenu;
            // Right click opens ContextMenuStrip on its own. Only left clicks reach this handler's
            // ShowStatus call.
            trayIcon.MouseClick += TrayIcon_MouseClick;
        }

        /// <summary>
        /// Reacts only to the left button. Right, middle and other buttons do nothing here.
        /// </summary>
        private static void TrayIcon_MouseClick(object? sender, MouseEventArgs e)
        {
            // checks if clicked item is left mouse button
            if (e.Button == MouseButtons.Left)
            {
                ShowStatus();
            }
        }

        /// <summary>
        /// If network discovery is running, shows only a wait balloon and returns before the
        /// loading icon is set. Otherwise it raises the processing count and sends a location
        /// request off the UI thread.
        /// </summary>
        private static void ShowStatus()
        {
            if (NetworkWatcherTask.Instance.IsNetworkDiscoveryInProgress())
            {
                ShowMessage("MyE911: \r\nNetwork Discovery in progress", "please wait", ToolTipIcon.Info);
                return;
            }
            ProcessingIcon();

            // Runs on a thread-pool thread so the UI thread keeps pumping messages. Any exception
            // from the connection is logged and dropped.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var lcxn = new Connection.LocationConnection();
                    lcxn.SendCurrentLocationRequest();
                }
                catch (Exception e)
                {
                    log.Error("Error attempting to show status: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Posted to the UI context, so it can be called from any thread. Items are matched by
        /// their text, so repeated calls after verification or a host change add nothing twice. For
        /// example, menu [Download Update, Settings, About, Exit] becomes [Open, Snooze, Download
        /// Update, Settings, About, Exit].
        /// </summary>
        public static void SetStandardMenu()
        {
            uiContext.Post(d =>
            {
                ToolStripMenuItem? openMenuItem = null;
                ToolStripMenuItem? snoozeMenuItem = null;

                foreach (ToolStripItem item in trayIcon.ContextMenuStrip.Items)
                {
                    if (item.Text == "Open")
                    {
                        openMenuItem = item as ToolStripMenuItem;
                    }
                    else if (item.Text == "Snooze")
                    {
                        snoozeMenuItem = item as ToolStripMenuItem;
                    }
                }

                if (openMenuItem == null)
                {
                    openMenuItem = new ToolStripMenuItem("Open");
                    // Open goes through OpenAuthorizedUIPage, which gets an exchange token first
                    // and falls back to the registration dialog when authorisation fails.
                    openMenuItem.Click += (sender, e) => OpenAuthorizedUIPage(MYE911_UI_LOCATION_INPUT_URL);

                    // Inserting at 0 and then Snooze at 1 keeps Open above Snooze, and both above
                    // whatever was already first.
                    trayIcon.ContextMenuStrip.Items.Insert(0, openMenuItem);
                }

                if (snoozeMenuItem == null)
                {
                    snoozeMenuItem = new ToolStripMenuItem("Snooze");
                    snoozeMenuItem.Click += (sender, e) => ShowSnoozeDialog();

                    trayIcon.ContextMenuStrip.Items.Insert(1, snoozeMenuItem);
                }
            }, null);
        }

        /// <summary>
        /// Posted to the UI context and inserted at the top of the menu. The click goes through
        /// OpenUIPage, which only logs and does nothing more when the url is not absolute http(s)
        /// or when the client is snoozed.
        /// </summary>
        public static void CreateDownloadButton(string url)
        {
            uiContext.Post((_) =>
            {
                var downloadButton = new ToolStripMenuItem("Download Update");
                downloadButton.Click += (sender, e) =>
                {
                    try
                    {
                        OpenUIPage(url);
                    }
                    catch (Exception err)
                    {
                        log.Warning("Download button error: {ErrorMessage}", err.Message);
                    }
                };
                trayIcon.ContextMenuStrip.Items.Insert(0, downloadButton);
            }, null);
        }

        /// <summary>
        /// Reads the embedded tray.png and turns the bitmap into a GDI icon handle with GetHicon.
        /// The stream and bitmap are disposed on return, while the returned icon keeps using that
        /// handle.
        /// </summary>
        private static System.Drawing.Icon LoadIcon()
        {
            using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyE911.Images.tray.png");
            using var bitmap = new System.Drawing.Bitmap(iconStream);
            return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }

        /// <summary>
        /// Same conversion for any file under the MyE911.Images. prefix, including the png and gif
        /// names above. A missing resource yields a null stream, and the Bitmap constructor then
        /// throws.
        /// </summary>
        private static System.Drawing.Icon LoadFormIcon(String fileName)
        {
            using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyE911.Images." + fileName);
            using var bitmap = new System.Drawing.Bitmap(iconStream);
            return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }

        public static void ShowMessage(String title,
            String message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // Posted to the UI thread, as callers may be on worker threads, where a balloon is
            // never drawn. The balloon is shown for 5000 ms.
            uiContext.Post(_ => trayIcon.ShowBalloonTip(5000, title, message, icon), null);
        }

        /// <summary>
        /// Entry point for callers outside this class. It does nothing while snoozed.
        /// </summary>
        public static void OpenRegistrationDialogWithSnoozeCheck()
        {
            if (IsNotSnoozed())
            {
                OpenRegistrationDialog();
            }
        }

        /// <summary>
        /// Opens the authorised page only when not snoozed. Otherwise the call is dropped without a
        /// message.
        /// </summary>
        public static void OpenAuthorizedUIPageWithSnoozeCheck(String url)
        {
            if (IsNotSnoozed())
            {
                OpenAuthorizedUIPage(url);
            }
        }

        /// <summary>
        /// Pauses monitoring, then splits the assembly version. It expects a '-' in the version:
        /// the text before it is the version number, and the text after it, up to any '+', is the
        /// build number. For example, "1.4.2-87+abc" gives version "1.4.2" and build "87".
        /// </summary>
        private static void ShowAboutDialog()
        {
            Program.StopMonitoring();
            var currentVersion = Variables.AssemblyVersion;
            var splitAssemblyVersion = currentVersion.Split('-');
            var buildNumber = splitAssemblyVersion[1].Split('+')[0];
            currentVersion = splitAssemblyVersion[0];

            var about = "<html><body style=\"font-family: serif\">" +
                        "<b>Version number:</b> " + currentVersion + "<br>" +
                        "<b>Build number:</b> " + buildNumber + "<br>" +
                        "<b>Device User:</b> " + userName +
                        "<br>" +
                        "<br>" +
                        "Copyright (c) " + DateTime.Now.Year.ToString() + " - BrisaLin Technologies, Inc.<br>" +
                        "All Rights Reserved" +
                        "<br>" +
                        "</body></html>";
            // The using declaration disposes the form and its controls after ShowDialog returns.
            using var aboutForm = new Form
            {
                Text = "About",
                Width = 440,
                Height = 180,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                Icon = LoadFormIcon("tray.png")
            };


            // The form's background colour is converted to an HTML colour so the embedded page can
            // paint the same shade.
            var formBackColorHtml = ColorTranslator.ToHtml(aboutForm.BackColor);

            var logoPictureBox = new System.Windows.Forms.PictureBox
            {
                Image = System.Drawing.Image.FromStream(imgStream),
                Location = new System.Drawing.Point(10, 10),
                SizeMode = PictureBoxSizeMode.AutoSize
            };

            aboutForm.Controls.Add(logoPictureBox);

            // Placed 10 pixels to the right of the auto-sized logo, so its left edge depends on
            // the logo image width.
            var aboutTextView = new System.Windows.Forms.WebBrowser
            {
                // text area background will be consistent with the form once rendered
                DocumentText =
                    $"<html>" +
                    $"<head>" +
                    $"<style>body {{ overflow: hidden; background-color: {formBackColorHtml}; margin: 0; border: 0; }}</style>" +
                    $"</head>" +
                    $"<body>{about}</body>" +
                    $"</html>",
                Location = new System.Drawing.Point(logoPictureBox.Right + 10, 10),
                Width = 350,
                Height = 150

            };

            aboutForm.Controls.Add(aboutTextView);
            // FormClosing runs however the dialog closes, so monitoring resumes for the title-bar
            // close too.
            aboutForm.FormClosing += (sender, e) => { Program.ResetMonitoring(); };
            // Blocks this UI call in a modal loop until the user closes the dialog.
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Pauses monitoring and asks for confirmation. Cancel closes through its DialogResult, and
        /// Yes closes the form and ends the message loop. Monitoring is resumed by FormClosing in
        /// both cases, before the application exits.
        /// </summary>
        private static void ShowExitWarningDialog()
        {
            Program.StopMonitoring();
            var warning = "<html><body style=\"font-family: serif; font-size: 14px\">" +
                          "<b>If you close MyE911, your location will no longer be sent to</b><br>" +
                          "<b>an emergency response center upon dialing 9-1-1.</b><br>" +
                          "<br>" +
                          "<b>You acknowledge it is your responsibility to communicate</b><br>" +
                          "<b>this information properly in the event you dial 9-1-1.</b><br>" +
                          "<br>" +
                          "<b>Additionally, there may be delays in connecting you to the</b><br>" +
                          "<b>emergency response center while the operator validates</b><br>" +
                          "<b>your location information.</b><br>" +
                          "<br>" +
                          "<br>" +
                          "<b>Are you sure you want to close MyE911?<b><br>" +
                          "<br>" +
                          "</body></html>";

            using var warningForm = new Form
            {
                Text = "WARNING!!!",
                Width = 475,
                Height = 320,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                Icon = LoadFormIcon("tray.png")
            };

            var formBackColorHtml = ColorTranslator.ToHtml(warningForm.BackColor);

            var logoPictureBox = new System.Windows.Forms.PictureBox
            {
                Image = System.Drawing.Image.FromStream(imgStream),
                Location = new System.Drawing.Point(10, 10),
                SizeMode = PictureBoxSizeMode.AutoSize
            };

            warningForm.Controls.Add(logoPictureBox);

            var warningTextView = new System.Windows.Forms.WebBrowser
            {
                DocumentText =
                    $"<html>" +
                    $"<head>" +
                    $"<style>body {{ overflow: hidden; background-color: {formBackColorHtml}; margin: 0; border: 0; }}</style>" +
                    $"</head>" +
                    $"<body>{warning}</body>" +
                    $"</html>",
                Location = new System.Drawing.Point(logoPictureBox.Right + 10, 10),
                Width = 450,
                Height = 220

            };

            warningForm.Controls.Add(warningTextView);

            // DialogResult.None keeps Yes from closing the form by itself, so its click handler
            // controls the order of closing, hiding the icon and exiting.
            Button yesBttn = new Button
            {
                Text = "Yes",
                Location = new System.Drawing.Point(145, 240),
                DialogResult = DialogResult.None,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            warningForm.Controls.Add(yesBttn);

            Button cancelBttn = new Button
            {
                Text = "Cancel",
                Location = new System.Drawing.Point(235, 240),
                DialogResult = DialogResult.Cancel,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            warningForm.Controls.Add(cancelBttn);

            // Under Mono, Application.Exit ends only the innermost loop, so the dialog closes
            // first. A tray icon still shown at exit lingers on Windows and, under Mono, throws
            // from its finalizer.
            yesBttn.Click += (sender, e) => { warningForm.Close(); trayIcon.Visible = false; Application.Exit(); };


            warningForm.FormClosing += (sender, e) => { Program.ResetMonitoring(); };
            warningForm.ShowDialog();
        }

        /// <summary>
        /// Monitoring is paused while the dialog is open. Save, Cancel, closing the window and the
        /// restart prompt each call ResetMonitoring to resume it.
        /// </summary>
        public static void ShowSettingsDialog()
        {
            Program.StopMonitoring();
            // Starts as the configured level string. The combo box handler below overwrites it
            // when the index is set from config or by the user.
            var selectedValue = ClientConfigs.CLIENT_CONFIGS.GetLoggingLevel();
            // Set by Save when the logging level changed. It is checked only after ShowDialog
            // returns, so the restart prompt appears once the settings form is gone.
            var showRestart = false;

            using Form settingsForm = new Form
            {
                Text = "Settings",
                Width = 400,
                Height = 375,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                Icon = LoadFormIcon("tray.png")
            };

            // Normal size mode draws the logo at its top-left within the default PictureBox size,
            // clipping what does not fit. The About and exit dialogs use AutoSize instead.
            PictureBox logoPictureBox = new PictureBox
            {
                Image = System.Drawing.Image.FromStream(imgStream),
                Location = new System.Drawing.Point(10, 10), // Adjust as needed
                SizeMode = PictureBoxSizeMode.Normal
            };

            settingsForm.Controls.Add(logoPictureBox);

            // Add labels and text fields


            var hostLabel = new Label
            {
                Text = "Host",
                Location = new System.Drawing.Point(110, 9),
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };
            settingsForm.Controls.Add(hostLabel);

            var hostTextBox = new TextBox
            {
                Location = new System.Drawing.Point(110, 30),
                Width = 250,
                TextAlign = HorizontalAlignment.Left
            };

            settingsForm.Controls.Add(hostTextBox);

            var monitorFrequencyLabel = new Label
            {
                Text = "Monitor Frequency (Seconds)",
                Location = new System.Drawing.Point(110, 69),
                AutoSize = true,
                Width = 200,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            settingsForm.Controls.Add(monitorFrequencyLabel);

            // MaxLength 6 limits typing but not the range. Save parses with Convert.ToInt16, so
            // "40000" overflows and is logged, and no freq change is sent.
            var monitorFrequencyTextBox = new TextBox
            {
                Location = new System.Drawing.Point(110, 90),
                MaxLength = 6,
                Width = 50,
                TextAlign = HorizontalAlignment.Left,
            };

            settingsForm.Controls.Add(monitorFrequencyTextBox);

            // Dropdown to select logging level
            var debugLabel = new Label
            {
                Text = "Log Configuration",
                Location = new System.Drawing.Point(110, 128),
                AutoSize = true,
                Width = 200,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            settingsForm.Controls.Add(debugLabel);

            var loggingLevelComboBox = new ComboBox
            {
                Location = new System.Drawing.Point(110, 149),
                Width = 200,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            loggingLevelComboBox.Items.Add("None");
            loggingLevelComboBox.Items.Add("Verbose");
            loggingLevelComboBox.Items.Add("Debug");
            loggingLevelComboBox.Items.Add("Information");
            loggingLevelComboBox.Items.Add("Warning");
            loggingLevelComboBox.Items.Add("Error");
            loggingLevelComboBox.Items.Add("Fatal");

            // Set before the SelectedIndexChanged handler is attached, so this assignment fires no
            // handler and leaves selectedValue unchanged.
            loggingLevelComboBox.SelectedIndex = 0;

            settingsForm.Controls.Add(loggingLevelComboBox);

            // Keeps selectedValue in step with the list. Save compares it to the configured level
            // without regard to letter case.
            loggingLevelComboBox.SelectedIndexChanged += (sender, e) =>
            {
                // Store the selected value
                selectedValue = loggingLevelComboBox.SelectedItem.ToString();
            };

            CheckBox lldpEnabledCheckBox = new CheckBox
            {
                Text = "Enable/Disable LLDP",
                Location = new System.Drawing.Point(110, 189),
                AutoSize = false,
                Width = 200,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            // Add Label for LLDP Timeout
            var lldpTimeoutLabel = new Label
            {
                Text = "LLDP Timeout (Seconds)",
                Location = new System.Drawing.Point(110, 219),
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };


            // MaxLength 3 keeps typed timeouts within 0 to 999 when digits only, which fits the
            // Int16 parse on Save.
            var lldpTimeoutTextField = new TextBox
            {
                Location = new System.Drawing.Point(110, 240),
                MaxLength = 3,
                Width = 50,
                TextAlign = HorizontalAlignment.Left
            };

            settingsForm.Controls.Add(lldpEnabledCheckBox);
            settingsForm.Controls.Add(lldpTimeoutLabel);
            settingsForm.Controls.Add(lldpTimeoutTextField);

            // Buttons for Save and Cancel

            var saveButton = new Button
            {
                Text = "Save",
                Location = new System.Drawing.Point(120, 290),
                DialogResult = DialogResult.OK,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            settingsForm.Controls.Add(saveButton);

            var cancelButton = new Button
            {
                Text = "Cancel",
                Location = new System.Drawing.Point(210, 290),
                DialogResult = DialogResult.Cancel,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
            };

            settingsForm.Controls.Add(cancelButton);

            // Load saved values from config file
            hostTextBox.Text = ClientConfigs.URL_PATHS.GetCirrusDefaultUrl();
            // Load saved values before the handlers that compare against config run, so an
            // untouched Save finds no differences.
            monitorFrequencyTextBox.Text = ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency().ToString();

            
            // Setting SelectedIndex here fires the SelectedIndexChanged handler above, so
            // selectedValue starts as the configured level in the list's capitalisation. If the
            // config is "none" or unknown, the index stays 0, no event fires, and selectedValue
            // keeps the configured value.
            switch (ClientConfigs.CLIENT_CONFIGS.GetLoggingLevel().ToLower())
            {
                // Each case maps the lower-cased configured level to its index in the list order
                // built above, from None (0) to Fatal (6).
                case "none":
                    loggingLevelComboBox.SelectedIndex = 0;
                    break;
                case "verbose":
                    loggingLevelComboBox.SelectedIndex = 1;
                    break;
                case "debug":
                    loggingLevelComboBox.SelectedIndex = 2;
                    break;
                case "information":
                    loggingLevelComboBox.SelectedIndex = 3;
                    break;
                case "warning":
                    loggingLevelComboBox.SelectedIndex = 4;
                    break;
                case "error":
                    loggingLevelComboBox.SelectedIndex = 5;
                    break;
                case "fatal":
                    loggingLevelComboBox.SelectedIndex = 6;
                    break;
                default:
                    loggingLevelComboBox.SelectedIndex = 0;
                    break;
            };

            lldpEnabledCheckBox.Checked = ClientConfigs.LLDP_CONFIGS.IsLldpEnabled();
            // A disabled listener shows a timeout of "0" rather than the stored value.
            lldpTimeoutTextField.Text = lldpEnabledCheckBox.Checked ? ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout().ToString() : "0";

            // Toggling the box refills the timeout: the configured value when checked, "0" when
            // unchecked. Any typed value is discarded.
            lldpEnabledCheckBox.Click += (object? sender, EventArgs e) =>
            {
                lldpTimeoutTextField.Text = lldpEnabledCheckBox.Checked ? ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout().ToString() : "0";
            };

            // Handle Cancel button click
            cancelButton.Click += (sender, e) =>
            {
                // A blank host only raises a balloon. The form still closes through the Cancel
                // button's DialogResult, and FormClosing then calls ResetMonitoring again.
                if (String.IsNullOrEmpty(hostTextBox.Text))
                {
                    ShowMessage("MyE911: Oops :(", "I wasn't able to connect.", ToolTipIcon.Error);
                }
                Program.ResetMonitoring();
            };

            // Handle Save button click
            saveButton.Click += (sender, e) =>
            {
                // Monitoring resumes before the new values are saved, and FormClosing calls
                // ResetMonitoring once more when the form closes.
                Program.ResetMonitoring();
                // Collects only the changed settings, under the keys api, lldp-timeout, lldp,
                // logging and freq. Each setting is parsed in its own try, so one bad field does
                // not drop the others.
                Dictionary<string, string> updatedParams = new Dictionary<string, string>();
                string newCirrusUrl = hostTextBox.Text;
                string monitorFrequency = monitorFrequencyTextBox.Text;

                try
                {
                    // The typed host is checked and then given an http prefix by the config
                    // helpers. If either throws, the catch below logs it and api is left out.
                    string newHost = ClientConfigs.FixHttpPrefix(ClientConfigs.HostSanityCheck(newCirrusUrl));

                    // Only a different host clears the stored JWT and makes sure Open and Snooze
                    // are in the menu.
                    if (!StringUtils.Equals(newHost, ClientConfigs.URL_PATHS.GetCirrusDefaultUrl()))
                    {
                        log.Information("New API " + newHost);
                        updatedParams["api"] = newHost;
                        Authorization.RsJwt.ClearJwt();
                        SetStandardMenu();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Unable to update client api setting, error message: " + ex.Message);
                }

                try
                {
                    // A non-empty field is parsed as a short. For example, "abc" throws
                    // FormatException, the catch logs it, and neither LLDP key is added, even if
                    // the checkbox changed.
                    if (!string.IsNullOrEmpty(lldpTimeoutTextField.Text))
                    {
                        short lldpTimeout = Convert.ToInt16(lldpTimeoutTextField.Text);
                        bool enabled = lldpEnabledCheckBox.Checked;
                        if (lldpTimeout != ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout())
                        {
                            updatedParams["lldp-timeout"] = lldpTimeoutTextField.Text;
                        }
                        if (ClientConfigs.LLDP_CONFIGS.IsLldpEnabled() != enabled)
                        {
                            updatedParams["lldp"] = (enabled ? "true" : "false");
                        }
                    }
                    else
                    {
                        int lldpTimeout = 0;
                        bool enabled = lldpEnabledCheckBox.Checked;
                        if (lldpTimeout != ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout())
                        {
                            updatedParams["lldp-timeout"] = lldpTimeout.ToString();
                        }
                        if (ClientConfigs.LLDP_CONFIGS.IsLldpEnabled() != enabled)
                        {
                            updatedParams["lldp"] = (enabled ? "true" : "false");
                        }
                    }

                }
                catch (Exception)
                {
                    log.Error("Unable to set LLDP timeout to: " + lldpTimeoutTextField.Text);
                }

                try
                {
                    // Letter case is ignored, as it is where the level is read.
                    if (!string.Equals(ClientConfigs.CLIENT_CONFIGS.GetLoggingLevel(), selectedValue, StringComparison.OrdinalIgnoreCase))
                    {
                        updatedParams["logging"] = selectedValue;
                    }
                }
                catch (Exception)
                {
                    log.Error("Unable to set debug logging to: " + selectedValue);
                }

                try
                {
                    // Compared as numbers, so "030" against a configured 30 is no change. An empty
                    // or non-numeric entry throws, is logged, and leaves freq out.
                    var newMonitorFrequency = Convert.ToInt16(monitorFrequency);
                    if (newMonitorFrequency != ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency())
                    {
                        updatedParams["freq"] = monitorFrequency;
                    }
                }
                catch (Exception)
                {
                    log.Error("Unable to set monitor frequency to: " + monitorFrequency);
                }

                log.Information($"Params to update: {updatedParams}");

                // Nothing is written and no discovery runs when every field matches config.
                if (updatedParams.Count > 0)
                {
                    // Only a logging-level change asks for a restart. The other keys are just
                    // passed to UpdateParams together with it.
                    if(!string.Equals(ClientConfigs.CLIENT_CONFIGS.GetLoggingLevel(), selectedValue, StringComparison.OrdinalIgnoreCase))
                    {
                        log.Information("Client has updated logging to: " + selectedValue);
                        showRestart = true;
                    }
                    ClientConfigs.UpdateParams(updatedParams);
                    // Discovery runs after the new values are stored, so it sees the updated
                    // settings.
                    Program.TriggerNetDisco();
                }

                if (String.IsNullOrEmpty(hostTextBox.Text))
                {
                    ShowMessage("MyE911: Oops :(", "I am unable to connect without a specified or valid host.", ToolTipIcon.Error);
                }
                // Setting DialogResult and calling Close ends ShowDialog, so execution continues
                // at the showRestart check.
                settingsForm.DialogResult = DialogResult.OK;
                settingsForm.Close();
            };

            settingsForm.FormClosing += (sender, e) => { Program.ResetMonitoring(); };
            settingsForm.ShowDialog();
            if (showRestart)
            {
                // Closing the logger writes out buffered entries before the prompt, because OK
                // ends the process at once through Environment.Exit.
                Log.CloseAndFlush();
                ShowRestartPopup();
            }
            
        }

        /// <summary>
        /// Pauses monitoring around the prompt. OK ends the process with exit code 0, and Cancel
        /// resumes monitoring and returns.
        /// </summary>
        private static void ShowRestartPopup()
        {
            Program.StopMonitoring();
            DialogResult result = MessageBox.Show(
                "You must restart the application for the changes to take effect.",
                "Restart Required",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            if (result == DialogResult.OK)
            {
                // Application must restart.
                Environment.Exit(0);
            }
            Program.ResetMonitoring();
        }

        /// <summary>
        /// Builds the dialog only when none is open. Send checks the email, stores the host as api
        /// and registers. The same form then switches to code entry, reusing the email box for the
        /// code. Verify submits the code with the stored email, and Retry switches the form back.
        /// </summary>
        public static void OpenRegistrationDialog()
        {
            if (TrayIconManager.registrationForm == null || TrayIconManager.registrationForm.IsDisposed)
            {
                Program.StopMonitoring();

                using var form = new Form
                {
                    Text = "Device registration",
                    Width = 400,
                    Height = 210,
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    Icon = LoadFormIcon("tray.png")
                };

                // Writes the form into the static field and into a local of the same name. The
                // handlers below use the local, and the using declaration disposes the form after
                // ShowDialog, so the next call builds a new one.
                var registrationForm = TrayIconManager.registrationForm = form;

                var logoPictureBox = new System.Windows.Forms.PictureBox
                {
                    Image = System.Drawing.Image.FromStream(imgStream),
                    Location = new System.Drawing.Point(10, 10), // Adjust as needed
                    SizeMode = PictureBoxSizeMode.Normal
                };

                registrationForm.Controls.Add(logoPictureBox);

                // Add labels and text fields
                var emailLabel = new Label
                {
                    Text = "Email",
                    Location = new System.Drawing.Point(110, 9),
                    AutoSize = true,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };

                registrationForm.Controls.Add(emailLabel);

                var emailTextBox = new System.Windows.Forms.TextBox
                {
                    Location = new System.Drawing.Point(110, 30),
                    Width = 240,
                    TextAlign = HorizontalAlignment.Left
                };

                registrationForm.Controls.Add(emailTextBox);

                var hostLabel = new Label
                {
                    Text = "Host",
                    Location = new System.Drawing.Point(110, 60),
                    AutoSize = true,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };
                registrationForm.Controls.Add(hostLabel);

                var hostTextBox = new System.Windows.Forms.TextBox
                {
                    Text = ClientConfigs.URL_PATHS.GetCirrusDefaultUrl(),
                    Location = new System.Drawing.Point(110, 81),
                    Width = 240,
                    TextAlign = HorizontalAlignment.Left
                };
                registrationForm.Controls.Add(hostTextBox);

                // Shared by error messages and the "request sent" status. Its colour is set to red
                // only on some paths.
                var errorLabel = new Label
                {
                    Text = "",
                    Location = new System.Drawing.Point(110, 110),
                    AutoSize = true,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };

                registrationForm.Controls.Add(errorLabel);

                // Submit button
                var sendButton = new Button
                {
                    Text = "Send",
                    Location = new System.Drawing.Point(120, 129),
                    DialogResult = DialogResult.None,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };
                registrationForm.Controls.Add(sendButton);

                sendButton.Enabled = true;

                // Centring overrides the X of 120 given above and keeps only the Y.
                CenterButton(sendButton, registrationForm);


                // Verify button
                var verifyButton = new Button
                {
                    Text = "Verify",
                    Visible = false,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };

                registrationForm.Controls.Add(verifyButton);

                var retryButton = new Button
                {
                    Text = "Retry",
                    Visible = false,
                    Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold)
                };

                registrationForm.Controls.Add(retryButton);

                // Restores send mode. It re-adds the host controls that Send removed, refills the
                // stored email, hides Verify and Retry, and resets the height to 210.
                retryButton.Click += (sender, e) =>
                {
                    registrationSent = false;
                    emailLabel.Text = "Email";
                    emailTextBox.Text = userEmail;

                    sendButton.Visible = true;
                    verifyButton.Visible = false;
                    retryButton.Visible = false;

                    registrationForm.Controls.Add(hostLabel);
                    registrationForm.Controls.Add(hostTextBox);

                    errorLabel.Text = "";

                    registrationForm.Height = 210;
                };

                registrationForm.FormClosing += (sender, e) => { Program.ResetMonitoring(); };

                // Send handler. It validates in order: email, then host, then the registration
                // call. It stops at the first failure, leaving the dialog in send mode with a
                // message.
                sendButton.Click += async (sender, e) =>
                {
                    // Borders reset to FixedSingle on every attempt. Fixed3D then marks the field
                    // that failed.
                    emailTextBox.BorderStyle = BorderStyle.FixedSingle;
                    hostTextBox.BorderStyle = BorderStyle.FixedSingle;
                    var email = emailTextBox.Text;

                    if (!IsValidEmail(email))
                    {
                        emailTextBox.BorderStyle = BorderStyle.Fixed3D;
                        errorLabel.ForeColor = System.Drawing.Color.Red;
                        errorLabel.Text = "Please enter a valid email address";
                        return;
                    }

                    try
                    {
                        // The host is written to config before Register is called, even if
                        // registration then fails.
                        var newHost = ClientConfigs.FixHttpPrefix(ClientConfigs.HostSanityCheck(hostTextBox.Text));
                        log.Information("Cirrus host updated to " + newHost);
                        ClientConfigs.UpdateParams(new Dictionary<string, string>() { { "api", newHost } });
                    }
                    catch (Exception ex)
                    {
                        log.Error("Unable to update client API setting, error message " + ex.Message);
                        hostTextBox.BorderStyle = BorderStyle.Fixed3D;
                        errorLabel.ForeColor = System.Drawing.Color.Red;
                        errorLabel.Text = "Bad URL address";
                        return;
                    }

                    try
                    {
                        AuthService.Instance.Register(email);
                        // Disabled after a successful call and re-enabled at the end of the
                        // handler, once the form has switched to code mode.
                        sendButton.Enabled = false;
                    }
                    catch (Exception err)
                    {
                        sendButton.Enabled = true;
                        log.Error($"Failed to send registration request, Error: {err}");
                        errorLabel.Text = "Registration error";
                        TrayIconManager.ShowMessage("MyE911: \r\nRegistration failed :(", "Please try again or talk to your System Admin", ToolTipIcon.Error);
                        return;
                    }

                    // Kept for Verify, which sends it with the code, and for Retry, which puts it
                    // back in the box.
                    userEmail = email;

                    // The host controls leave the form in code mode, and Retry adds them back.
                    registrationForm.Controls.Remove(hostLabel);
                    registrationForm.Controls.Remove(hostTextBox);

                    // From here on the email box holds the verification code and shows it centred.
                    emailTextBox.Text = "";
                    emailTextBox.TextAlign = HorizontalAlignment.Center;
                    emailLabel.Text = VERIFICATION_CODE_LABEL;

                    sendButton.Visible = false;
                    verifyButton.Visible = true;
                    retryButton.Visible = true;

                    verifyButton.Location = new System.Drawing.Point(120, 100);
                    retryButton.Location = new System.Drawing.Point(210, 100);
                    errorLabel.Text = "Registration request sent";
                    errorLabel.Location = new System.Drawing.Point(110, 57);

                    registrationForm.Height = 180;

                    registrationSent = true;
                    sendButton.Enabled = true;
                };

                // Verify handler. An empty box is rejected without a call. On success it adds the
                // standard menu, shows a balloon, resumes monitoring and closes the form. On
                // failure the form stays open so the code can be entered again.
                verifyButton.Click += async (sender, e) =>
                {
                    var verificationCode = emailTextBox.Text;

                    if (string.IsNullOrEmpty(verificationCode))
                    {
                        errorLabel.Text = "Please enter valid code";
                        return;
                    }

                    // Leading and trailing whitespace is removed before the code is sent.
                    verificationCode = verificationCode.Trim();

                    try
                    {
                        AuthService.Instance.VerifyRegistration(verificationCode, userEmail);
                        log.Information("Device successfully verified");
                        SetStandardMenu();
                        TrayIconManager.ShowMessage("MyE911: \nCongrats!!!", "Your device successfully activated", ToolTipIcon.Info);
                        Program.ResetMonitoring();
                    }
                    catch (Exception err)
                    {
                        log.Error($"Failed to verify device user, Error: {err}");
                        errorLabel.ForeColor = System.Drawing.Color.Red;
                        errorLabel.Text = "Verification failed";
                        TrayIconManager.ShowMessage("MyE911: \r\nVerification failed :(", "Please try again or talk to your System Admin", ToolTipIcon.Error);
                        return;
                    }

                    // Reached only on success. FormClosing then calls ResetMonitoring again.
                    registrationForm.Close();
                };


                registrationForm.ShowDialog();
                registrationForm.Activate();
                registrationForm.TopMost = true;
            }
            else
            {
                // Raises the existing form instead of opening a second registration dialog.
                TrayIconManager.registrationForm.BringToFront();
            }
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Slider from 0 to 24 hours, with the button disabled at 0. When already snoozed, the
        /// slider and scale labels are removed and the end time is shown with a Cancel Snooze
        /// button. A click toggles the flag first, disposes the dialog, then starts or cancels the
        /// snooze.
        /// </summary>
        public static void ShowSnoozeDialog()
        {
            snoozeDialogIsOpen = true;
            var snoozeLabel = new System.Windows.Forms.Label();
            snoozeLabel.Font = new System.Drawing.Font(snoozeLabel.Font, System.Drawing.FontStyle.Bold);

            var snoozeSlider = new System.Windows.Forms.TrackBar
            {
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 24,
                Value = 0,
                TickFrequency = 1,
                LargeChange = 4,
                SmallChange = 1,
                Size = new System.Drawing.Size(200, 45) // Adjust size as needed
            };

            var snoozeButton = new System.Windows.Forms.Button() { BackColor = System.Drawing.Color.LightGray };
            snoozeButton.Font = new System.Drawing.Font(snoozeButton.Font, System.Drawing.FontStyle.Bold);

            var snoozeDialog = new Form
            {
                Text = " Snooze",
                Icon = LOGO_IMAGE_REG,
                Width = 400,
                Height = 210,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedSingle,
            };

            // Center the slider horizontally
            snoozeSlider.Location = new System.Drawing.Point((snoozeDialog.ClientSize.Width - snoozeSlider.Width) / 2, 50);

            // Add labels under the slider
            var label0 = new System.Windows.Forms.Label { Text = "0", AutoSize = true };
            // Scale labels every 4 hours, matching LargeChange 4. They are positioned only after
            // the form is shown, once their AutoSize widths are known.
            var label4 = new System.Windows.Forms.Label { Text = "4", AutoSize = true };
            var label8 = new System.Windows.Forms.Label { Text = "8", AutoSize = true };
            var label12 = new System.Windows.Forms.Label { Text = "12", AutoSize = true };
            var label16 = new System.Windows.Forms.Label { Text = "16", AutoSize = true };
            var label20 = new System.Windows.Forms.Label { Text = "20", AutoSize = true };
            var label24 = new System.Windows.Forms.Label { Text = "24", AutoSize = true };

            // Add controls to the dialog
            snoozeDialog.Controls.Add(snoozeSlider);
            snoozeDialog.Controls.Add(label0);
            snoozeDialog.Controls.Add(label4);
            snoozeDialog.Controls.Add(label8);
            snoozeDialog.Controls.Add(label12);
            snoozeDialog.Controls.Add(label16);
            snoozeDialog.Controls.Add(label20);
            snoozeDialog.Controls.Add(label24);
            snoozeDialog.Controls.Add(snoozeLabel);
            snoozeDialog.Controls.Add(snoozeButton);

            var logoPictureBox = new PictureBox
            {
                Image = System.Drawing.Image.FromStream(imgStream),
                Location = new System.Drawing.Point(10, 10),
                SizeMode = PictureBoxSizeMode.Normal
            };

            snoozeDialog.Controls.Add(logoPictureBox);

            // Set positions using the new dimensions
            snoozeLabel.SetBounds(90, 20, 110, 25);
            CenterLabel(snoozeLabel, snoozeDialog);

            snoozeButton.SetBounds(110, 120, 100, 30);
            CenterButton(snoozeButton, snoozeDialog);

            // Add ValueChanged event to the slider
            snoozeSlider.ValueChanged += (sender, e) =>
            {
                snoozeLabel.Text = $"Snooze for {snoozeSlider.Value} hrs";
                snoozeButton.Enabled = snoozeSlider.Value != 0;
            };

            // Adjust positions after the form is shown
            snoozeDialog.Shown += (sender, e) =>
            {
                // Ensure labels are directly under the slider
                label0.Location = new System.Drawing.Point(snoozeSlider.Left + 8, snoozeSlider.Bottom);
                // Each label sits at the fraction of the slider width for its hour, shifted left
                // by half its own width to centre it, plus small pixel offsets. For example, with
                // slider left L, width 200 and label width w, label12 lands at L + 100 - w / 2.
                label4.Location = new System.Drawing.Point(snoozeSlider.Left + 4 + 5 + snoozeSlider.Width * 4 / 24 - label4.Width / 2, snoozeSlider.Bottom);
                label8.Location = new System.Drawing.Point(snoozeSlider.Left + 5 + snoozeSlider.Width * 8 / 24 - label8.Width / 2, snoozeSlider.Bottom);
                label12.Location = new System.Drawing.Point(snoozeSlider.Left + snoozeSlider.Width * 12 / 24 - label12.Width / 2, snoozeSlider.Bottom);
                label16.Location = new System.Drawing.Point(snoozeSlider.Left - 4 + snoozeSlider.Width * 16 / 24 - label16.Width / 2, snoozeSlider.Bottom);
                label20.Location = new System.Drawing.Point(snoozeSlider.Left - 8 + snoozeSlider.Width * 20 / 24 - label20.Width / 2, snoozeSlider.Bottom);
                label24.Location = new System.Drawing.Point(snoozeSlider.Left - 5 + snoozeSlider.Width * 24 / 24 - label24.Width, snoozeSlider.Bottom);
            };

            // While snoozed the dialog only offers cancelling. The hidden slider keeps value 0.
            if (snoozed)
            {
                snoozeDialog.Controls.Remove(label0);
                snoozeDialog.Controls.Remove(label4);
                snoozeDialog.Controls.Remove(label8);
                snoozeDialog.Controls.Remove(label12);
                snoozeDialog.Controls.Remove(label16);
                snoozeDialog.Controls.Remove(label20);
                snoozeDialog.Controls.Remove(label24);
                snoozeLabel.Width = 150;
                CenterLabel(snoozeLabel, snoozeDialog);
                // Shows the end as a clock time from GetSnoozedUntil, for example "5:05 PM".
                snoozeLabel.Text = "Snoozed Until: " + GetSnoozedUntil();
                snoozeButton.Text = "Cancel Snooze";
                snoozeSlider.Visible = false;
            }
            else
            {
                snoozeSlider.Visible = true;
                snoozeLabel.Text = "Snooze for " + snoozeSlider.Value.ToString() + " hrs";
                snoozeButton.Text = "Snooze";
                snoozeButton.Enabled = snoozeSlider.Value != 0;
            }

            snoozeButton.Click += (sender, e) =>
            {
                // The flag flips before either branch. SetSnooze then sets it true again through
                // SetSnoozed, and CancelSnooze sets it false again through StopSnoozing.
                snoozed = !snoozed;
                if (snoozed)
                {
                    snoozeDialog.Dispose();
                    // The end time must be set before SetSnooze, which reads it for the log line
                    // and the timer delay. For example, 3 hours chosen at 14:00 gives an end of
                    // 17:00 and a delay of about 10800 seconds.
                    SetSnoozedFor(snoozeSlider.Value);
                    SetSnooze();
                }
                else
                {
                    snoozeDialog.Dispose();
                    CancelSnooze();
                }
            };

            // Returns when the click handler disposes the form or the user closes it. The flag is
            // then cleared.
            snoozeDialog.ShowDialog();
            snoozeDialog.BringToFront();
            snoozeDialog.Dispose();
            snoozeDialogIsOpen = false;
        }

        /// <summary>
        /// Logs the remaining time and end, marks the client snoozed with the snoozed icon, and
        /// arms the timer for the remaining whole seconds.
        /// </summary>
        public static void SetSnooze()
        {
            log.Information("Snooze set for " + GetSnoozedFor() + " until " + GetSnoozedUntil());
            SetSnoozed(true);
            ScheduleUnSnooze(GetSnoozedPeriod());
        }

        /// <summary>
        /// Remaining time in whole seconds, with the fraction dropped. For example, 2:59:59.8 left
        /// gives 10799.
        /// </summary>
        public static long GetSnoozedPeriod()
        {
            var remainingTime = GetSnoozeDuration();
            return remainingTime.HasValue ? (long)remainingTime.Value.TotalSeconds : 0;
        }

        /// <summary>
        /// Disposes any earlier timer so only one end is pending. The new timer fires once, because
        /// its period is infinite, and calls StopSnoozing on a thread-pool thread.
        /// </summary>
        public static void ScheduleUnSnooze(long unSnoozeDelay)
        {
            log.Information("Starting to snooze");
            snoozeScheduler?.Dispose(); // Dispose of the existing snooze scheduler if it's not null
            snoozeScheduler = new System.Threading.Timer(StopSnoozing, null, TimeSpan.FromSeconds(unSnoozeDelay), System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Clears the flag, restores the regular icon and tooltip through the UI context, and
        /// starts a network discovery. It is called by the timer and by CancelSnooze.
        /// </summary>
        public static void StopSnoozing(object? state)
        {
            snoozed = false;
            SetSnoozed(false);
            Program.TriggerNetDisco();
        }

        /// <summary>
        /// Runs the end-of-snooze actions at once, then disposes the timer so it cannot run them a
        /// second time later.
        /// </summary>
        public static void CancelSnooze()
        {
            log.Information("Canceling snooze");
            StopSnoozing(null); // Immediately execute the timer callback to cancel snooze
            snoozeScheduler?.Dispose();
        }

        /// <summary>
        /// Remaining time until snoozedUntil. It turns negative once the end has passed, and is
        /// hugely negative before any snooze has been set.
        /// </summary>
        public static TimeSpan? GetSnoozeDuration()
        {
            return snoozedUntil - DateTime.Now;
        }

        public static string? GetSnoozedFor()
        {
            var duration = GetSnoozeDuration();
            // Formats the remaining time as a clock reading from midnight. For example, 2 h 30 min
            // gives "02:30", and a 24-hour snooze read just after setting gives "23:59".
            return duration.HasValue ? DateTime.MinValue.Add(duration.Value).ToString("HH:mm") : null;
        }


        /// <summary>
        /// The parameter shares the field's name, so the field is written through the class name.
        /// The icon and tooltip change is posted to the UI thread, while the flag is set at once on
        /// the calling thread.
        /// </summary>
        public static void SetSnoozed(Boolean snoozed)
        {
            uiContext.Post(_ =>
            {
                trayIcon.Icon = snoozed ? LoadFormIcon(LOGO_IMAGE_SNOOZED) : LoadIcon();
                trayIcon.Text = snoozed ? MYE911_TOOLTIP_SNOOZED : MYE911_TOOLTIP;
            }, null);
            TrayIconManager.snoozed = snoozed;
        }

        /// <summary>
        /// Adds whole hours to the current local time. For example, 0 gives an end of now.
        /// </summary>
        public static void SetSnoozedFor(int snoozeFor)
        {
            TrayIconManager.snoozedUntil = DateTime.Now.AddHours(snoozeFor);
        }

        /// <summary>
        /// Uses a 12-hour clock with the culture's AM/PM designator. For example, 17:05 gives "5:05
        /// PM" under an English culture.
        /// </summary>
        public static string GetSnoozedUntil()
        {
            return snoozedUntil.ToString("h:mm tt");
        }

        /// <summary>
        /// Sets only the left edge. For example, a client width of 384 and a button width of 100
        /// give a left of 142.
        /// </summary>
        private static void CenterButton(System.Windows.Forms.Button button, Form form)
        {
            // Ensure the button is centered horizontally
            button.Left = (form.ClientSize.Width - button.Width) / 2;
        }

        /// <summary>
        /// Same horizontal centring for a label. It must run after the label width is final, as
        /// ShowSnoozeDialog does after setting the width to 150.
        /// </summary>
        private static void CenterLabel(System.Windows.Forms.Label label, Form form)
        {
            // Calculate the central X position
            label.Left = (form.ClientSize.Width - label.Width) / 2;
        }

        /// <summary>
        /// Opens the page only when the url is absolute http(s) and the client is not snoozed.
        /// Otherwise it logs an error and does nothing else.
        /// </summary>
        public static void OpenUIPage(String uiPage)
        {
            if (IsValidUrl(uiPage) && IsNotSnoozed())
            {
                OpenPage(uiPage);
            }
            else
            {
                log.Error("Invalid URL in OpenUIPage: " + uiPage);
            }
        }

        public static Boolean IsNotSnoozed()
        {
            return !IsSnoozed();
        }

        public static Boolean IsSnoozed()
        {
            return snoozed;
        }

        /// <summary>
        /// Checks the url again, then asks the shell to open it with the "open" verb and a normal
        /// window. Return values of 32 or less mean failure and are logged. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        public static void OpenPage(String uiPage)
        {
            try
            {
                if (IsValidUrl(uiPage))
                {
                    var isOpened = ShellExecute(IntPtr.Zero, "open", uiPage, null, null, 1)
                        .ToInt64();
                    if (isOpened <= 32)
                    {
                        log.Error("Error opening URL in OpenPage");
                    }
                    else
                    {
                        log.Debug("Url opened successfully.");
                    }
                }
                else
                {
                    log.Error("Invalid URL in OpenPage: " + uiPage);
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        public static Boolean IsValidUrl(String uiPage)
        {
            return Uri.TryCreate(uiPage, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// With no CharSet given, the strings are marshalled as ANSI text to the shell32 export.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr parentWindow, string openOperation, string urlToOpen,
            string additionalParameters, string workingDirectory, int displayWindow);

        /// <summary>
        /// Shows the loading icon, then gets an exchange token and opens the UI domain plus the
        /// built path. An unauthorised reply or a null token leads to one JWT refresh and one
        /// retry. If that fails too, a warning is shown and the registration dialog opens. Any
        /// other error shows the connect balloon. RegularIcon at the end undoes the ProcessingIcon
        /// call.
        /// </summary>
        public static void OpenAuthorizedUIPage(String uiPage)
        {
            ProcessingIcon();
            try
            {
                // A null exchange token is handled like an unauthorised reply, through the refresh
                // path below.
                var exCode = Authorization.AuthConnection.Instance.GetExchangeToken();
                if (exCode == null)
                {
                    throw new UnauthorizedServiceException("Refreshing token.");
                }

                // The joined domain and path are escaped with Uri.EscapeUriString, so the result
                // must still pass IsValidUrl inside OpenPage.
                OpenPage(Uri.EscapeUriString(ClientConfigs.URL_PATHS.GetCirrusMye911UiDomain() +
                                             ClientConfigs.URL_PATHS.BuildUrlWithParams(uiPage,
                                                 PropertiesService.Instance.GetToken().ToString(), exCode, VersionUpdateService.GetNewVersionStatus())));
            }
            catch (UnauthorizedServiceException)
            {
                log.Error($"Will try to refresh jwt access token otherwise open registration page instead.");
                try
                {
                    // Refreshes the JWT first, so that the second exchange-token request can
                    // succeed.
                    AuthService.Instance.RefreshJwt();
                    var exCode = Authorization.AuthConnection.Instance.GetExchangeToken();
                    if (exCode == null)
                    {
                        throw new UnauthorizedServiceException("Refreshing token.");
                    }
                    OpenPage(Uri.EscapeUriString(ClientConfigs.URL_PATHS.GetCirrusMye911UiDomain() +
                                                 ClientConfigs.URL_PATHS.BuildUrlWithParams(uiPage,
                                                     PropertiesService.Instance.GetToken().ToString(), exCode, VersionUpdateService.GetNewVersionStatus())));
                }
                catch
                {
                    log.Error($"Unknown error at OpenAuthorizedUIPage()");
                    ShowMessage("MyE911: \nI can't get info about you.",
                        "Server said it doesn't know you?", ToolTipIcon.Warning);
                    // This path opens the registration dialog without the snooze check that
                    // OpenRegistrationDialogWithSnoozeCheck applies.
                    OpenRegistrationDialog();
                }
            }
            catch (Exception err)
            {
                log.Error($"Unable to open browser at desired url: {uiPage}, Error: {err}");
                ShowMessage("MyE911: Oops :(",
                    "I wasn't able to connect.", ToolTipIcon.Error);
            }
            RegularIcon();
        }

        /// <summary>
        /// Marks one more request in progress and swaps the tray icon to the loading image only for
        /// the first one. Each call must be matched by one RegularIcon call, or the loading icon
        /// stays. The list is used only as a counter; its values are never read. Icons are set on
        /// the UI thread, as the tray icon remakes and draws its bitmap on the thread that sets it.
        /// </summary>
        public static void ProcessingIcon()
        {
            if (processing.Count == 0)
            {
                // Posted, so the gif icon is built and set on the UI thread even when the caller
                // is a worker thread.
                uiContext.Post(_ => trayIcon.Icon = LoadFormIcon(LOGO_IMAGE_LOADING), null);
            }

            processing.Add(true);
        }

        /// <summary>
        /// Removes one pending entry and, when none remain, restores tray.png or the snoozed image
        /// depending on the snooze flag. For example, two ProcessingIcon calls followed by one
        /// RegularIcon keep the loading icon, and the second RegularIcon restores it. A call at
        /// count 0 only reposts the resting icon.
        /// </summary>
        public static void RegularIcon()
        {
            var req = processing.Count;
            if (req > 0)
            {
                processing.RemoveAt(0);
            }

            req = processing.Count;
            if (req == 0)
            {
                if (!IsSnoozed())
                {
                    uiContext.Post(_ => trayIcon.Icon = LoadFormIcon("tray.png"), null);
                }
                else
                {
                    uiContext.Post(_ => trayIcon.Icon = LoadFormIcon(LOGO_IMAGE_SNOOZED), null);
                }
            }
        }

    }
}
