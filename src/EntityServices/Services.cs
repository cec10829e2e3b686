/*
 * Writes log entries to a file, with a level filter, and loads translated form labels from XML
 * language files. The language loader logs its failures through the logging interface, and
 * ExCoreInfo supplies the session details that LogException copies into each error entry.
 * A2Cv1_1_PushRequestsService finds push requests in two steps: it first takes the inventory
 * groups of the carts whose flags match the search, then keeps the requests that belong to those
 * groups.
 */
using EntityServices.DTO;
using EntityServices.ExTools;
using EntityServices.Interfaces;
using IdeaBlade.Persistence;
using RT2_5.Models;
using RT2_5.Models.Unmapped;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EntityServices.Interfaces
{
    public interface ILoggingService
    {
        void LogTrace(string message, string loggingLevel);
        void LogTrace(string source, string message, string loggingLevel);
        void LogInfo(string message, string loggingLevel);
        void LogException(Exception ex, ExCoreInfo exCoreInfo, bool report = false);
        void LogException(Exception ex, string loggingLevel, string companyName, string workstationName, string userName, bool report, string subject, string body);
    }
}

namespace EntityServices
{
    /// <summary>
    /// Appends to the log file that the LogFile setting names. Levels run TRACE &lt; INFO &lt; ERROR:
    /// an entry is written when its level is at or above the logging level passed, so exceptions
    /// are always written.
    /// </summary>
    public sealed class LoggingService : ILoggingService
    {
        /// <summary>
        /// The position of a level in this array is its rank for filtering. The array is also the
        /// lock object that serializes appends to the log file.
        /// </summary>
        private static readonly string[] _levels = { "TRACE", "INFO", "ERROR" };

        public static LoggingService Instance { get; } = new LoggingService();

        public void LogTrace(string message, string loggingLevel)
        {
            Write("TRACE", message, loggingLevel);
        }

        public void LogTrace(string source, string message, string loggingLevel)
        {
            Write("TRACE", $"{source}: {message}", loggingLevel);
        }

        public void LogInfo(string message, string loggingLevel)
        {
            Write("INFO", message, loggingLevel);
        }

        public void LogException(Exception ex, ExCoreInfo exCoreInfo, bool report = false)
        {
            // Every value is read null-conditionally, so a null exCoreInfo gives a null logging
            // level, and Write then lets the entry through. The full ex.ToString() body only
            // reaches the file when report is true.
            LogException(ex, exCoreInfo?.LoggingLevel, exCoreInfo?.Company?.CompanyName, exCoreInfo?.Workstation?.WorkstationName,
                exCoreInfo?.Employee?.UserName, report, $"{exCoreInfo?.ProgramName} Exception", ex.ToString());
        }

        public void LogException(Exception ex, string loggingLevel, string companyName, string workstationName, string userName, bool report, string subject, string body)
        {
            // Only the exception type and message are always written. The subject and body, which
            // carry the stack trace when called from the overload above, are added on new lines
            // only when report is set.
            string entry = $"{ex.GetType().Name}: {ex.Message} (Company: {companyName}, Workstation: {workstationName}, User: {userName})";
            if (report)
            {
                entry += $"{Environment.NewLine}{subject}{Environment.NewLine}{body}";
            }
            Write("ERROR", entry, loggingLevel);
        }

        private void Write(string level, string message, string loggingLevel)
        {
            // IndexOf gives -1 for a null or unknown logging level, so nothing is filtered in that
            // case. The level is compared case-insensitively. For example, with "info" the
            // threshold is 1: TRACE (0) is skipped, while INFO (1) and ERROR (2) are written.
            if (Array.IndexOf(_levels, level) < Array.IndexOf(_levels, loggingLevel?.ToUpperInvariant()))
            {
                return;
            }
            // Path.Combine returns the LogFile setting unchanged when it is an absolute path; a
            // relative one resolves against the program's folder.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LogFile"]);
            lock (_levels)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }

