/*
 * Main takes the workstation and user names from the settings and calls Start, which fills the
 * GlobalPM session. The main window opens only when Start returns null. Start proceeds in order:
 * it connects, then looks up the workstation and employee and stops if either is missing, then
 * fills in the company, inventory group and settings. After that it sets the session flags,
 * permissions, persistence order and RPC handler, loads the carts and checks for updates.
 */
using DevExpress.XtraEditors;
using EntityServices;
using IdeaBlade.Persistence;
using RT2_5.Models;
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RT_WebModule
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            string error = Start(ConfigurationManager.AppSettings["WorkstationName"], ConfigurationManager.AppSettings["UserName"]);
            if (error != null)
            {
                // An empty string means the user gave up connecting, so the program ends without a
                // message.
                if (error.Length > 0) XtraMessageBox.Show(error, "Log In", MessageBoxButtons.OK);
                return;
            }
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Connects, logs in and sets the session up. Returns null when the program can go on, an
        /// empty string when the user gave up connecting, else the message that ends it.
        /// </summary>
        internal static string Start(string workstationName, string userName)
        {
            GlobalPM session = GlobalPM.Instance;
            // The manager must be on the session before IsConnectedWithRetry, which is called on
            // the session.
            session.PersistenceManager = new PersistenceManager("default");
            if (!session.IsConnectedWithRetry())
            {
                return string.Empty;
            }
            PersistenceManager pm = session.PersistenceManager;
            QueryStrategy strategy = session.GetQueryStrategy();
            // The first workstation with this name is used, and a missing one ends the start.
            session.Workstation = pm.GetEntities<Workstation>(strategy).FirstOrDefault(w => w.WorkstationName == workstationName);
            if (session.Workstation == null)
            {
                return $"The workstation '{workstationName}' is not set up.";
            }
            session.Employee = pm.GetEntities<Employee>(strategy).FirstOrDefault(e => e.UserName == userName);
            if (session.Employee == null)
            {
                return $"The user '{userName}' is not set up.";
            }
            // No filter is applied, so the first company returned is used.
            session.CompanyInfo = pm.GetEntities<CompanyInfo>(strategy).FirstOrDefault();
            // This depends on Workstation being set above.
            session.InvGroup = pm.GetEntities<InvGroup>(strategy).FirstOrDefault(g => g.InvGroupId == session.Workstation.InvGroupId);
            // Read after CompanyInfo is set, and matched on the session's CompanyCode.
            session.CompanySettings = pm.GetEntities<CompanySettings>(strategy).FirstOrDefault(c => c.CompanyCode == session.CompanyCode);
            session.IsLoggedIn = true;
            // bool.Parse throws when the IsLAN setting is missing or not "true" or "false".
            session.IsLAN = bool.Parse(ConfigurationManager.AppSettings["IsLAN"]);
            // For example, a "de" culture gives true and "en-GB" gives false. MainForm reads this
            // flag to decide whether to load a language pack.
            session.UseNonEnglishLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "en";
            session.RetrieveEmployeePermissions();
            session.SetPersistenceOrder(LoggingService.Instance);
            session.SetupRpcCompletedHandler();
            // Uses the same manager and strategy as the lookups above and replaces any carts held
            // before.
            GlobalWM.Instance.LoadCarts(pm, strategy);
            // Updates are allowed only when a settings row was found and its AllowUpdates is true.
            session.CheckForUpdates(session.CompanySettings?.AllowUpdates == true, session.CompanyName, session.WorkstationName, session.Username,
                LoggingService.Instance, session.LoggingLevel);
            return null;
        }
    }
}
