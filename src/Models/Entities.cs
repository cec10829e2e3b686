/*
 * Declares the persistence entities the program reads and writes: company, employee, workstation,
 * inventory group, permissions, stock, push requests, cart credentials and orders. Each is keyed
 * by a single long. It also declares the unmapped Form and FormLabel classes that hold a language
 * pack's label texts.
 */
using IdeaBlade.Persistence;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RT2_5.Models
{
    public class CompanyInfo : Entity
    {
        [Key]
        public long CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public int CostDecimalPlaces { get; set; }
    }

    public class CompanySettings : Entity
    {
        [Key]
        public long CompanySettingsId { get; set; }
        public long CompanyCode { get; set; }
        /// <summary>
        /// Program.Start asks for updates only when a settings row exists and this is true.
        /// </summary>
        public bool AllowUpdates { get; set; }
    }

    /// <summary>
    /// The session holds it; no job reads it yet.
    /// </summary>
    public class CompanyLabel
    {
    }

    public class Employee : Entity
    {
        [Key]
        public long EmployeeId { get; set; }
        public string UserName { get; set; }
    }

    public class InvGroup : Entity
    {
        [Key]
        public long InvGroupId { get; set; }
        public string DisplayName { get; set; }
    }

    public class Workstation : Entity
    {
        [Key]
        public long WorkstationId { get; set; }
        public string WorkstationName { get; set; }
        /// <summary>
        /// Program.Start uses this to find the session's InvGroup.
        /// </summary>
        public long InvGroupId { get; set; }
        /// <summary>
        /// Copied into the session and used as the threshold for LoggingService.
        /// </summary>
        public string LoggingLevel { get; set; }
    }

    /// <summary>
    /// A view over the employees' permissions.
    /// </summary>
    public class viewEmployeePermissions : Entity
    {
        [Key]
        public long EmployeePermissionId { get; set; }
        /// <summary>
        /// EntityTools.GetEmployeePerms filters on this.
        /// </summary>
        public long EmployeeId { get; set; }
        public string Display { get; set; }
    }

    public class InvStoreQty : Entity
    {
        [Key]
        public long InvStoreQtyId { get; set; }
        public long ProductId { get; set; }
        public long InvGroupId { get; set; }
        public int Qty { get; set; }
    }

    public class A2Cv1_1_PushRequests : Entity
    {
        [Key]
        public long PushRequestId { get; set; }
        public long ProductId { get; set; }
        public long InvGroupId { get; set; }
        /// <summary>
        /// A relative change. The Qty values of a product's requests are summed into one AdjustQty
        /// when they are pushed.
        /// </summary>
        public int Qty { get; set; }
        /// <summary>
        /// An absolute quantity. When it is set, the push sends it as quantity= and the summed Qty
        /// is not sent.
        /// </summary>
        public int? SetQty { get; set; }
        /// <summary>
        /// CreatePushRequestRPC stamps this with the server's local time. The grouping code takes
        /// SetQty from the request with the latest CreateDate.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public bool IsProcessed { get; set; }

        public bool SetQtyNotNull
        {
            get { return SetQty != null; }
        }
    }

    /// <summary>
    /// A cart of the company's inventory group, reached through the cart API with its store key.
    /// </summary>
    public class A2Cv1_1_CartCreds : Entity
    {
        [Key]
        public long CartId { get; set; }
        public long InvGroupId { get; set; }
        public string StoreKey { get; set; }
        /// <summary>
        /// ValidCarts needs this and ProviderSelected both true before a cart is pushed to or has
        /// its orders pulled.
        /// </summary>
        public bool CartValid { get; set; }
        public bool ProviderSelected { get; set; }

        /// <summary>
        /// The cart API calls made for this cart by this object.
        /// </summary>
        public int TotalApiCalls { get; internal set; }
    }

    public class A2Cv1_1_Orders : Entity
    {
        [Key]
        public long OrderRowId { get; set; }
        public long CartId { get; set; }
        /// <summary>
        /// PullOrdersRPC identifies a row by this order_id together with CartId.
        /// </summary>
        public string OrderId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Taken from the order's totals.total in the cart API answer.
        /// </summary>
        public decimal Total { get; set; }
    }
}

namespace RT2_5.Models.Unmapped
{
    public class Form
    {
        /// <summary>
        /// Matched against the name of a window, as MainForm does with its own Name.
        /// </summary>
        public string Name { get; set; }
        public List<FormLabel> Labels { get; set; }
    }

    public class FormLabel
    {
        /// <summary>
        /// Either the window's own name or the name of a control on it.
        /// </summary>
        public string Name { get; set; }
        public string Text { get; set; }
    }
}
