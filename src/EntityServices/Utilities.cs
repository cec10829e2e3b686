using EntityServices.ExTools;
using EntityServices.Interfaces;
using IdeaBlade.Persistence;
using RT2_5.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntityServices.Utilities
{
    public static class PmUtilities
    {
        /// <summary>
        /// Connects a manager that is not connected; true when its "default" key answers Ok. A
        /// failure is logged and gives false.
        /// </summary>
        public static bool IsConnected(PersistenceManager pm, ILoggingService logger, ExCoreInfo exCoreInfo)
        {
            try
            {
                if (!pm.IsConnected)
                {
                    pm.Connect();
                }
                return pm.CheckDataSourceKey("default") == DataSourceKeyStatus.Ok;
            }
            catch (Exception ex)
            {
                logger.LogException(ex, exCoreInfo);
                return false;
            }
        }
    }

    public static class EntityTools
    {
        public static EntityList<viewEmployeePermissions> GetEmployeePerms(PersistenceManager pm, QueryStrategy strategy, long employeeId)
        {
            return new EntityList<viewEmployeePermissions>(pm.GetEntities<viewEmployeePermissions>(strategy).Where(p => p.EmployeeId == employeeId));
        }
    }

    public static class DateUtility
    {
        /// <summary>
        /// The earliest date that a date search compares against.
        /// </summary>
        public static readonly DateTime MinCompareDate = new DateTime(1753, 1, 1);
    }

    public static class EntityRelationsTopoSort
    {
        /// <summary>
        /// Orders the related types so that every parent comes before its children; a cycle
        /// throws.
        /// </summary>
        public static IEnumerable<Type> Sort(IEnumerable<EntityRelation> relations)
        {
            List<EntityRelation> edges = relations.ToList();
            List<Type> types = edges.SelectMany(r => new[] { r.ParentType, r.ChildType }).Distinct().ToList();
            List<Type> sorted = new List<Type>();
            while (types.Count > 0)
            {
                Type next = types.FirstOrDefault(t => !edges.Any(r => r.ChildType == t && types.Contains(r.ParentType)));
                if (next == null)
                {
                    throw new InvalidOperationException("The entity relations hold a cycle.");
                }
                sorted.Add(next);
                types.Remove(next);
            }
            return sorted;
        }
    }
}
