/*
 * Turns one print job into a single ESC/POS byte array for a receipt printer. The constructor
 * turns the settings into two things: the table number sent with ESC t and the .NET encoding used
 * for every piece of text. Format writes to one memory stream in order: reset, code table, header,
 * order details, item rows, item count, order note, paper feed and cut. Each item's extra lines
 * come from its JSON options array; only when that array gives no text are the '+' and '-' lines
 * of the item note used instead. The remaining note lines are printed with a "* " marker.
 */
using System.Text;
using System.Text.Json;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SoltaTo.Services;

/// <summary>
/// PrintJob verisini 80mm termal yazıcı için ESC/POS formatına dönüştürır.
/// Türkçe karakter desteği yapılandırılan kod sayfası (varsayılan CP857) ile sağlanır.
/// </summary>
public sealed class EscPosFormatter : IEscPosFormatter
{
    private readonly ILogger<EscPosFormatter> _logger;
    /// <summary>
    /// Characters per printed line. Separators are exactly this long, and item rows split it into 5
    /// columns for quantity and the rest for the product name.
    /// </summary>
    private readonly int _charWidth;
    /// <summary>
    /// Every string written by WriteText goes through this encoding. It is set apart from
    /// _escPosCodePage, so the printer's table and the host-side byte mapping are chosen
    /// separately.
    /// </summary>
    private readonly Encoding _turkishEncoding;
    private readonly byte _escPosCodePage;

    public EscPosFormatter(ILogger<EscPosFormatter> logger, IOptions<AppSettings> settings)
    {
        _logger = logger;
        _charWidth = settings.Value.PrinterCharWidth;
        // ESC t carries a single byte, so the setting is clamped: 300 becomes 255 and -1 becomes
        // 0.
        _escPosCodePage = (byte)Math.Clamp(settings.Value.EscPosCodePage, 0, 255);
        // A configured value of zero or less falls back to 857.
        var encodingCodePage = settings.Value.EscPosEncodingCodePage <= 0
            ? 857
            : settings.Value.EscPosEncodingCodePage;

        // .NET Core/.NET 8'de 857 gibi kod sayfaları için CodePagesEncodingProvider zorunlu.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // GetEncoding throws for a code page number it does not know; the catch logs a warning and
        // uses 857 instead.
        try
        {
            _turkishEncoding = Encoding.GetEncoding(encodingCodePage);
        }
        catch
        {
            _logger.LogWarning("Encoding codepage {CodePage} bulunamadı, CP857 kullanılacak.", encodingCodePage);
            _turkishEncoding = Encoding.GetEncoding(857);
        }

        // Logs the encoding's own CodePage, which is the one in effect and differs from the
        // setting after a fallback.
        _logger.LogInformation(
            "ESC/POS metin ayarı: EscPosCodePage={EscPosCodePage}, EncodingCodePage={EncodingCodePage}",
            _escPosCodePage, _turkishEncoding.CodePage);
    }

