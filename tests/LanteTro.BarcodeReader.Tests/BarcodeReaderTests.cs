/*
 * Tests for BarcodeReader that set options on a new reader, scan sample images and check the count
 * and the Results list. Each result carries Data, Type, Direction, PageNo and BoundRect. Options
 * stay on a reader from one scan to the next, so a test that reuses a reader resets any flag that
 * would change a later assertion. Most checks go through Scan, which compares only the decoded
 * strings in the order they were reported.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LanteTro;
using Xunit;

// Images made with zint: ean13.png 5901234123457, code128.png and rotated.png (--rotate=90)
// "LanteTro-128", code39ext.png "lantetro", code39check.png "CODE39" with its check character W,
// two.png code128.png left and ean13.png right, pages.tif ean13.png then code128.png.
public class BarcodeReaderTests
{
    const string Ean13 = "5901234123457", Code128 = "LanteTro-128";

    /// <summary>
    /// Paths resolve against the AppDomain base directory, so the images folder must sit beside the
    /// built test assembly.
    /// </summary>
    static string Image(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", name);
    }

    /// <summary>
    /// The returned count is ignored and Results is read afterwards, which relies on each scan
    /// replacing the previous results.
    /// </summary>
    static string[] Scan(BarcodeReader reader, string name)
    {
        reader.ScanBarcodeFromFile(Image(name));
        return reader.Results.Select(r => r.Data).ToArray();
    }

    [Fact]
    public void ScanFileFillsResultsAndAMissingFileEmptiesThem()
    {
        var reader = new BarcodeReader();
        Assert.Equal(1, reader.ScanBarcodeFromFile(Image("ean13.png")));
        BARCODE_RESULT result = reader.Results.Single();
        Assert.Equal(Ean13, result.Data);
        Assert.Equal(BARCODE_TYPE._EAN13, result.Type);
        Assert.Equal(BARCODE_DIRECTION._LEFT2RIGHT, result.Direction);
        Assert.Equal(1, result.PageNo);
        Assert.True(result.BoundRect.Width > 100 && result.BoundRect.Height > 0);
        Assert.True(new Rectangle(0, 0, 226, 116).Contains(result.BoundRect));

        // Besides returning a negative count, the failed scan also clears the result left by the
        // successful scan above.
        Assert.True(reader.ScanBarcodeFromFile(Image("missing.png")) < 0);
        Assert.Empty(reader.Results);
    }

    [Fact]
    public void ScanBitmap()
    {
        var reader = new BarcodeReader();
        using (var bmp = new Bitmap(Image("code128.png")))
            Assert.Equal(1, reader.ScanBarcodeFromBitmap(bmp));
        Assert.Equal(Code128, reader.Results[0].Data);
        Assert.Equal(BARCODE_TYPE._CODE128, reader.Results[0].Type);
    }

    [Fact]
    public void ScanHandleReadsAPackedDib()
    {
        using (var bmp = new Bitmap(Image("ean13.png")))
        {
            // Forcing 24bpp RGB makes each row three bytes per pixel, and the GDI+ stride is
            // padded to a multiple of four, the same padding a DIB row uses.
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // A packed DIB is a 40-byte BITMAPINFOHEADER followed directly by the pixel rows, with
            // no palette at 24 bits.
            int size = 40 + bits.Stride * bmp.Height;
            IntPtr dib = Marshal.AllocHGlobal(size);
            byte[] header = new byte[40];
            // Header fields are biSize at offset 0, width at 4, height at 8, planes at 12 and bit
            // count at 14. Compression and the later fields stay zero, which means uncompressed
            // RGB.
            BitConverter.GetBytes(40).CopyTo(header, 0);
            BitConverter.GetBytes(bmp.Width).CopyTo(header, 4);
            BitConverter.GetBytes(bmp.Height).CopyTo(header, 8);
            BitConverter.GetBytes((short)1).CopyTo(header, 12);
            BitConverter.GetBytes((short)24).CopyTo(header, 14);
            Marshal.Copy(header, 0, dib, 40);
            byte[] row = new byte[bits.Stride];
            // A positive biHeight makes the DIB bottom-up, so the rows are written in reverse
            // order. With a height of 3, source row 0 goes to slot 2 and row 2 goes to slot 0.
            for (int y = 0; y < bmp.Height; y++)
            {
                // Marshal.Copy has no pointer-to-pointer overload, so each row passes through a
                // managed buffer.
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, bits.Stride);
                Marshal.Copy(row, 0, dib + 40 + (bmp.Height - 1 - y) * bits.Stride, bits.Stride);
            }
            bmp.UnlockBits(bits);

            var reader = new BarcodeReader();
            Assert.Equal(1, reader.ScanBarcodeFromHandle(dib));
            Assert.Equal(Ean13, reader.Results[0].Data);
            // A zero handle is rejected with -1 instead of being read.
            Assert.Equal(-1, reader.ScanBarcodeFromHandle(IntPtr.Zero));
            Marshal.FreeHGlobal(dib);
        }
    }

    [Fact]
    public void ScanPageNoChoosesTheTiffPage()
    {
        var reader = new BarcodeReader();
        // Pages are numbered from 1. Asking for page 2 returns only the Code 128 symbol, and its
        // PageNo reports that page.
        reader.ScanPageNo = 2;
        Assert.Equal(new[] { Code128 }, Scan(reader, "pages.tif"));
        Assert.Equal(2, reader.Results[0].PageNo);

        // A value of 0 scans every page, and the results come back in page order.
        reader.ScanPageNo = 0;
        Assert.Equal(new[] { Ean13, Code128 }, Scan(reader, "pages.tif"));
        Assert.Equal(new[] { 1, 2 }, reader.Results.Select(r => r.PageNo));
    }

    [Fact]
    public void EachReaderHasItsOwnEngineInstance()
    {
        var first = new BarcodeReader();
        var second = new BarcodeReader();
        // The length filter on the first reader leaves the second reader unaffected, which shows
        // the two readers share no settings.
        first.MinLength = 20;
        Assert.Empty(Scan(first, "ean13.png"));
        Assert.Equal(new[] { Ean13 }, Scan(second, "ean13.png"));
    }

    [Fact]
    public void SymbologiesAreChosenByTheReadFlags()
    {
        var reader = new BarcodeReader();
        // Both flags are cleared before the test expects no result from the EAN-13 image.
        reader.ReadEAN13 = false;
        reader.ReadUPCA = false;
        Assert.Empty(Scan(reader, "ean13.png"));

        reader.ReadCode39 = false;
        reader.ReadCode39Extended = true;
        Assert.Equal(new[] { "lantetro" }, Scan(reader, "code39ext.png"));
        Assert.Equal(BARCODE_TYPE._CODE39_EXTENDED, reader.Results[0].Type);
    }

    [Fact]
    public void Code39ChecksumIsShownOrHidden()
    {
        var reader = new BarcodeReader();
        // Adding _SHOW keeps the check character W at the end of Data, while _HIDE strips it. In
        // both cases the type stays plain Code 39.
        reader.Code39Checksum = CHECKSUM._CHECKSUM_AND_SHOW;
        Assert.Equal(new[] { "CODE39W" }, Scan(reader, "code39check.png"));
        reader.Code39Checksum = CHECKSUM._CHECKSUM_AND_HIDE;
        Assert.Equal(new[] { "CODE39" }, Scan(reader, "code39check.png"));
        Assert.Equal(BARCODE_TYPE._CODE39, reader.Results[0].Type);
    }

    [Fact]
    public void ResultFiltersDropBarcodes()
    {
        var reader = new BarcodeReader();
        Assert.Equal(2, Scan(reader, "two.png").Length);
        reader.MultipleRead = false;
        Assert.Single(Scan(reader, "two.png"));
        reader.MultipleRead = true;
        reader.OnlyNumeric = true;
        // The Code 128 text contains letters, so only the digits-only EAN-13 passes.
        Assert.Equal(new[] { Ean13 }, Scan(reader, "two.png"));
        reader.OnlyNumeric = false;
        // The Code 128 text has 12 characters and the EAN-13 has 13, so a minimum of 13 drops only
        // the Code 128.
        reader.MinLength = 13;
        Assert.Equal(new[] { Ean13 }, Scan(reader, "two.png"));
    }

    [Fact]
    public void ScanRectLimitsTheScanInPixelsAndPercent()
    {
        var reader = new BarcodeReader();
        // Accepting a pixel rectangle returns 1. The later check shows BoundRect is still given in
        // whole-image coordinates.
        Assert.Equal(1, reader.SetScanRect(310, 0, 620, 136, MEASUREUNIT._PIXEL));
        Assert.Equal(new[] { Ean13 }, Scan(reader, "two.png"));
        Assert.True(reader.Results[0].BoundRect.Left > 310);
        // A percentage area whose first and third values are equal is refused with 0.
        Assert.Equal(0, reader.SetScanRect(50, 0, 50, 100, MEASUREUNIT._PERCENTAGE));

        var percent = new BarcodeReader();
        percent.SetScanRect(50, 0, 100, 100, MEASUREUNIT._PERCENTAGE);
        Assert.Equal(new[] { Ean13 }, Scan(percent, "two.png"));
        // Selecting the right half by percentage finds the same rectangle as the pixel area, so
        // the two units give the same coordinates here.
        Assert.Equal(reader.Results[0].BoundRect, percent.Results[0].BoundRect);
    }

    [Fact]
    public void ScanDirectionFiltersByDirection()
    {
        var reader = new BarcodeReader();
        Assert.Equal(new[] { Code128 }, Scan(reader, "rotated.png"));
        Assert.Equal(BARCODE_DIRECTION._TOP2BOTTOM, reader.Results[0].Direction);
        // The default setting accepts the rotated symbol read top to bottom, while restricting the
        // scan to left-to-right finds nothing.
        reader.ScanDirection = (int)BARCODE_DIRECTION._LEFT2RIGHT;
        Assert.Empty(Scan(reader, "rotated.png"));
    }

    [Fact]
    public void RegisterCodeChangesNoResult()
    {
        var reader = new BarcodeReader();
        reader.RegisterCode = "ANY-CODE-1234";
        Assert.Equal(new[] { Ean13 }, Scan(reader, "ean13.png"));
    }

    [Fact]
    public void ConvertUPCEToEAN13()
    {
        var reader = new BarcodeReader();
        // Under the UPC-E rule, last digit 6 expands 0 123456 5 to UPC-A 0 12345 00006 5, and a
        // leading zero makes it EAN-13. Input that contains a non-digit gives an empty string.
        Assert.Equal("0012345000065", reader.ConvertUPCEToEAN13("01234565"));
        Assert.Equal("", reader.ConvertUPCEToEAN13("12a45"));
    }
}
