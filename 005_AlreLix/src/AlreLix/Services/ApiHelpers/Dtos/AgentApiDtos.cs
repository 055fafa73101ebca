/*
 * Request and response shapes for scale sales summaries, invoices, scale registration, SMS sending
 * and workstation commands. Response types take every value through their constructor and expose
 * get-only or privately set properties, so they stay fixed after creation. Most request types use
 * public setters with defaults and DataAnnotations limits, which take effect only when a caller
 * runs validation. Several defaults, such as empty strings and empty arrays, fall outside their
 * own limits, so a request that omits those fields fails validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Radin6700.LegacyRadinHelperClasses;
using Radin6700.LegacyRadinModel;
using AlreLix.Models;

namespace AlreLix.Services.ApiHelpers.Dtos
{
    /// <summary>
    /// Aggregated sales for one scale: invoice count plus amount, weight and item totals held as
    /// long; the last receipt time and number are nullable and may be absent.
    /// </summary>
    internal sealed class SalesSummaryDto
    {
        public SalesSummaryDto(
            int scaleId,
            string scaleName,
            int invoiceCount,
            long totalAmount,
            long totalWeight,
            long totalItems,
            DateTime? lastReceiptTime,
            int? lastReceiptNo)
        {
            ScaleId = scaleId;
            ScaleName = scaleName;
            InvoiceCount = invoiceCount;
            TotalAmount = totalAmount;
            TotalWeight = totalWeight;
            TotalItems = totalItems;
            LastReceiptTime = lastReceiptTime;
            LastReceiptNo = lastReceiptNo;
        }

        public int ScaleId { get; }

        public string ScaleName { get; }

        public int InvoiceCount { get; }

        public long TotalAmount { get; }

        public long TotalWeight { get; }

        public long TotalItems { get; }

        public DateTime? LastReceiptTime { get; }

        public int? LastReceiptNo { get; }
    }

    /// <summary>
    /// One invoice with its line details; unlike SalesSummaryDto, its amount, weight, item,
    /// discount and tax totals are int.
    /// </summary>
    internal sealed class InvoiceRecordDto
    {
        public InvoiceRecordDto(
            int id,
            int scaleId,
            string scaleName,
            int receiptNo,
            int serialNo,
            int totalAmounts,
            int totalWeights,
            int totalItems,
            int discount,
            int totalTax,
            string rfid,
            string rfidNormalized,
            byte invoiceType,
            string userName,
            string gorfehName,
            DateTime receiptTime,
            int lastReceiptNo,
            DateTime? scanTime,
            bool isSynced,
            IReadOnlyList<InvoiceDetailModel> details)
        {
            Id = id;
            ScaleId = scaleId;
            ScaleName = scaleName;
            ReceiptNo = receiptNo;
            SerialNo = serialNo;
            TotalAmounts = totalAmounts;
            TotalWeights = totalWeights;
            TotalItems = totalItems;
            Discount = discount;
            TotalTax = totalTax;
            RFID = rfid;
            RFIDNormalized = rfidNormalized;
            InvoiceType = invoiceType;
            UserName = userName;
            GorfehName = gorfehName;
            ReceiptTime = receiptTime;
            LastReceiptNo = lastReceiptNo;
            ScanTime = scanTime;
            IsSynced = isSynced;
            // Stores the caller's list reference without copying, so later changes to a mutable
            // list passed in show through Details.
            Details = details;
        }

        public int Id { get; }

        public int ScaleId { get; }

        public string ScaleName { get; }

        public int ReceiptNo { get; }

        public int SerialNo { get; }

        public int TotalAmounts { get; }

        public int TotalWeights { get; }

        public int TotalItems { get; }

        public int Discount { get; }

        public int TotalTax { get; }

        public string RFID { get; }

        public string RFIDNormalized { get; }

        public byte InvoiceType { get; }

        public string UserName { get; }

        public string GorfehName { get; }

        public DateTime ReceiptTime { get; }

        public int LastReceiptNo { get; }

        public DateTime? ScanTime { get; }

        public bool IsSynced { get; }

        public IReadOnlyList<InvoiceDetailModel> Details { get; }
    }

    internal sealed class InvoiceSyncUpdateRequest
    {
        /// <summary>
        /// No validation attribute is present, so a null or empty list is not rejected here.
        /// </summary>
        public IReadOnlyList<int> InvoiceIds { get; set; }
    }

    internal sealed class ScaleRequest
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only strings, so the empty default fails
        /// until a name is supplied; MaxLength caps it at 100 characters.
        /// </summary>
        [MaxLength(100)]
        [Required]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Only length is checked here; the text is not validated as an address format.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// Accepts the port range 1 to 65535; an omitted port keeps 8899.
        /// </summary>
        [Range(1, 65535)]
        public int Port { get; set; } = 8899;

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Accepts 0 through 9999 inclusive; an omitted id stays 0, which passes.
        /// </summary>
        [Range(0, 9999)]
        public int ScaleId { get; set; }

        public ScaleModel Model { get; set; }
    }

    /// <summary>
    /// Enabled and active are separate flags, each set independently through the constructor.
    /// </summary>
    internal sealed class ScaleResponse
    {
        public ScaleResponse(int scaleId, string name, string ipAddress, int port, ScaleModel model, bool isEnabled, bool isActive)
        {
            ScaleId = scaleId;
            Name = name;
            IpAddress = ipAddress;
            Port = port;
            Model = model;
            IsEnabled = isEnabled;
            IsActive = isActive;
        }

        public int ScaleId { get; }

        public string Name { get; }

        public string IpAddress { get; }

        public int Port { get; }

        public ScaleModel Model { get; }

        public bool IsEnabled { get; }

        public bool IsActive { get; }
    }

    internal sealed class SmsSendRequest
    {
        /// <summary>
        /// Required on a list checks only for null, so an empty recipient list still passes.
        /// </summary>
        [Required]
        public List<string> Recipients { get; set; } = new List<string>();

        /// <summary>
        /// Length must fall between 1 and 480 characters; the empty default fails MinLength.
        /// </summary>
        [Required]
        [MinLength(1)]
        [MaxLength(480)]
        public string Message { get; set; } = string.Empty;
    }

    internal sealed class SmsSendResponse
    {
        public SmsSendResponse(int recipientCount, int segmentCount)
        {
            RecipientCount = recipientCount;
            SegmentCount = segmentCount;
        }

        public int RecipientCount { get; }

        public int SegmentCount { get; }
    }

    /// <summary>
    /// Arguments stay as raw JsonElement values, so no argument type is fixed when the request is
    /// read; the default is an empty array rather than null.
    /// </summary>
    internal sealed class WorkstationInvocationRequest
    {
        public string Method { get; set; } = string.Empty;

        public JsonElement[] Arguments { get; set; } = Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Holds the invoked method's name, its return value as object, and a read-only name-to-value
    /// map of outputs.
    /// </summary>
    internal sealed class WorkstationInvocationResult
    {
        public WorkstationInvocationResult(string method, object returnValue, IReadOnlyDictionary<string, object> outputs)
        {
            Method = method;
            ReturnValue = returnValue;
            Outputs = outputs;
        }

        public string Method { get; }

        public object ReturnValue { get; }

        public IReadOnlyDictionary<string, object> Outputs { get; }
    }

    internal sealed class WorkstationCommandResponse
    {
        /// <summary>
        /// Setters are private, so Result and Error are fixed here; Error stays null unless passed.
        /// </summary>
        public WorkstationCommandResponse(CommandResult result, string error = null)
        {
            Result = result;
            Error = error;
        }

        public CommandResult Result { get; private set; }

        public string Error { get; private set; }
    }

    internal sealed class WorkstationPingResponse
    {
        public WorkstationPingResponse(CommandResult result, int workstationNumber, string activeUserName, string activeUserRole, string error = null)
        {
            Result = result;
            WorkstationNumber = workstationNumber;
            ActiveUserName = activeUserName;
            ActiveUserRole = activeUserRole;
            Error = error;
        }

        public CommandResult Result { get; private set; }

        public int WorkstationNumber { get; private set; }

        public string ActiveUserName { get; private set; }

        public string ActiveUserRole { get; private set; }

        public string Error { get; private set; }
    }

    internal sealed class WorkstationDateTimeRequest
    {
        /// <summary>
        /// An omitted value keeps the UTC time at which the request object was constructed, not the
        /// time it is used.
        /// </summary>
        [Required]
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
    }

    internal sealed class WorkstationEnableMemoryMapRequest
    {
        public bool Enable { get; set; } = true;
    }

    internal sealed class WorkstationMemoryMapRequest
    {
        /// <summary>
        /// MinLength and MaxLength of 70 together require exactly 70 entries; the empty default has
        /// 0, so it fails validation.
        /// </summary>
        [MinLength(70)]
        [MaxLength(70)]
        public int[] Memories { get; set; } = Array.Empty<int>();
    }

    internal sealed class WorkstationMessageRequest
    {
        /// <summary>
        /// Message is capped at 84 characters and Title at 25; both are required, so their empty
        /// defaults fail validation.
        /// </summary>
        [MaxLength(84)]
        [Required]
        public string Message { get; set; } = string.Empty;

        [MaxLength(25)]
        [Required]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Accepts 1000 through 20000 inclusive and defaults to 3000 when omitted.
        /// </summary>
        [Range(1000, 20000)]
        public int Duration { get; set; } = 3000;

        public bool CloseByKey { get; set; } = true;

        public bool Beep { get; set; } = true;
    }

    /// <summary>
    /// No validation attributes apply; Port and RemoteScaleId are nullable so absence differs from
    /// zero, and IsDirectConnection defaults to false.
    /// </summary>
    internal sealed class WorkstationStartRequest
    {
        public string WorkstationIp { get; set; }

        public int? Port { get; set; }

        public int? RemoteScaleId { get; set; }

        public string KeyClassCode { get; set; }

        public bool IsDirectConnection { get; set; }
    }

    internal sealed class WorkstationPrinterSettingRequest
    {
        /// <summary>
        /// Defaults to a new instance, so Required fails only when the body sets it to null; the
        /// same holds for the system setting and PLU wrappers below.
        /// </summary>
        [Required]
        public netPrinterSetting Setting { get; set; } = new netPrinterSetting();
    }

    internal sealed class WorkstationSystemSettingRequest
    {
        [Required]
        public netSystemSetting Setting { get; set; } = new netSystemSetting();
    }

    internal sealed class WorkstationPluRequest
    {
        [Required]
        public netPLU Plu { get; set; } = new netPLU();
    }

    internal sealed class WorkstationPluAllRequest
    {
        /// <summary>
        /// MinLength on an array counts elements, so at least one PLU is required and the empty
        /// default fails.
        /// </summary>
        [Required]
        [MinLength(1)]
        public netPLU[] Plus { get; set; } = Array.Empty<netPLU>();
    }

    internal sealed class WorkstationSimplePlu
    {
        /// <summary>
        /// Memory must be 1 or more; price and prod_id below must be 0 or more.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int memory { get; set; }

        /// <summary>
        /// Required and capped at 29 characters; barcode and code below are optional but capped at
        /// 19.
        /// </summary>
        [Required]
        [MaxLength(29)]
        public string name { get; set; } = string.Empty;

        [MaxLength(19)]
        public string barcode { get; set; } = string.Empty;

        [MaxLength(19)]
        public string code { get; set; } = string.Empty;

        [Range(0, int.MaxValue)]
        public int price { get; set; }

        [Range(0, int.MaxValue)]
        public int prod_id { get; set; }

        [Range(0, byte.MaxValue)]
        public byte unit { get; set; }
    }

    internal sealed class WorkstationPluAllSimpleRequest
    {
        /// <summary>
        /// Same rule as WorkstationPluAllRequest: at least one entry must be supplied.
        /// </summary>
        [Required]
        [MinLength(1)]
        public WorkstationSimplePlu[] Plus { get; set; } = Array.Empty<WorkstationSimplePlu>();
    }

    internal sealed class WorkstationUserListRequest
    {
        /// <summary>
        /// At least one user must be listed; the empty default fails validation.
        /// </summary>
        [Required]
        [MinLength(1)]
        public netUser[] Users { get; set; } = Array.Empty<netUser>();
    }
}
