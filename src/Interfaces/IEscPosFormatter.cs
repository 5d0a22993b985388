using SoltaTo.Models;

namespace SoltaTo.Interfaces;

/// <summary>
/// PrintJobDto'yu ESC/POS byte dizisine dönüştürür.
/// </summary>
public interface IEscPosFormatter
{
    /// <summary>
    /// Returns the full byte sequence for one ticket, ready to send unchanged to the printer.
    /// </summary>
    byte[] Format(PrintJobDto printJob);
}