    /// <inheritdoc />
    public byte[] Format(PrintJobDto printJob)
    {
        _logger.LogDebug(
            "PrintJob formatlanıyor. PrintJobId: {Id}, Sipariş: {OrderNo}",
            printJob.PrintJobId, printJob.OrderNumber);

        // All commands and text collect in memory and reach the caller only as the finished array.
        using var ms = new MemoryStream();

        // ----------------------------------------
        // Başlangıç: Yazıcıyı sıfırla, kod sayfası seç
        // ----------------------------------------
        Write(ms, Cmd.Initialize);
        // ESC @ resets the printer's settings, so the code table must be selected after it and
        // before any text.
        Write(ms, Cmd.SetCodepage(_escPosCodePage));

        // ----------------------------------------
        // Üretim noktası adı — Ortalı, Büyük, Kalın
        // ----------------------------------------
        Write(ms, Cmd.AlignCenter);
        Write(ms, Cmd.BoldOn);
        Write(ms, Cmd.TextDoubleSize);
        WriteText(ms, printJob.ProductionPointName);
        WriteLf(ms);
        // Size and bold are reset before the next LF, so that extra line feed runs at normal
        // height.
        Write(ms, Cmd.TextNormal);
        Write(ms, Cmd.BoldOff);
        WriteLf(ms);

        // ----------------------------------------
        // Ayraç
        // ----------------------------------------
        Write(ms, Cmd.AlignLeft);
        // Alignment stays in effect until changed. Left alignment set here covers everything up to
        // the item count.
        WriteSeparator(ms, '=');

        // ----------------------------------------
        // Sipariş No
        // ----------------------------------------
        Write(ms, Cmd.BoldOn);
        Write(ms, Cmd.TextDoubleHeight);
        WriteText(ms, $"SIPARIS: {printJob.OrderNumber}");
        WriteLf(ms);
        Write(ms, Cmd.TextNormal);
        Write(ms, Cmd.BoldOff);

        // ----------------------------------------
        // Masa Adı
        // ----------------------------------------
        WriteText(ms, $"Masa   : {printJob.TableName}");
        WriteLf(ms);

        // ----------------------------------------
        // Tarih
        // ----------------------------------------
        WriteText(ms, $"Tarih  : {printJob.CreatedAt:dd.MM.yyyy HH:mm}");
        WriteLf(ms);

        WriteSeparator(ms, '-');

        // ----------------------------------------
        // Ürün Başlıkları
        // ----------------------------------------
        Write(ms, Cmd.BoldOn);
        // The header uses the same 5/rest split as the item rows, so "Adet" and "Urun" sit above
        // the quantity and the name.
        WriteColumns(ms, "Adet", "Urun", 5, _charWidth - 5);
        Write(ms, Cmd.BoldOff);
        WriteSeparator(ms, '-');

        // ----------------------------------------
        // Ürün Satırları
        // ----------------------------------------
        foreach (var item in printJob.Items)
        {
            // Ürün adı — Kalın, İki boy yükseklikte
            Write(ms, Cmd.BoldOn);
            Write(ms, Cmd.TextDoubleHeight);
            // Quantity 2 becomes "2x" padded to "2x   ". A long product name wraps onto further
            // lines indented by five spaces, still in double height.
            WriteColumns(ms, $"{item.Quantity}x", item.ProductName, 5, _charWidth - 5);
            Write(ms, Cmd.TextNormal);
            Write(ms, Cmd.BoldOff);

            // Not / Ürün opsiyonları
            // Opsiyon listesi boşsa nottaki + / - satırları gösterilir.
            var optionRows = ExtractOptionLinesFromOptions(item.Options);
            if (optionRows.Count > 0)
            {
                foreach (var optionRow in optionRows)
                {
                    WriteText(ms, "     " + optionRow);
                    WriteLf(ms);
                }
            }
            else
            {
                var optionLines = ExtractOptionLinesFromNote(item.Note);
                foreach (var option in optionLines)
                {
                    WriteText(ms, "     " + option);
                    WriteLf(ms);
                }
            }

            // Only note lines that do not start with '+' or '-' reach this point. Each is printed
            // after "* ", with a leading "Not:" removed.
            var plainNote = ExtractPlainNote(item.Note);
            if (!string.IsNullOrWhiteSpace(plainNote))
            {
                foreach (var n in SplitLines(plainNote))
                {
                    WriteText(ms, "     * " + NormalizeNotePrefix(n));
                    WriteLf(ms);
                }
            }
        }

        // Alt ayraç
        WriteSeparator(ms, '=');

        // ----------------------------------------
        // Toplam sayacı
        // ----------------------------------------
        Write(ms, Cmd.AlignCenter);
        // This counts item entries, not quantities: two entries of 3x each print "Toplam 2 kalem".
        WriteText(ms, $"Toplam {printJob.Items.Count} kalem");
        WriteLf(ms);
        Write(ms, Cmd.AlignLeft);

        // Sipariş geneli not
        var orderNote = string.IsNullOrWhiteSpace(printJob.CustomerNote) ? printJob.Note : printJob.CustomerNote;
        if (!string.IsNullOrWhiteSpace(orderNote))
        {
            // Removing the prefix keeps a note written as "Not: acele" from printing as "Not: Not:
            // acele".
            var noteLines = SplitLines(orderNote).Select(NormalizeNotePrefix).ToList();
            if (noteLines.Count > 0)
            {
                WriteText(ms, "Not: " + noteLines[0]);
                WriteLf(ms);
                for (int i = 1; i < noteLines.Count; i++)
                {
                    WriteText(ms, "     " + noteLines[i]);
                    WriteLf(ms);
                }
            }
        }

        // ----------------------------------------
        // Alt boşluk — Makasın kağıdı doğru kesebilmesi için
        // ----------------------------------------
        WriteLf(ms);
        WriteLf(ms);
        WriteLf(ms);
        WriteLf(ms);

        // Kağıdı kes
        Write(ms, Cmd.CutPaper);

        // ToArray copies the buffer before the using declaration disposes the stream.
        var bytes = ms.ToArray();
        _logger.LogDebug("PrintJob formatlandı. {ByteCount} byte oluşturuldu.", bytes.Length);
        return bytes;
    }

