/*
 * Holds the application's session state in one lazily created object: the IdeaBlade
 * PersistenceManager, the signed-in employee, workstation, company and inventory group, and values
 * derived from them. Its save helpers reconnect when needed, call SaveChanges, and on a save
 * exception log the failure, note whether the network dropped and reject pending changes. It also
 * checks for ClickOnce updates and records download progress through deployment events. Quantity
 * push requests are queued and sent in pages through asynchronous server calls tagged with Guids,
 * and the single InvokeServerMethodCompleted handler matches each Guid to mark requests processed,
 * save them and start the next page. SetupRpcCompletedHandler must run after PersistenceManager is
 * set and before any such call, or results are never received.
 */
using DevExpress.XtraEditors;
using EntityServices;
using EntityServices.Api2Cart_v1_1;
using EntityServices.DTO;
using EntityServices.ExTools;
using EntityServices.Interfaces;
using EntityServices.Services;
using EntityServices.Utilities;
using EntityServices.ViewModels;
using IdeaBlade.Persistence;
using RT2_5.Models;
using RT2_5.Models.Api2Cart_v1_1;
using RT2_5.Models.RpcClasses;
using RT2_5.Models.Unmapped;
using RT_WebModule.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Deployment.Application;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Windows.Forms;
using Form = RT2_5.Models.Unmapped.Form;

namespace RT_WebModule
{
    /// <summary>
    /// Sealed with a private constructor, so Instance is the only way to reach this state; members
    /// also go through Instance, which is this same object.
    /// </summary>
    public sealed class GlobalPM
    {
        /// <summary>
        /// Runs once, on the first read of Instance; StartUpTime and CurrencySymbol are fixed at
        /// that moment and cannot change later because both are get-only.
        /// </summary>
        private GlobalPM()
        {
            StartUpTime = DateTime.Now;
            CurrencySymbol = NumberFormatInfo.CurrentInfo.CurrencySymbol;
            Forms = new List<Form>();
            ProductVersion = GetProductVersion();
            EmployeePermissions = new List<string>();
        }

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses thread-safe initialization, so only one
        /// GlobalPM is constructed even if several threads read Instance first at the same time.
        /// </summary>
        private static readonly Lazy<GlobalPM> lazy = new Lazy<GlobalPM>(() => new GlobalPM());
        public static GlobalPM Instance { get { return lazy.Value; } }

        #region Properties

        public DateTime StartUpTime { get; }
        public string CurrencySymbol { get; }
        private ApplicationDeployment _appDeployment;
        /// <summary>
        /// _webPushRequests is the queue of grouped requests still waiting to be sent;
        /// _webPushCurrentPage holds the page sent by the call in flight, which the completion
        /// handler searches by Guid to find what succeeded.
        /// </summary>
        private List<a2cPushRequestData> _webPushRequests;
        private List<a2cPushRequestData> _webPushCurrentPage;
        private static Guid _inventoryGuid = Guid.NewGuid();
        /// <summary>
        /// Guids of calls still in flight. StartRpcCall_Quantity and StartRpcCall_Orders test Count
        /// == 0 to decide whether a new call may start.
        /// </summary>
        private List<Guid> _webPushGuids = new List<Guid>();
        private List<Guid> _webOrderGuids = new List<Guid>();
        /// <summary>
        /// Upper bound on grouped entries per PushQty call; with 23 queued entries
        /// RunRpcPage_Quantity sends pages of 10, 10 and 3.
        /// </summary>
        private int _webPushPageSize = 10;
        /// <summary>
        /// API calls reported back by server calls during this run; SetupRpcCompletedHandler resets
        /// it to zero.
        /// </summary>
        private int _apiCallsFromRPC = 0;
        public int WebEntitiesCreated = 0;
        public int WebEntitiesUpdated = 0;
        public DateTime? LastQtyTick = null;
        public DateTime? LastQtySync = null;
        private Stopwatch _qtySyncStart = null;
        /// <summary>
        /// Timing samples for quantity syncs, one per completed push page; the completion handler
        /// drops the oldest entry once there are more than 100.
        /// </summary>
        private List<WebQtySyncDataViewModel> _qtySyncData = null;
        public DateTime? LastOrderTick = null;
        public DateTime? LastOrderSync = null;

        public QueryStrategy ActiveQueryStrategy { get; set; } = QueryStrategy.Normal;

        /// <summary>
        /// Labels for every form are loaded at once for the requested language and cached in Forms.
        /// A later call with another language gets the cached labels unless getFresh is true. Names
        /// are compared with string.Equals, which is ordinal and case-sensitive, and null comes
        /// back when no form matches.
        /// </summary>
        internal Form GetLanguagePackForForm(CultureInfo lang, string formName, ILoggingService logger, bool getFresh = false)
        {
            // An empty list counts as not loaded. Forms starts empty, so the first call always
            // loads, and an empty result from LanguageService triggers another load on the next
            // call.
            if (Forms?.FirstOrDefault() == null || getFresh)
            {
                Forms = LanguageService.GetLanguageLabels(lang.Name, logger, ExCoreInfo);
            }
            return Forms.FirstOrDefault(i => i.Name.Equals(formName));
        }

        /// <summary>
        /// Set by ad_UpdateCompleted when the asynchronous download ends, whatever its outcome.
        /// </summary>
        public bool IsUpdateComplete = false;

        public List<Form> Forms { get; set; }

        public bool UseNonEnglishLang { get; set; } = false;

        public CompanySettings CompanySettings { get; internal set; }

        public CompanyLabel CompanyLabel { get; set; }

        public PersistenceManager PersistenceManager { get; set; }

        public Employee Employee { get; internal set; }

        public Workstation Workstation { get; internal set; }

        public CompanyInfo CompanyInfo { get; internal set; }

        public InvGroup InvGroup { get; internal set; }

        public string OperatingVersion { get; internal set; }

