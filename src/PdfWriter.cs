/*
 * Writes the scanned JPEG pages as one PDF, one page per JPEG. The JPEG bytes go into the file
 * unchanged as DCTDecode image streams, so nothing is decoded or re-compressed. Each page's pixel
 * size and colour components come from the JPEG's SOF marker; the page size in points uses the
 * JFIF density when the file gives one in dots per inch or per centimetre, and otherwise 300 dpi,
 * the resolution Receiver asks the scanner for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// 스캔 JPEG 여러 장 → PDF 한 파일(쪽마다 JPEG 한 장, 다시 압축하지 않음)
static class PdfWriter
{
    public static void WriteJpegs(string path, List<byte[]> jpegs)
    {
        if (jpegs == null || jpegs.Count == 0) throw new ArgumentException("이미지가 없습니다");
        var offsets = new List<long>();
        using (var f = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            // Objects: 1 catalog, 2 page tree, then per page n (0-based) page 3+3n, image 4+3n and
            // content 5+3n.
            Action<string> put = s => { byte[] b = Encoding.ASCII.GetBytes(s); f.Write(b, 0, b.Length); };
            Action<int> begin = n => { while (offsets.Count < n) offsets.Add(0); offsets[n - 1] = f.Position; put(n + " 0 obj\n"); };
            put("%PDF-1.4\n");
            f.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);   // binary-file marker comment
            begin(1); put("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            var kids = new StringBuilder();
            for (int i = 0; i < jpegs.Count; i++) kids.Append(3 + 3 * i).Append(" 0 R ");
            begin(2); put("<< /Type /Pages /Kids [" + kids.ToString().TrimEnd() + "] /Count " + jpegs.Count + " >>\nendobj\n");
            for (int i = 0; i < jpegs.Count; i++)
            {
                int width, height, comps;
                double dpiX, dpiY;
                ReadJpeg(jpegs[i], out width, out height, out comps, out dpiX, out dpiY);
                string w = Num(width * 72.0 / dpiX), h = Num(height * 72.0 / dpiY);
                int page = 3 + 3 * i;
                begin(page);
                put("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Resources << /XObject << /Im0 " + (page + 1) + " 0 R >> >> /Contents " + (page + 2) + " 0 R >>\nendobj\n");
                begin(page + 1);
                // Adobe writes CMYK JPEGs inverted, so four-component images get an inverting
                // Decode array.
                put("<< /Type /XObject /Subtype /Image /Width " + width + " /Height " + height + " /ColorSpace " +
                    (comps == 1 ? "/DeviceGray" : comps == 4 ? "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]" : "/DeviceRGB") +
                    " /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpegs[i].Length + " >>\nstream\n");
                f.Write(jpegs[i], 0, jpegs[i].Length);
                put("\nendstream\nendobj\n");
                string content = "q " + w + " 0 0 " + h + " 0 0 cm /Im0 Do Q\n";
                begin(page + 2);
                put("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
            }
            long xref = f.Position;
            var sb = new StringBuilder();
            sb.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (long o in offsets) sb.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            put(sb.ToString());
        }
    }

    /// <summary>
    /// Walks the JPEG markers up to the first SOF (baseline, progressive or lossless, not DHT/JPG/DAC)
    /// for the pixel size and component count, picking up the JFIF density on the way. Throws
    /// InvalidDataException when the bytes are not a JPEG or hold no SOF.
    /// </summary>
    static void ReadJpeg(byte[] j, out int width, out int height, out int comps, out double dpiX, out double dpiY)
    {
        dpiX = dpiY = 300;
        if (j.Length < 4 || j[0] != 0xFF || j[1] != 0xD8) throw new InvalidDataException("JPEG 아님");
        int i = 2;
        while (i + 4 <= j.Length)
        {
            if (j[i] != 0xFF) throw new InvalidDataException("JPEG 표식 오류");
            byte m = j[i + 1];
            if (m == 0xFF) { i++; continue; }                       // fill byte
            int len = (j[i + 2] << 8) | j[i + 3];
            if (m == 0xE0 && len >= 14 && i + 16 <= j.Length && Encoding.ASCII.GetString(j, i + 4, 4) == "JFIF")
            {
                // Units 1 = dots per inch, 2 = dots per centimetre; 0 (aspect ratio only) keeps 300.
                int units = j[i + 11], x = (j[i + 12] << 8) | j[i + 13], y = (j[i + 14] << 8) | j[i + 15];
                if (units != 0 && x > 0 && y > 0) { dpiX = units == 2 ? x * 2.54 : x; dpiY = units == 2 ? y * 2.54 : y; }
            }
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                if (i + 10 > j.Length) break;
                height = (j[i + 5] << 8) | j[i + 6];
                width = (j[i + 7] << 8) | j[i + 8];
                comps = j[i + 9];
                if (width == 0 || height == 0) throw new InvalidDataException("JPEG 크기 없음");
                return;
            }
            if (m == 0xDA || m == 0xD9) break;                      // scan data before any SOF
            i += 2 + len;
        }
        throw new InvalidDataException("JPEG 크기 정보(SOF) 없음");
    }

    static string Num(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
}