    public static class LanguageService
    {
        /// <summary>
        /// Reads Languages\&lt;culture name&gt;.xml beside the program. No file gives an empty list,
        /// and so does a bad one, which is logged.
        /// </summary>
        public static List<Form> GetLanguageLabels(string cultureName, ILoggingService logger, ExCoreInfo exCoreInfo)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", cultureName + ".xml");
            // A missing file is the normal case for a language without a pack and is not logged.
            if (!File.Exists(path))
            {
                return new List<Form>();
            }
            try
            {
                // A Form or Label element without the Name or Text attribute gives null for that
                // value, because the string cast of a missing attribute is null.
                return XDocument.Load(path).Root.Elements("Form").Select(f => new Form
                {
                    Name = (string)f.Attribute("Name"),
                    Labels = f.Elements("Label").Select(l => new FormLabel { Name = (string)l.Attribute("Name"), Text = (string)l.Attribute("Text") }).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                // Parse errors and errors reading the file land here. The caller gets an empty
                // list, as when the file is missing.
                logger.LogException(ex, exCoreInfo);
                return new List<Form>();
            }
        }
    }
}

namespace EntityServices.ExTools
{
    /// <summary>
    /// A snapshot of the session, handed to the logging.
    /// </summary>
    public class ExCoreInfo
    {
        public CompanyInfo Company { get; set; }
        public InvGroup InvGroup { get; set; }
        public Workstation Workstation { get; set; }
        public Employee Employee { get; set; }
        /// <summary>
        /// LogException uses this as the filter threshold. It is compared case-insensitively
        /// against TRACE, INFO and ERROR.
        /// </summary>
        public string LoggingLevel { get; set; }
        public string ClickUpApiKey { get; set; }
        public string ClickUpListHO_Ex_List_Id { get; set; }
        public string ProgramName { get; set; }
        public string CostFormatString { get; set; }
        public string ProductVersion { get; set; }
    }
}

namespace EntityServices.ViewModels
{
    public class SaveResultWrapper
    {
        public SaveResult SaveResult { get; set; }
        /// <summary>
        /// Set when the connection dropped while saving.
        /// </summary>
        public bool ConnectionLostDurringSave { get; set; }
    }

    public class GeneralLookupViewModel
    {
        /// <summary>
        /// Id and Display are fixed at construction and cannot be changed afterward.
        /// </summary>
        public GeneralLookupViewModel(long id, string display)
        {
            Id = id;
            Display = display;
        }

        public long Id { get; }
        public string Display { get; }
    }
}

namespace EntityServices.DTO
{
    public class A2Cv1_1_PushRequestsSearchDTO
    {
        public bool IsProcessed { get; set; }
        public bool CartValid { get; set; }
        public bool ProviderSelected { get; set; }
        /// <summary>
        /// Null removes the lower date bound from the search.
        /// </summary>
        public DateTime? MinCreateDate { get; set; }
    }
}

namespace EntityServices.Services
{
    public sealed class A2Cv1_1_PushRequestsService : IDisposable
    {
        /// <summary>
        /// The requests with that IsProcessed, created at or after MinCreateDate when it is set,
        /// whose inventory group has a cart with that CartValid and ProviderSelected.
        /// </summary>
        public EntityList<A2Cv1_1_PushRequests> SearchBy(PersistenceManager pm, A2Cv1_1_PushRequestsSearchDTO dto, ILoggingService logger, QueryStrategy strategy, string loggingLevel)
        {
            // Only cart flags are matched here. A group is kept when at least one of its carts
            // matches, even if its other carts do not, and the list can hold the same group more
            // than once.
            List<long> invGroupIds = pm.GetEntities<A2Cv1_1_CartCreds>(strategy)
                .Where(c => c.CartValid == dto.CartValid && c.ProviderSelected == dto.ProviderSelected).Select(c => c.InvGroupId).ToList();
            // Each request is tested once, so a group with several matching carts does not repeat
            // its requests. For example, with IsProcessed false and MinCreateDate null, every
            // unprocessed request of a kept group is returned.
            EntityList<A2Cv1_1_PushRequests> result = new EntityList<A2Cv1_1_PushRequests>(pm.GetEntities<A2Cv1_1_PushRequests>(strategy)
                .Where(r => r.IsProcessed == dto.IsProcessed && (dto.MinCreateDate == null || r.CreateDate >= dto.MinCreateDate) && invGroupIds.Contains(r.InvGroupId)));
            // Written only when loggingLevel lets TRACE through.
            logger.LogTrace($"A2Cv1_1_PushRequestsService.SearchBy found {result.Count} requests", loggingLevel);
            return result;
        }

        /// <summary>
        /// The service holds nothing to release; the using blocks around it just scope its use.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Scopes a check of the server connection; it holds nothing to release.
    /// </summary>
    public sealed class viewCheckServerConnectionService : IDisposable
    {
        public void Dispose() { }
    }
}