        public string CostFormatString
        {
            // Builds a currency format string from the company's cost precision: CostDecimalPlaces
            // 3 gives "C3", which shows 1.5 as a currency amount with three decimals. With
            // CompanyInfo null the placeholder formats as empty, giving "C", which uses the
            // culture's default number of decimals.
            get { return String.Format("C{0}", CompanyInfo?.CostDecimalPlaces); }
        }

        public bool IsLoggedIn { get; internal set; }

        public bool IsConnected()
        {
            return PmUtilities.IsConnected(PersistenceManager, LoggingService.Instance, ExCoreInfo);
        }

        /// <summary>
        /// Blocks in a loop, showing a Yes/No prompt after each failed check. It returns true as
        /// soon as a check succeeds and false only when the user answers No, so it can keep asking
        /// indefinitely while the server stays down.
        /// </summary>
        public bool IsConnectedWithRetry()
        {
            while (true)
            {
                if (!IsConnected())
                {
                    string msg = "Could not connect to the database. Do you want to retry?";
                    if (XtraMessageBox.Show(msg, "Retry?", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the log text when already connected or when the reconnect attempt does not
        /// throw, and null only when Connect throws. A reconnect that does not throw is not checked
        /// again.
        /// </summary>
        public string CheckIsConnected()
        {
            string log = "Checking PM Connection";
            if (!Instance.ConnectedToPM())
            {
                log += Environment.NewLine + "Server not connected.";
                try
                {
                    log += Environment.NewLine + "Attempting to reconnect.";
                    Instance.PersistenceManager.Connect();
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
                    return null;
                }
            }
            return log;
        }

        public bool AllowWOM { get; internal set; }

        /// <summary>
        /// These accessors fall back to 0 or an empty string while CompanyInfo, InvGroup,
        /// Workstation or Employee is null, so callers can read them without null checks.
        /// </summary>
        public long CompanyCode
        {
            get { return CompanyInfo?.CompanyCode ?? 0; }
        }

        public string CompanyName
        {
            get { return CompanyInfo?.CompanyName ?? string.Empty; }
        }

        public long InvGroupId
        {
            get { return InvGroup?.InvGroupId ?? 0; }
        }

        public string InvGroupName
        {
            get { return InvGroup?.DisplayName ?? string.Empty; }
        }

        public string WorkstationName
        {
            get { return Workstation?.WorkstationName ?? string.Empty; }
        }

        public string Username
        {
            get { return Employee?.UserName ?? string.Empty; }
        }

        public string UserLayoutsDirectory { get; internal set; }

        public bool UserIsInactive { get; set; }

        public string NetworkState { get; internal set; }

        /// <summary>
        /// Returns the stored strategy without testing anything; CheckQueryStrategy computes a new
        /// one but never stores it, so callers must assign ActiveQueryStrategy themselves.
        /// </summary>
        internal QueryStrategy GetQueryStrategy()
        {
            return Instance.ActiveQueryStrategy;
        }

        /// <summary>
        /// Returns Normal when there is no PersistenceManager, when any exception is thrown, or
        /// when NetworkIsOk is false. It returns DataSourceThenCache only when NetworkIsOk is true.
        /// If the data source key is not Ok it tries to reconnect, but does not check again before
        /// deciding.
        /// </summary>
        public QueryStrategy CheckQueryStrategy()
        {
            try
            {
                if (Instance.PersistenceManager == null)
                {
                    return QueryStrategy.Normal;
                }
                bool dsConnected = Instance.PersistenceManager.CheckDataSourceKey("default") == DataSourceKeyStatus.Ok;
                if (!dsConnected) { Instance.PersistenceManager.Connect(); }
                return Instance.NetworkIsOk() ? QueryStrategy.DataSourceThenCache : QueryStrategy.Normal;
            }
            catch (PersistenceServerException ex)
            {
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
            }
            return QueryStrategy.Normal;
        }

        public bool IsLAN { get; set; }

        /// <summary>
        /// Maps NetworkState to a yes/no: "ONLINE" is true, "LAN ONLY" follows IsLAN, and
        /// "OFFLINE", null and any other text are false.
        /// </summary>
        public bool NetworkIsOk()
        {
            switch (Instance.NetworkState)
            {
                case "ONLINE": return true;
                case "LAN ONLY": return Instance.IsLAN;
                case "OFFLINE": return false;
                default: return false;
            }
        }

        /// <summary>
        /// A failed reconnect is only logged, and the save is still attempted. Instance.SaveChanges
        /// returns null when its own reconnect throws, so SaveResult can be null without any
        /// exception reaching this method. Only PersistenceManagerSaveException is caught here;
        /// other exception types reach the caller.
        /// </summary>
        public SaveResultWrapper SaveEntitiesSafely(ILoggingService logger, string loggingLevel)
        {
            logger.LogInfo("Entering SaveEntitiesSafely", loggingLevel);
            SaveResultWrapper srw = new SaveResultWrapper();
            if (!Instance.PersistenceManager.IsConnected)
            {
                try
                {
                    Instance.PersistenceManager.Connect();
                    logger.LogInfo("Persistence Manager is Connected", loggingLevel);
                }
                catch (PersistenceServerException ex)
                {
                    logger.LogInfo("Persistence Manager Connection Failed", loggingLevel);
                    logger.LogException(ex, Instance.ExCoreInfo, false);
                }
                catch (Exception ex)
                {
                    logger.LogInfo("Persistence Manager Connection Failed", loggingLevel);
                    logger.LogException(ex, Instance.ExCoreInfo, false);
                }
            }
            try
            {
                srw.SaveResult = Instance.SaveChanges();
            }
            catch (PersistenceManagerSaveException ex)
            {
                // ConnectionLostDurringSave is set only when the machine reports no network at the
                // moment the exception is caught. A failure while the network is up leaves it
                // false.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    srw.ConnectionLostDurringSave = true;
                }
                // This logging reads CompanyInfo, Workstation and Employee directly, so all three
                // must be set whenever a save can fail.
                logger.LogException(ex, loggingLevel,
                    Instance.CompanyInfo.CompanyName, Instance.Workstation.WorkstationName, Instance.Employee.UserName,
                    true, Instance.CompanyInfo.CompanyName + " HeadOffice 2.5 Exception",
                    "Exception:" + ex.Message + " \r\n StackTrace" + ex.StackTrace);
                // Rejects the manager's pending changes after logging, so edits that were not
                // saved are lost when a save fails.
                Instance.PersistenceManager.RejectChanges();
                logger.LogInfo("Save failed Rejecting changes, Exception: " + ex.Message + ".", loggingLevel);
            }
            return srw;
        }

        /// <summary>
        /// Saves only the given list rather than everything pending. Detached entities are attached
        /// first. The list is then reduced to one entity per primary key, then to Added or Modified
        /// entities, then to non-null entities that are not null entities, and that list is passed
        /// to SaveChanges. For example, A (Modified) listed twice plus B (Unchanged) leads to
        /// saving a single A.
        /// </summary>
        public SaveResultWrapper SaveEntitesSafely(EntityList<Entity> entites, ILoggingService logger, string loggingLevel)
        {
            logger.LogInfo("Entering SaveEntitiesSafely", loggingLevel);
            SaveResultWrapper srw = new SaveResultWrapper();
            if (!Instance.PersistenceManager.IsConnected)
            {
                try
                {
                    Instance.PersistenceManager.Connect();
                    logger.LogInfo("Persistence Manager is Connected", loggingLevel);
                }
                catch (PersistenceServerException ex)
                {
                    logger.LogInfo("Persistence Manager Connection Failed", loggingLevel);
                    logger.LogException(ex, Instance.ExCoreInfo, false);
                }
                catch (Exception ex)
                {
                    logger.LogInfo("Persistence Manager Connection Failed", loggingLevel);
                    logger.LogException(ex, Instance.ExCoreInfo, false);
                }
            }
            try
            {
                // Only detached entries are attached, and null items are skipped; entities already
                // in the manager are left as they are.
                foreach (Entity item in entites?.ToList()?.Where(i => i?.RowState == DataRowState.Detached))
                {
                    if (item != null) Instance.PersistenceManager.AddEntity(item);
                }
                logger.LogInfo($"PreSave Check, Saving: {entites.Count()} Entites", loggingLevel);
                List<PrimaryKey> pkList = entites.Select(s => s.PrimaryKey).ToList();
                string pkInfo = "Primarykeys:";
                foreach (PrimaryKey pk in pkList)
                {
                    pkInfo += $"{Environment.NewLine}{pk}";
                }
                // Entities sharing a primary key collapse to one, and the first in list order
                // wins, so duplicate references are not sent twice.
                List<Entity> groupedEntites = entites.GroupBy(g => g.PrimaryKey).Select(s => s.FirstOrDefault()).ToList();
                EntityList<Entity> entityList = new EntityList<Entity>();
                // Unchanged and Deleted entities are dropped here, so this method never sends
                // deletions.
                entityList.AddRange(groupedEntites.Where(w => w.RowState == DataRowState.Added || w.RowState == DataRowState.Modified).ToList());

                List<Entity> filteredSaveList = entityList.Where(w => w != null && !w.IsNullEntity).ToList();

                logger.LogInfo($"PreSave Check, Filtered Save List Count {filteredSaveList.Count}", loggingLevel);

                SaveResult saveResult = Instance.PersistenceManager.SaveChanges(filteredSaveList);
                logger.LogInfo($"PostSave Check, No Exception", loggingLevel);
                srw.SaveResult = saveResult;
                logger.LogInfo($"PostSave Check, SRW Updated", loggingLevel);
            }
            catch (PersistenceManagerSaveException ex)
            {
                // On failure, the original list is counted by runtime type and logged at trace
                // level, one line per type such as "SomeType: 3".
                Dictionary<Type, int> typeCounts = entites.GroupBy(g => g.GetType()).ToDictionary(x => x.Key, y => y.Count());
                string typeLog = "Type Counts in Save List:";
                foreach (KeyValuePair<Type, int> item in typeCounts)
                {
                    typeLog += $"{Environment.NewLine}{item.Key}: {item.Value}";
                }
                logger.LogTrace(typeLog, loggingLevel);
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    srw.ConnectionLostDurringSave = true;
                }
                logger.LogException(ex, loggingLevel,
                    Instance.CompanyInfo.CompanyName, Instance.Workstation.WorkstationName, Instance.Employee.UserName,
                    true, Instance.CompanyInfo.CompanyName + " HeadOffice 2.5 Exception",
                    "Exception:" + ex.Message + " \r\n StackTrace" + ex.StackTrace);
                Instance.PersistenceManager.RejectChanges();
                logger.LogInfo("Save failed Rejecting changes, Exception: " + ex.Message + ".", loggingLevel);
            }
            return srw;
        }

        /// <summary>
        /// False when no network interface is available or PersistenceManager is null, because a
        /// null result of the check does not equal Ok.
        /// </summary>
        public bool ConnectedToPM()
        {
            return NetworkInterface.GetIsNetworkAvailable() && Instance.PersistenceManager?.CheckDataSourceKey("default") == DataSourceKeyStatus.Ok;
        }

        public List<string> EmployeePermissions { get; set; }

        /// <summary>
        /// Replaces the whole permission list with the display names from the current employee's
        /// permission view. Employee must be set, and the query uses the stored
        /// ActiveQueryStrategy.
        /// </summary>
        public void RetrieveEmployeePermissions()
        {
            EntityList<viewEmployeePermissions> empPerms = EntityTools.GetEmployeePerms(Instance.PersistenceManager, Instance.GetQueryStrategy(), Instance.Employee.EmployeeId);
            EmployeePermissions = empPerms.Select(s => s.Display).ToList();
        }

        /// <summary>
        /// Only the argument is trimmed; stored names are compared exactly, case-sensitively, with
        /// List.Contains. A null argument throws.
        /// </summary>
        public bool EmployeeHasPermission(string permission)
        {
            return EmployeePermissions.Contains(permission.Trim());
        }

        public void LogCurrentPersistenceOrder(ILoggingService logger, string loggingLevel)
        {
            try
            {
                IList<Type> persistenceOrder = Instance.PersistenceManager.DefaultSaveOptions.PersistenceOrder;
                string log = "Current Persistence Order:";
                foreach (Type item in persistenceOrder)
                {
                    log += $"{Environment.NewLine}Type: {item}";
                }
                logger.LogTrace(log, loggingLevel);
            }
            catch (Exception ex)
            {
                logger.LogException(ex, Instance.ExCoreInfo, false);
            }
        }

        /// <summary>
        /// Besides logging, this assigns the default order to DefaultSaveOptions, replacing any
        /// order set earlier by SetPersistenceOrder.
        /// </summary>
        public void LogDefaultPersistenceOrder(ILoggingService logger, string loggingLevel)
        {
            try
            {
                IList<Type> persistenceOrder = Instance.PersistenceManager.DefaultSaveOptions.GetDefaultPersistenceOrder(Instance.PersistenceManager);
                Instance.PersistenceManager.DefaultSaveOptions.PersistenceOrder = persistenceOrder;
                string log = "Default Persistence Order:";
                foreach (Type item in persistenceOrder)
                {
                    log += $"{Environment.NewLine}Type: {item}";
                }
                logger.LogTrace(log, loggingLevel);
            }
            catch (Exception ex)
            {
                logger.LogException(ex, Instance.ExCoreInfo, false);
            }
        }

        /// <summary>
        /// If the sort fails, GetEntityRelationsTopoSort logs the error and returns an empty list,
        /// and that empty list is still assigned as the persistence order.
        /// </summary>
        public void SetPersistenceOrder(ILoggingService logger)
        {
            try
            {
                List<Type> stTypeOrder = GetEntityRelationsTopoSort(logger);
                Instance.PersistenceManager.DefaultSaveOptions.PersistenceOrder = stTypeOrder;
            }
            catch (Exception ex)
            {
                logger.LogException(ex, Instance.ExCoreInfo, false);
            }
        }

        public void LogEntityRelationsTopoSort(ILoggingService logger)
        {
            try
            {
                List<Type> typeList = GetEntityRelationsTopoSort(logger);
                string log = "Sorted Persistence Order:";
                foreach (Type item in typeList)
                {
                    log += $"{Environment.NewLine}Type: {item}";
                }
                logger.LogTrace(log, Instance.ExCoreInfo.LoggingLevel);
            }
            catch (Exception ex)
            {
                logger.LogException(ex, Instance.ExCoreInfo, false);
            }
        }

        /// <summary>
        /// Returns types ordered by their entity relations through EntityRelationsTopoSort, or an
        /// empty list when reading the relations or sorting throws.
        /// </summary>
        public List<Type> GetEntityRelationsTopoSort(ILoggingService logger)
        {
            List<Type> typeOrder = new List<Type>();
            try
            {
                //get EntityRelations from PM
                var relations = EntityRelation.GetEntityRelations();
                //perform a topological sort on the collection of EntityRelations
                typeOrder = EntityRelationsTopoSort.Sort(relations).ToList();
            }
            catch (Exception ex)
            {
                logger.LogException(ex, Instance.ExCoreInfo, false);
            }
            return typeOrder;
        }

        /// <summary>
        /// Returns true when an update was found, even if starting the download then threw a
        /// download or trust exception. Returns false when allowUpdate is false, the application is
        /// not network deployed, no update exists, or the check itself failed. The download runs
        /// asynchronously, and its end shows up later through IsUpdateComplete.
        /// </summary>
        public bool CheckForUpdates(bool allowUpdate, string companyName, string workstationName, string userName, ILoggingService logger, string loggingLevel)
        {
            logger.LogInfo("Starting Check For Updates", loggingLevel);
            if (allowUpdate)
            {
                logger.LogInfo("Checking For Updates", loggingLevel);
                UpdateCheckInfo info = null;
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    _appDeployment = ApplicationDeployment.CurrentDeployment;
                    try
                    {
                        // A trust record for the updated application's full name is created with
                        // an unrestricted permission set, marked trusted to run and persisted in
                        // the user's trust store, before the update check is made.
                        ApplicationIdentity imageAppIdentity = new ApplicationIdentity(_appDeployment.UpdatedApplicationFullName);
                        // Add the path to the fresh image to the trust manager
                        PermissionSet ps = new PermissionSet(PermissionState.Unrestricted);
                        ApplicationTrust appTrust = new ApplicationTrust(imageAppIdentity)
                        {
                            DefaultGrantSet = new PolicyStatement(ps),
                            IsApplicationTrustedToRun = true,
                            Persist = true
                        };
                        ApplicationSecurityManager.UserApplicationTrusts.Add(appTrust);
                        // Check for updates
                        info = _appDeployment.CheckForDetailedUpdate();
                        if (info.UpdateAvailable)
                        {
                            string updateFoundMessage = "Update Found. The update will be installed the next time the program is launched." +
                                $"{Environment.NewLine}Current Version: {_appDeployment.CurrentVersion}" +
                                $"{Environment.NewLine}Update Version: {info.AvailableVersion}";
                            logger.LogInfo(updateFoundMessage, loggingLevel);
                            try
                            {
                                logger.LogInfo("Downloading Update", loggingLevel);
                                // Both handlers are attached before UpdateAsync starts, so no
                                // progress or completion event is missed; ad_UpdateCompleted
                                // detaches them again.
                                _appDeployment.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(ad_UpdateProgressChanged);
                                _appDeployment.UpdateCompleted += new AsyncCompletedEventHandler(ad_UpdateCompleted);
                                // Both versions are kept on the object so other code can show them
                                // while the download runs.
                                Update_CurrentVersion = _appDeployment.CurrentVersion;
                                Update_UpdatedVersion = info.AvailableVersion;
                                _appDeployment.UpdateAsync();
                                return true;
                            }
                            catch (DeploymentDownloadException dde)
                            {
                                // The pending asynchronous update is cancelled and the outcome
                                // only logged; the method still reports true because an update was
                                // found.
                                _appDeployment.UpdateAsyncCancel();
                                string downloadError = "Cannot install the latest version of the application. " +
                                    "\n\nPlease check your network connection, or try again later. Error: " + dde.Message;
                                logger.LogInfo("ProgramUpdate - " + downloadError, loggingLevel);
                                return true;
                            }
                            catch (TrustNotGrantedException tnge)
                            {
                                _appDeployment.UpdateAsyncCancel();
                                string trustError = "User does not have permission to install this update. Error: " + tnge.Message;
                                logger.LogInfo("ProgramUpdate - " + trustError, loggingLevel);
                                return true;
                            }
                        }
                        else
                        {
                            logger.LogInfo("No Update Found.", loggingLevel);
                            return false;
                        }
                    }
                    catch (DeploymentDownloadException dde)
                    {
                        string cannotDownloadMsg = "The new version of the application cannot be downloaded at this time. " +
                            "\n\nPlease check your network connection, or try again later. Error: " + dde.Message;
                        logger.LogException(dde, loggingLevel, companyName, workstationName, userName,
                            false, "", "");
                        return false;
                    }
                    catch (InvalidDeploymentException ide)
                    {
                        string cannotCheckMsg = "Cannot check for a new version of the application. " +
                            "The ClickOnce deployment is corrupt. Please redeploy the application and try again. " +
                            "Error: " + ide.Message;
                        logger.LogException(ide, loggingLevel, companyName, workstationName, userName,
                            false, "", "");
                        return false;
                    }
                    catch (InvalidOperationException ioe)
                    {
                        string cannotUpdateMsg = "This application cannot be updated. It is likely not a ClickOnce application. Error: " + ioe.Message;
                        logger.LogException(ioe, loggingLevel, companyName, workstationName, userName,
                            false, "", "");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        string cannotUpdateUnexpected = "This application cannot be updated. Unexpected error found. Error Type: " + ex.GetType()?.ToString() + ". Error Message: " + ex.Message;
                        logger.LogException(ex, loggingLevel, companyName, workstationName, userName,
                            false, "", "");
                        return false;
                    }
                }
                else
                {
                    logger.LogInfo("Application is not Network Deployed. Cannot Update.", loggingLevel);
                    return false;
                }
            }
            else
            {
                logger.LogInfo("Company is not eligable for updates.", loggingLevel);
                return false;
            }
        }

        public int UpdatePercentageComplete { get; set; }
        public long UpdateBytesTotal { get; set; }
        public long UpdateBytesComplete { get; set; }

        public Version Update_CurrentVersion { get; set; }
        public Version Update_UpdatedVersion { get; set; }
        /// <summary>
        /// Copies the latest progress figures so other code can poll them; ProgressPercentage runs
        /// from 0 to 100.
        /// </summary>
        private void ad_UpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
        {
            UpdatePercentageComplete = e.ProgressPercentage;
            UpdateBytesTotal = e.BytesTotal;
            UpdateBytesComplete = e.BytesCompleted;
        }
        /// <summary>
        /// Sets IsUpdateComplete whether the update finished, was cancelled or failed, since
        /// e.Error and e.Cancelled are not examined. Removing with new delegate instances works
        /// because delegates compare equal when target and method match.
        /// </summary>
        private void ad_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            IsUpdateComplete = true;
            if (_appDeployment != null)
            {
                _appDeployment.UpdateProgressChanged -= new DeploymentProgressChangedEventHandler(ad_UpdateProgressChanged);
                _appDeployment.UpdateCompleted -= new AsyncCompletedEventHandler(ad_UpdateCompleted);
            }
        }

        public string ProductVersion { get; set; }

        /// <summary>
        /// A new ExCoreInfo is built on every read, so it is a snapshot of the current session
        /// objects, and changes to it do not flow back. Its LoggingLevel is the workstation's raw
        /// value and may be null, unlike the LoggingLevel property, which falls back to "TRACE".
        /// </summary>
        public ExCoreInfo ExCoreInfo
        {
            get
            {
                return new ExCoreInfo()
                {
                    Company = CompanyInfo,
                    InvGroup = InvGroup,
                    Workstation = Workstation,
                    Employee = Employee,
                    LoggingLevel = Workstation?.LoggingLevel,
                    ClickUpApiKey = string.Empty,
                    ClickUpListHO_Ex_List_Id = string.Empty,
                    ProgramName = "Head Office 2.5",
                    CostFormatString = CostFormatString,
                    ProductVersion = ProductVersion
                };
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Saves all pending changes. A save exception whose message points to a lost connection
        /// triggers a retry with one attempt fewer, so the default of 3 allows up to four saves in
        /// total, counting down 3, 2, 1, 0. Returns null when the reconnect throws, the exception's
        /// SaveResult when retries run out or the failure is not a connection failure, and
        /// exceptions of other types reach the caller.
        /// </summary>
        internal SaveResult SaveChanges(int attemptCount = 3)
        {
            SaveResult sr = null;
            string log = "Entering GlobalPM.Instance.SaveChanges()";
            try
            {
                // Reconnects only when ConnectedToPM reports no network or a data source key that
                // is not Ok.
                if (!Instance.ConnectedToPM())
                {
                    log += Environment.NewLine + "Server not connected.";
                    try
                    {
                        log += Environment.NewLine + "Attempting to reconnect.";
                        Instance.PersistenceManager.Connect();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
                        return null;
                    }
                }
                sr = Instance.PersistenceManager.SaveChanges();
                // The operation and any exception carried in the result are logged even when
                // SaveChanges did not throw.
                log += $"{Environment.NewLine}SaveResult.SaveOperation: {sr?.SaveOperation}";
                if (sr?.Exception != null)
                {
                    log += $"{Environment.NewLine}Exception: {sr.Exception}";
                }
                LoggingService.Instance.LogInfo(log, Instance.ExCoreInfo.LoggingLevel);
                return sr;
            }
            catch (PersistenceManagerSaveException ex)
            {
                sr = ex.SaveResult;
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo, true);
                if (IsConnectionException(ex) && attemptCount > 0)
                {
                    sr = SaveChanges(attemptCount - 1);
                }
            }
            return sr;
        }

        private string GetProductVersion()
        {
            string productVersion = string.Empty;
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
                productVersion = ad.CurrentVersion.ToString();

                string updateLocation = ad.UpdateLocation.OriginalString;
                if (updateLocation.Contains("-ALPHA")) productVersion += " ALPHA";
                if (updateLocation.Contains("-BETA")) productVersion += " BETA";
            }
            else
            {
                // AssemblyVersion does NOT NECESSARILY equal Current Deployment version. (It used to be this way)
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
                productVersion = fileVersion.ProductVersion;
            }
            return productVersion;
        }

        /// <summary>
        /// Treats a save failure as a connection failure only by a case-sensitive substring match
        /// on the exception message against two fixed phrases.
        /// </summary>
        private bool IsConnectionException(Exception ex)
        {
            string msg = ex.Message;
            if (msg.Contains("There was no endpoint listening at"))
            {
                return true;
            }
            else if (msg.Contains("The request was aborted"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Connects first when the manager exists but is disconnected. Returns false when
        /// PersistenceManager is null, because a null IsConnected does not equal false, so no
        /// connect is tried and the final check is false, and also on any exception.
        /// </summary>
        internal bool CheckDbConnectivity()
        {
            try
            {
                // Assumes only a valid connection request under the NTUser.config context can return a status of OK
                using (viewCheckServerConnectionService cscs = new viewCheckServerConnectionService())
                {
                    if (Instance.PersistenceManager?.IsConnected == false)
                    {
                        Instance.PersistenceManager.Connect();
                    }
                    return Instance.PersistenceManager?.CheckDataSourceKey("default") == DataSourceKeyStatus.Ok;
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
                return false;
            }
        }

        /// <summary>
        /// The CacheOnly query reads only what is already cached. Removing those quantity rows from
        /// the cache means a later query that reaches the data source has nothing cached to fall
        /// back on for them.
        /// </summary>
        public void RemoveQuantitiesFromCache()
        {
            try
            {
                EntityList<InvStoreQty> cacheQty = PersistenceManager.GetEntities<InvStoreQty>(QueryStrategy.CacheOnly);
                PersistenceManager.RemoveEntities(cacheQty);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
            }
        }

        /// <summary>
        /// Opens a checkpoint on the manager; RollbackCheckpoint below undoes cache changes made
        /// after it.
        /// </summary>
        public void BeginCheckpoint()
        {
            Instance.PersistenceManager.BeginCheckpoint();
        }

        public void RollbackCheckpoint()
        {
            // Does nothing when no checkpoint is open, so it can be called without tracking
            // whether BeginCheckpoint ran.
            if (Instance.PersistenceManager.IsCheckpointing)
            {
                Instance.PersistenceManager.RollbackCheckpoint();
            }
        }

        public string LoggingLevel
        {
            // Falls back to "TRACE" when there is no workstation or its level is blank or
            // whitespace.
            get { return string.IsNullOrWhiteSpace(Workstation?.LoggingLevel) ? "TRACE" : Workstation.LoggingLevel; }
        }

        #endregion Methods

        public int WebTotalApiCalls
        {
            // Adds the per-credential totals held by GlobalWM, the calls reported by server calls
            // in this run, and GlobalWM's carried-over count.
            get => GlobalWM.Instance.CartCreds.Sum(s => s.TotalApiCalls) + _apiCallsFromRPC + GlobalWM.Instance.CarryoverApiCalls;
        }

        /// <summary>
        /// Each call adds another subscription, so it should run once per PersistenceManager; it
        /// also zeroes the run counters shown by GetApiStats.
        /// </summary>
        public void SetupRpcCompletedHandler()
        {
            PersistenceManager.InvokeServerMethodCompleted += PersistenceManager_InvokeServerMethodCompleted;
            _apiCallsFromRPC = 0;
            WebEntitiesCreated = 0;
            WebEntitiesUpdated = 0;
        }

        /// <summary>
        /// Calls the server method synchronously and logs only whether it continued and how many
        /// entities it created; a non-null result is cast to a2cRpcResult.
        /// </summary>
        public void CreateQtyPushRequests(List<a2cQtyAdjustAmount> pushValues)
        {
            string log = "CreateQtyPushRequests Logging:";
            object result = Instance.PersistenceManager.InvokeServerMethod(new ServerRpcPersistenceDelegate(WebQtyPushRPC.CreatePushRequestRPC), pushValues);
            if (result != null)
            {
                a2cRpcResult results = (a2cRpcResult)result;
                log += $"{Environment.NewLine}IsContinue: {results.IsContinue}";
                log += $"{Environment.NewLine}EntitiesCreated: {results.EntitiesCreated}";
            }
            LoggingService.Instance.LogTrace("GlobalPM", log, LoggingLevel);
        }

        /// <summary>
        /// With no push call in flight, the queue is rebuilt from all unprocessed requests and the
        /// first page is sent. With a call in flight, newer requests are only appended to the queue
        /// and no page is started here; the completion handler starts the next page.
        /// </summary>
        public void StartRpcCall_Quantity()
        {
            if (_webPushGuids.Count == 0)
            {
                _webPushRequests = new List<a2cPushRequestData>();
                if (_qtySyncData == null) _qtySyncData = new List<WebQtySyncDataViewModel>();
                using (A2Cv1_1_PushRequestsService qService = new A2Cv1_1_PushRequestsService())
                {
                    A2Cv1_1_PushRequestsSearchDTO sDto = new A2Cv1_1_PushRequestsSearchDTO()
                    {
                        IsProcessed = false,
                        CartValid = true,
                        ProviderSelected = true
                    };
                    EntityList<RT2_5.Models.A2Cv1_1_PushRequests> pushRequests = qService.SearchBy(Instance.PersistenceManager, sDto, LoggingService.Instance, QueryStrategy.DataSourceThenCache, LoggingLevel);
                    // Sorting by CreateDate before GroupBy keeps groups in the order of their
                    // earliest request and members in date order. Two requests for the same
                    // product and group made at 9:00 and 9:05, both without a set quantity, become
                    // one entry.
                    var grpRequests = pushRequests?.OrderBy(o => o.CreateDate)
                        .GroupBy(g => new { g.ProductId, g.InvGroupId, g.SetQtyNotNull }).ToList();
                    foreach (var grp in grpRequests)
                    {
                        _webPushRequests.Add(new a2cPushRequestData(grp.ToList()));
                    }
                }
                RunRpcPage_Quantity();
            }
            else
            {
                if (_webPushRequests == null) _webPushRequests = new List<a2cPushRequestData>();
                if (_qtySyncData == null) _qtySyncData = new List<WebQtySyncDataViewModel>();
                using (A2Cv1_1_PushRequestsService qService = new A2Cv1_1_PushRequestsService())
                {
                    // Only requests created at or after the newest one already queued are fetched,
                    // with the date clamped up to DateUtility.MinCompareDate. Because the bound is
                    // inclusive, requests already in the queue or on the page in flight can be
                    // fetched again, so those are left out.
                    DateTime? minDate = _webPushRequests.Max(m => m.MaxCreateDate);
                    if (minDate < DateUtility.MinCompareDate) minDate = DateUtility.MinCompareDate;
                    A2Cv1_1_PushRequestsSearchDTO sDto = new A2Cv1_1_PushRequestsSearchDTO()
                    {
                        IsProcessed = false,
                        CartValid = true,
                        ProviderSelected = true,
                        MinCreateDate = minDate
                    };
                    EntityList<RT2_5.Models.A2Cv1_1_PushRequests> pushRequests = qService.SearchBy(Instance.PersistenceManager, sDto, LoggingService.Instance, QueryStrategy.DataSourceThenCache, LoggingLevel);
                    List<RT2_5.Models.A2Cv1_1_PushRequests> queued = _webPushRequests.Concat(_webPushCurrentPage).SelectMany(s => s.PushRequests).ToList();
                    var grpRequests = pushRequests?.Except(queued).OrderBy(o => o.CreateDate)
                        .GroupBy(g => new { g.ProductId, g.InvGroupId, g.SetQtyNotNull }).ToList();
                    // Each new group becomes a new queue entry unless the merge check below finds
                    // an entry it can join.
                    foreach (var grp in grpRequests)
                    {
                        RT2_5.Models.A2Cv1_1_PushRequests firstItem = grp.FirstOrDefault();
                        List<RT2_5.Models.A2Cv1_1_PushRequests> restOfItems = grp.ToList();
                        a2cPushRequestData existing = null;
                        // Groups without a set quantity join an existing entry for the same
                        // product and inventory group whose SetQty is null or 0. Groups that carry
                        // a set quantity always become a new entry.
                        if (firstItem.SetQtyNotNull == false)
                        {
                            existing = _webPushRequests.FirstOrDefault(f => f.ProductId.Equals(firstItem.ProductId) && f.InvGroupId.Equals(firstItem.InvGroupId) && (f.SetQty == null || f.SetQty == 0));
                        }
                        if (existing != null)
                        {
                            existing.PushRequests.AddRange(restOfItems);
                        }
                        else
                        {
                            _webPushRequests.Add(new a2cPushRequestData(restOfItems));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts an order pull only when none is in flight; the completion handler removes the
        /// Guid, so calls made while a pull is running are ignored.
        /// </summary>
        public void StartRpcCall_Orders()
        {
            if (_webOrderGuids.Count == 0)
            {
                Guid webGuid = Guid.NewGuid();
                _webOrderGuids.Add(webGuid);
                Instance.PersistenceManager.InvokeServerMethodAsync(new ServerRpcPersistenceDelegate(WebOrderRPC.PullOrdersRPC), webGuid);
            }
        }

        /// <summary>
        /// Takes up to _webPushPageSize entries from the front of the queue, removes them from it
        /// and sends their adjustments grouped by ProductId in one asynchronous call tagged with a
        /// new Guid. When the queue is empty the current page becomes empty and nothing is sent.
        /// </summary>
        private void RunRpcPage_Quantity()
        {
            _webPushCurrentPage = new List<a2cPushRequestData>();
            if (_webPushRequests?.Count > 0)
            {
                int takeCount = _webPushRequests.Count > _webPushPageSize ? _webPushPageSize : _webPushRequests.Count;
                _webPushCurrentPage = _webPushRequests.Take(takeCount).ToList();
                // Removing the page from the queue here means GetApiStats and the merge check in
                // StartRpcCall_Quantity see only entries not yet sent.
                _webPushRequests.RemoveRange(0, takeCount);
            }
            if (_webPushCurrentPage?.Count > 0)
            {
                List<a2cQtyAdjustAmount> adjustAmounts = new List<a2cQtyAdjustAmount>();
                foreach (a2cPushRequestData item in _webPushCurrentPage)
                {
                    adjustAmounts.Add(item.GetAdjustRequest());
                }

                if (adjustAmounts?.Count > 0)
                {
                    Guid webGuid = Guid.NewGuid();
                    _webPushGuids.Add(webGuid);
                    // The stopwatch is read and stopped when this page's result arrives and
                    // becomes one timing sample.
                    _qtySyncStart = Stopwatch.StartNew();
                    Dictionary<long, List<a2cQtyAdjustAmount>> groupedResult = adjustAmounts.GroupBy(g => g.ProductId)
                        .ToDictionary(x => x.Key, y => y.ToList());
                    Instance.PersistenceManager.InvokeServerMethodAsync(new ServerRpcPersistenceDelegate(WebQtyPushRPC.PushQty), webGuid, groupedResult);
                }
            }
        }

        /// <summary>
        /// Only completions whose UserState is a Guid are handled, and the Guid decides which
        /// branch runs. Any exception in a branch is logged, and that Guid is still removed
        /// afterwards.
        /// </summary>
        private void PersistenceManager_InvokeServerMethodCompleted(object sender, InvokeServerMethodCompletedEventArgs e)
        {
            try
            {
                if (e.UserState?.GetType() == typeof(Guid))
                {
                    Guid guid = (Guid)e.UserState;
                    if (_webPushGuids.Contains(guid))
                    {
                        try
                        {
                            LastQtySync = DateTime.Now;
                            // Stopped before the result is examined, so a sample also covers the
                            // wait for the server.
                            _qtySyncStart.Stop();
                            var rpcResults = e.Result;
                            if (rpcResults != null)
                            {
                                EntityList<Entity> entitiesForSave = new EntityList<Entity>();

                                a2cRpcResult results = (a2cRpcResult)rpcResults;
                                _apiCallsFromRPC += results.TotalApiCalls;

                                List<Guid> successList = results.SuccessItems;
                                foreach (var item in successList)
                                {
                                    // Success Guids refer to the grouped entries of the page in
                                    // flight; requests whose Guid is not listed are neither marked
                                    // nor saved here.
                                    a2cPushRequestData originalReq = _webPushCurrentPage.FirstOrDefault(f => f.Guid.Equals(item));
                                    if (originalReq?.PushRequests?.Count > 0)
                                    {
                                        foreach (RT2_5.Models.A2Cv1_1_PushRequests req in originalReq.PushRequests)
                                        {
                                            req.IsProcessed = true;
                                            // Counts each underlying request, not each grouped
                                            // entry, so a group of three successful requests adds
                                            // 3.
                                            WebEntitiesUpdated++;
                                            if (!entitiesForSave.Contains(req))
                                            {
                                                entitiesForSave.Add(req);
                                            }
                                        }
                                    }
                                }
                                _qtySyncData.Add(new WebQtySyncDataViewModel()
                                {
                                    RecordCount = results.TotalApiCalls,
                                    SyncDuration = _qtySyncStart.Elapsed
                                });
                                // Keeps at most the 100 most recent samples by dropping the oldest
                                // one.
                                if (_qtySyncData.Count > 100) { _qtySyncData.RemoveRange(0, 1); }
                                if (entitiesForSave.Count > 0)
                                {
                                    // Saved directly through the manager, not through the retrying
                                    // SaveChanges wrapper. If this throws, the catch below logs
                                    // it, no next page starts, and once the Guid is removed the
                                    // next StartRpcCall_Quantity rebuilds the queue from the data
                                    // source.
                                    Instance.PersistenceManager.SaveChanges(entitiesForSave);
                                }

                                if (_webPushRequests.Count > 0)
                                {
                                    // The next page adds its Guid before this Guid is removed
                                    // below, so _webPushGuids never empties between pages and
                                    // StartRpcCall_Quantity keeps appending rather than
                                    // rebuilding.
                                    RunRpcPage_Quantity();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
                        }
                        _webPushGuids.Remove(guid);
                    }
                    else if (_webOrderGuids.Contains(guid))
                    {
                        try
                        {
                            // Set as soon as the completion arrives, even when the result is null.
                            LastOrderSync = DateTime.Now;
                            var rpcResults = e.Result;
                            if (rpcResults != null)
                            {
                                a2cRpcResult results = (a2cRpcResult)rpcResults;
                                _apiCallsFromRPC += results.TotalApiCalls;
                                WebEntitiesCreated += results.EntitiesCreated;
                                WebEntitiesUpdated += results.EntitiesUpdated;
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
                        }
                        _webOrderGuids.Remove(guid);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.LogException(ex, Instance.ExCoreInfo);
            }
        }
        /// <summary>
        /// The average is total milliseconds divided by total API calls across the stored samples,
        /// so it is time per API call. Samples of (4 calls, 200 ms) and (6 calls, 300 ms) give 500
        /// / 10 = 50; with no calls it is 0.
        /// </summary>
        private int _qtySync_RecordCount => (_qtySyncData?.Sum(s => s.RecordCount)).GetValueOrDefault();
        private double _qtySync_Milliseconds => (_qtySyncData?.Sum(s => s.SyncDuration.TotalMilliseconds)).GetValueOrDefault();
        private double _qtySync_Average => _qtySync_RecordCount > 0 ? _qtySync_Milliseconds / _qtySync_RecordCount : 0;

        /// <summary>
        /// Builds a list of display lines: the total API call line carries id 0 and every other
        /// line id 1. "Quantities To Sync" counts grouped queue entries, not single requests, and
        /// leaves out the page in flight.
        /// </summary>
        public List<GeneralLookupViewModel> GetApiStats()
        {
            List<GeneralLookupViewModel> result = new List<GeneralLookupViewModel>();
            result.Add(new GeneralLookupViewModel(0, $"Total API Calls This Run Of The Program: {WebTotalApiCalls}"));
            result.Add(new GeneralLookupViewModel(1, $"Last Quantity Tick: {LastQtyTick}"));
            result.Add(new GeneralLookupViewModel(1, $"Last Quantity Sync: {LastQtySync}"));
            result.Add(new GeneralLookupViewModel(1, $"Average Qty Sync Time: {_qtySync_Average} Milliseconds"));
            result.Add(new GeneralLookupViewModel(1, $"Quantities To Sync: {_webPushRequests?.Count ?? 0}"));
            result.Add(new GeneralLookupViewModel(1, $"Last Order Tick: {LastOrderTick}"));
            result.Add(new GeneralLookupViewModel(1, $"Last Order Sync: {LastOrderSync}"));
            result.Add(new GeneralLookupViewModel(1, $"Total Entities Created From API Calls: {WebEntitiesCreated}"));
            result.Add(new GeneralLookupViewModel(1, $"Total Entities Updated From API Calls: {WebEntitiesUpdated}"));
            return result;
        }
    }
}
