using System.Drawing;
using LanteTro;
using Xunit;

public class BarcodeReaderTests
{
    [Fact]
    public void ScanFile()
    {
        var reader = new BarcodeReader();
        int n = reader.ScanBarcodeFromFile("images/ean13.png");
        foreach (var r in reader.Results)
            System.Console.WriteLine($"{r.Data} {r.Type} {r.Direction} {r.BoundRect} {r.PageNo}");
        Assert.Equal(1, n);
    }
}
