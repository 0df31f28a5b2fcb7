using System.Collections.Generic;

namespace ZKTecoSyncService.Models;

/// <summary>
/// Result of a batch sync to the backend.
/// </summary>
public class SyncResult
{
    /// <summary>
    /// These attributes are Newtonsoft ones and have no effect under System.Text.Json.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("batch_id")]
    public string? BatchId { get; set; }

    [Newtonsoft.Json.JsonProperty("imported")]
    public int Imported { get; set; }

    [Newtonsoft.Json.JsonProperty("skipped")]
    public int Skipped { get; set; }

    [Newtonsoft.Json.JsonProperty("duplicates")]
    public int Duplicates { get; set; }

    [Newtonsoft.Json.JsonProperty("total")]
    public int Total { get; set; }

    [Newtonsoft.Json.JsonProperty("ack")]
    public bool Ack { get; set; }

    [Newtonsoft.Json.JsonProperty("error_message")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Index refers to a position in the submitted batch. The list is null when the backend omits
    /// it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("rejected_records")]
    public List<RejectedRecord>? RejectedRecords { get; set; }

    /// <summary>
    /// Returns true only if the backend reported success and explicitly acknowledged the batch.
    /// </summary>
    public bool IsValidAck => Success && Ack;

    /// <summary>True if the failure may succeed on retry (network, timeout, 5xx). False if the record shape is definitively rejected (4xx, validation, auth).</summary>
    public bool IsTransient { get; set; } = true;
}

/// <summary>
/// A single record the backend refused, identified by its position in the batch.
/// </summary>
public class RejectedRecord
{
    [Newtonsoft.Json.JsonProperty("index")]
    public int Index { get; set; }

    [Newtonsoft.Json.JsonProperty("reason")]
    public string? Reason { get; set; }

    [Newtonsoft.Json.JsonProperty("personnel_code")]
    public string? PersonnelCode { get; set; }
}
