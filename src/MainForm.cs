/*
 * Builds the main window with a title label and a list of API statistics. When the session uses a
 * non-English language, its texts come from the session's language pack. A timer runs every
 * SyncSeconds seconds. Each tick records the network state and query strategy on the GlobalPM
 * session, then starts the quantity and order calls and rebinds the statistics list. The state
 * fields are set before the calls start, so those calls see the current network state and
 * strategy.
 */
using EntityServices;
using RT2_5.Models.Unmapped;
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace RT_WebModule
{
    /// <summary>
    /// The main window: the API statistics, and the timer that runs the syncs.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private readonly Label _statsLabel = new Label { Name = "statsLabel", Text = "API Statistics", Dock = DockStyle.Top };
        /// <summary>
        /// DisplayMember reads the Display property of each statistics item.
        /// </summary>
        private readonly ListBox _statsList = new ListBox { Name = "statsList", Dock = DockStyle.Fill, DisplayMember = "Display" };
        private readonly Timer _syncTimer = new Timer();

        public MainForm()
        {
            Name = "MainForm";
            Text = "Web Module";
            Width = 520;
            Height = 300;
            // Docking is laid out from the last added control to the first. Adding the Fill list
            // before the Top label lets the label take the top strip first, and the list then
            // fills the rest.
            Controls.Add(_statsList);
            Controls.Add(_statsLabel);
            GlobalPM session = GlobalPM.Instance;
            // The pack is looked up by the form's Name, so "MainForm" must match the Form name in
            // the language file.
            RT2_5.Models.Unmapped.Form pack = session.UseNonEnglishLang ? session.GetLanguagePackForForm(CultureInfo.CurrentUICulture, Name, LoggingService.Instance) : null;
            foreach (FormLabel label in pack?.Labels ?? Enumerable.Empty<FormLabel>())
            {
                // A label named like the form sets the window title. Any other label is matched by
                // name against controls at any depth, such as statsLabel and statsList.
                if (label.Name == Name) Text = label.Text;
                foreach (Control control in Controls.Find(label.Name, true)) control.Text = label.Text;
            }
            _statsList.DataSource = session.GetApiStats();
            // For example, SyncSeconds 30 gives 30000 ms. A missing or non-numeric setting makes
            // int.Parse throw while the form is built.
            _syncTimer.Interval = int.Parse(ConfigurationManager.AppSettings["SyncSeconds"]) * 1000;
            _syncTimer.Tick += SyncTimer_Tick;
            _syncTimer.Start();
        }

        private void SyncTimer_Tick(object sender, EventArgs e)
        {
            GlobalPM session = GlobalPM.Instance;
            // No network interface gives OFFLINE. A cart API host that accepts a TCP connection
            // within two seconds gives ONLINE. Anything else gives LAN ONLY.
            session.NetworkState = !NetworkInterface.GetIsNetworkAvailable() ? "OFFLINE" : CartApiAnswers() ? "ONLINE" : "LAN ONLY";
            // The strategy is set before the calls below start.
            session.ActiveQueryStrategy = session.CheckQueryStrategy();
            session.LastQtyTick = DateTime.Now;
            session.StartRpcCall_Quantity();
            session.LastOrderTick = DateTime.Now;
            session.StartRpcCall_Orders();
            _statsList.DataSource = session.GetApiStats();
        }

        private static bool CartApiAnswers()
        {
            // With no port in the Api2CartUrl setting, Uri gives the scheme's default port, for
            // example 443 for https.
            Uri url = new Uri(ConfigurationManager.AppSettings["Api2CartUrl"]);
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    // Wait returns false when two seconds pass without a connection. A refused
                    // connection surfaces as an AggregateException. This Forms timer runs on the
                    // UI thread, which waits here.
                    return client.ConnectAsync(url.Host, url.Port).Wait(2000);
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
