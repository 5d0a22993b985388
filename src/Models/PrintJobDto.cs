/*
 * Holds a print job received from the backend: a header naming the target printer, order, table
 * and notes, plus a list of items that each carry a quantity, a note and raw JSON options.
 */
using System.Text.Json;

namespace SoltaTo.Models;

/// <summary>
/// Backend'den gelen yazdırma görevi.
/// Ajan bunu alır, ESC/POS byte dizisine derleyip PrinterName'deki yazıcıya gönderir.
/// </summary>
public sealed class PrintJobDto
{
    public int PrintJobId { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public string ProductionPointName { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? CustomerNote { get; set; }
    public string? Note { get; set; }
    public List<PrintJobItemDto> Items { get; set; } = [];
}

public sealed class PrintJobItemDto
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Options are kept as raw JsonElement values, so their shape is not fixed here.
    /// </summary>
    public List<JsonElement>? Options { get; set; }
}
