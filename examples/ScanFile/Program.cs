using System;
using LanteTro;

// Scans each image file named on the command line and prints what it holds.
class Program
{
    static void Main(string[] args)
    {
        var reader = new BarcodeReader();
        foreach (string file in args)
        {
            int count = reader.ScanBarcodeFromFile(file);
            Console.WriteLine("{0}: {1}", file, count);
            foreach (BARCODE_RESULT result in reader.Results)
                Console.WriteLine("  {0} {1} {2} {3} page {4}", result.Data, result.Type, result.Direction, result.BoundRect, result.PageNo);
        }
    }
}
