/*
 * Renders a packet's raw bytes as a hex dump. Each row shows a four-digit hex offset, sixteen
 * bytes split into two groups of eight, and the same bytes as printable ASCII between bars. A
 * null, non-byte-array or empty value shows a prompt to pick a packet instead.
 */
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace NetProbe.App.Views;

public class BytesToHexConverter : IValueConverter
{
    public static readonly BytesToHexConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length == 0) return "选择一个包查看原始数据";
        var sb = new StringBuilder();
        // Only the first 2048 bytes are dumped. For example, a 3000-byte packet gives 128 rows,
        // offsets 0000 to 07F0, followed by a total-length note.
        for (int offset = 0; offset < Math.Min(bytes.Length, 2048); offset += 16)
        {
            sb.Append($"{offset:X4}  ");
            for (int i = 0; i < 16; i++)
            {
                // On a short last row, each missing byte is padded with three spaces so the ASCII
                // column starts where it does on full rows.
                sb.Append(offset + i < bytes.Length ? $"{bytes[offset + i]:X2} " : "   ");
                if (i == 7) sb.Append(' ');
            }
            sb.Append(" |");
            for (int i = 0; i < 16 && offset + i < bytes.Length; i++)
            {
                byte b = bytes[offset + i];
                // Bytes 32 to 126 print as their ASCII character and all others as a dot.
                sb.Append(b >= 32 && b < 127 ? (char)b : '.');
            }
            sb.AppendLine("|");
        }
        if (bytes.Length > 2048)
            sb.AppendLine($"... ({bytes.Length} bytes total)");
        return sb.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
