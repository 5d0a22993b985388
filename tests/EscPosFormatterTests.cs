/*
 * Checks the bytes IEscPosFormatter produces for a print job, taking the formatter from a freshly
 * built agent host for each ticket and decoding the result with code page 857 so that assertions
 * can match plain text. One test covers the fixed start and end bytes, the header lines, column
 * wrapping and a multi-line customer note; the other covers how item options and item notes become
 * indented lines.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SoltaTo.Interfaces;
using SoltaTo.Models;

namespace SoltaTo.Tests;

public sealed class EscPosFormatterTests
{
    /// <summary>
    /// Builds and disposes a whole host per call, so the formatter runs with the host's configured
    /// settings, such as the code page.
    /// </summary>
    private static byte[] Format(PrintJobDto job)
    {
        using var host = Agent.CreateHost();
        return host.Services.GetRequiredService<IEscPosFormatter>().Format(job);
    }

    /// <summary>
    /// Decodes with code page 857, the page the ticket selects, so Turkish letters round-trip and
    /// the Contains checks can use ordinary strings.
    /// </summary>
    private static string Text(byte[] ticket) => Encoding.GetEncoding(857).GetString(ticket);

    [Fact]
    public void Format_WritesTicketFromResetToCut()
    {
        var job = Agent.Job(12, "Mutfak");
        // 37 'L's plus "ahmacun" make 44 characters, two more than the 42 columns. After the five
        // columns of "10x  ", 37 characters fit, so "ahmacun" has to move to a second line
        // indented by five spaces.
        job.Items.Add(new PrintJobItemDto { ProductName = new string('L', 37) + "ahmacun", Quantity = 10 });
        // The newline inside the note checks that every note line after the first is indented by
        // five spaces.
        job.CustomerNote = "Not: Çabuk olsun\nZil çalmasın";

        var ticket = Format(job);
        var text = Text(ticket);

        // Reset, then the code page (12 = CP857) from appsettings.json.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 12 }, ticket.Take(5));
        Assert.Contains("\x1D\x21\x11Mutfak\n", text);
        Assert.Contains("SIPARIS: A-12\n", text);
        Assert.Contains("Masa   : Bahçe 3\nTarih  : 13.12.2026 19:05\n", text);
        Assert.Contains("Adet Urun\n", text);
        Assert.Contains("2x   Izgara Köfte\n", text);
        // 42 columns: 5 for the quantity, 37 for the name, the rest of the name on the next line.
        Assert.Contains($"10x  {new string('L', 37)}\n     ahmacun\n", text);
        Assert.Contains("Toplam 2 kalem\n", text);
        Assert.Contains("Not: Çabuk olsun\n     Zil çalmasın\n", text);
        // "ö" and "ç" in code page 857.
        Assert.Contains("4B-94-66-74-65", BitConverter.ToString(ticket));
        Assert.Contains("80-61-62-75-6B", BitConverter.ToString(ticket));
        // The last eight bytes are fixed: four line feeds, then a four-byte closing sequence.
        Assert.Equal(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 }, ticket.Skip(ticket.Length - 8));
    }

    [Fact]
    public void Format_TakesOptionsFromOptionsElseFromNote()
    {
        var job = Agent.Job(13, "Mutfak");
        // The options mix three shapes. A bare string is printed with a "+ " prefix, an object's
        // displayText is printed as given and its name is ignored, and an object with only a name
        // gets "+ ".
        var options = JsonSerializer.Deserialize<List<JsonElement>>(
            """["Acı", {"displayText": "- Soğan", "name": "x"}, {"name": "Ekstra peynir"}]""");
        // Dürüm has options, so the "+ Turşu" line in its note is dropped, while its other note
        // line prints as "* az pişmiş". Burger has no options, so the "+" and "-" lines of its
        // note are printed as options, CRLF is split the same way as LF, and the remaining text
        // becomes a "* " line.
        job.Items =
        [
            new PrintJobItemDto { ProductName = "Dürüm", Quantity = 1, Options = options, Note = "+ Turşu\nNot: az pişmiş" },
            new PrintJobItemDto { ProductName = "Burger", Quantity = 1, Note = "+ Ketçap\r\n- Mayonez\r\nbol sos" },
        ];

        var text = Text(Format(job));

        Assert.Contains("1x   Dürüm\n", text);
        Assert.Contains("     + Acı\n     - Soğan\n     + Ekstra peynir\n     * az pişmiş\n", text);
        Assert.DoesNotContain("Turşu", text);
        Assert.Contains("     + Ketçap\n     - Mayonez\n     * bol sos\n", text);
    }
}