    // ============================================================
    // ESC/POS Komut Sabitleri
    // https://reference.epson-biz.com/modules/ref_escpos/
    // ============================================================
    private static class Cmd
    {
        /// <summary>
        /// ESC t n selects the character table that the printer uses to draw the byte values that
        /// follow.
        /// </summary>
        public static byte[] SetCodepage(byte codePage) => [0x1B, 0x74, codePage]; // ESC t n
        /// <summary>Yazıcıyı sıfırla (ESC @)</summary>
        public static readonly byte[] Initialize = [0x1B, 0x40];
        /// <summary>Sola hizala (ESC a 0)</summary>
        public static readonly byte[] AlignLeft = [0x1B, 0x61, 0x00];
        /// <summary>Ortayı hizala (ESC a 1)</summary>
        public static readonly byte[] AlignCenter = [0x1B, 0x61, 0x01];
        /// <summary>Sağa hizala (ESC a 2)</summary>
        public static readonly byte[] AlignRight = [0x1B, 0x61, 0x02];
        /// <summary>Normal metin boyutu</summary>
        public static readonly byte[] TextNormal = [0x1D, 0x21, 0x00];
        /// <summary>Yükseklik iki kat</summary>
        public static readonly byte[] TextDoubleHeight = [0x1D, 0x21, 0x01];
        /// <summary>Genişlik iki kat</summary>
        public static readonly byte[] TextDoubleWidth = [0x1D, 0x21, 0x10];
        /// <summary>Yükseklik + Genişlik iki kat</summary>
        public static readonly byte[] TextDoubleSize = [0x1D, 0x21, 0x11];
        /// <summary>Kalın yazı açık (ESC E 1)</summary>
        public static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];
        /// <summary>Kalın yazı kapalı (ESC E 0)</summary>
        public static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];
        /// <summary>Altı çizili açık (ESC - 1)</summary>
        public static readonly byte[] UnderlineOn = [0x1B, 0x2D, 0x01];
        /// <summary>Altı çizili kapalı (ESC - 0)</summary>
        public static readonly byte[] UnderlineOff = [0x1B, 0x2D, 0x00];
        /// <summary>Kısmi kağıt kesimi (GS V 66 0)</summary>
        public static readonly byte[] CutPaper = [0x1D, 0x56, 0x42, 0x00];
        /// <summary>Çekmece aç (ESC p 0 25 250)</summary>
        public static readonly byte[] OpenCashDrawer = [0x1B, 0x70, 0x00, 0x19, 0xFA];
        /// <summary>Satır besleme (LF)</summary>
        public static readonly byte[] LineFeed = [0x0A];
    }

    // ============================================================
    // Yardımcı Metodlar
    // ============================================================

    private void Write(MemoryStream ms, byte[] data) => ms.Write(data, 0, data.Length);

    private void WriteLf(MemoryStream ms) => Write(ms, Cmd.LineFeed);

    /// <summary>
    /// Adds no line feed, so callers follow it with WriteLf. Characters the encoding cannot
    /// represent are replaced by that encoding's fallback.
    /// </summary>
    private void WriteText(MemoryStream ms, string text)
    {
        var bytes = _turkishEncoding.GetBytes(text);
        ms.Write(bytes, 0, bytes.Length);
    }

    private void WriteSeparator(MemoryStream ms, char ch)
    {
        // The line is exactly _charWidth characters, so one separator fills one printed line.
        WriteText(ms, new string(ch, _charWidth));
        WriteLf(ms);
    }

    /// <summary>
    /// Sol sütunu sabit genişlikte yazar, sağ sütunu gerekirse sonraki satırlara sarar.
    /// </summary>
    private void WriteColumns(MemoryStream ms, string left, string right, int leftWidth, int rightWidth)
    {
        // The left column always comes out exactly leftWidth characters long. "2x" is padded to
        // "2x   ", and "12345x" is cut to "12345".
        var col1 = left.Length > leftWidth ? left[..leftWidth] : left.PadRight(leftWidth);

        // Sağ sütun sarmalama
        var remaining = right;
        bool firstLine = true;

        // The right text is cut into chunks of rightWidth characters, counted as string length.
        // With a width of 48, rightWidth is 43, so a 50-character name prints 43 characters on the
        // first line and 7 on the second, after five spaces.
        while (remaining.Length > 0)
        {
            var line = remaining[..Math.Min(remaining.Length, rightWidth)];
            remaining = remaining[line.Length..];

            if (firstLine)
            {
                WriteText(ms, col1 + line);
                firstLine = false;
            }
            else
            {
                WriteText(ms, new string(' ', leftWidth) + line);
            }
            WriteLf(ms);
        }

        // Sağ sütun boşsa yalnızca sol sütunu yaz
        if (firstLine)
        {
            WriteText(ms, col1);
            WriteLf(ms);
        }
    }

    /// <summary>
    /// Multi-line metni satır satır böler ve boş satırları temizler.
    /// </summary>
    private static List<string> SplitLines(string? text)
    {
        // Null or whitespace gives an empty list. CRLF becomes LF before the split, and Trim
        // removes any stray CR as well as spaces. Blank lines are dropped.
        if (string.IsNullOrWhiteSpace(text)) return [];
        return text
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    /// <summary>
    /// PrintJob'daki options array'inden satır formatı getirir.
    /// String elemanlar direkt aynen gelir. Obje elemanlar için
    /// displayText/name/optionName/label/value/text/title alanları okunur.
    /// </summary>
    private static List<string> ExtractOptionLinesFromOptions(List<JsonElement>? options)
    {
        // Null and empty arrays both return the empty list, and ExtractOptionLinesFromNote then
        // takes over.
        var lines = new List<string>();

        if (options is null || options.Count == 0)
            return lines;

        foreach (var option in options)
        {
            // Objects go through the property lookup and strings are used as they are. Numbers,
            // booleans and other kinds use the element's ToString text.
            string? raw = option.ValueKind switch
            {
                JsonValueKind.Object => GetOptionTextFromObject(option),
                JsonValueKind.String => option.GetString(),
                _ => option.ToString()
            };

            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var line = raw.Trim();
            // Lines without a sign get "+ " in front: "Acili" becomes "+ Acili", while "-Sogan"
            // stays as it is.
            if (!line.StartsWith('+') && !line.StartsWith('-'))
                line = $"+ {line}";

            lines.Add(line);
        }

        return lines;
    }

    /// <summary>
    /// Property names are checked in array order, and TryGetProperty matches names
    /// case-sensitively. The first non-blank string value wins; if none matches, the whole object's
    /// JSON text is printed.
    /// </summary>
    private static string? GetOptionTextFromObject(JsonElement optionObj)
    {
        // Farklı backend sürümleri için geniş fallback
        var propNames = new[] { "displayText", "name", "optionName", "label", "value", "text", "title" };

        foreach (var prop in propNames)
        {
            if (optionObj.TryGetProperty(prop, out var val)
                && val.ValueKind == JsonValueKind.String)
            {
                var str = val.GetString();
                if (!string.IsNullOrWhiteSpace(str))
                    return str;
            }
        }

        return optionObj.ToString();
    }

    /// <summary>
    /// Note alanındaki seçenek satırlarını (+ veya - ile başlayanları) çıkarır.
    /// </summary>
    private static List<string> ExtractOptionLinesFromNote(string? note)
    {
        // These are exactly the lines that ExtractPlainNote leaves out, so each non-blank note
        // line lands in one group or the other.
        return SplitLines(note)
            .Where(x => x.StartsWith('+') || x.StartsWith('-'))
            .ToList();
    }

    /// <summary>
    /// Note alanındaki seçenek satırları (+ veya - ile başlayanlar) hariç normal notu getirir.
    /// </summary>
    private static string? ExtractPlainNote(string? note)
    {
        if (string.IsNullOrWhiteSpace(note)) return null;

        var lines = SplitLines(note)
            .Where(x => !x.StartsWith('+') && !x.StartsWith('-'))
            .ToList();

        // With no plain lines the result is null, and Format prints nothing. Otherwise the lines
        // are joined with LF, and Format splits them again with SplitLines.
        return lines.Count > 0 ? string.Join('\n', lines) : null;
    }

    /// <summary>
    /// Nota başında görülen varsayılan "Not:" önekini temizler.
    /// </summary>
    private static string? NormalizeNotePrefix(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return input;

        var trimmed = input.Trim();
        // The match ignores case, so "NOT: acele" becomes "acele". "Notlar" is kept, because the
        // colon is required. Only one prefix is removed.
        if (!trimmed.StartsWith("Not:", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        return trimmed["Not:".Length..].TrimStart();
    }
}
