// Builds a DFU firmware image from bank files (.b00, .b01, ...) and BIX files (.bix),
// writes it out and reads its DFU suffix back.
// Usage: dotnet run --project example -- OUT.dfu PRODUCT_ID FILE...
using RalriVel.Downloading;

if (args.Length < 3)
{
    Console.WriteLine("Usage: dotnet run --project example -- OUT.dfu PRODUCT_ID FILE...");
    return 1;
}

ushort productId = Convert.ToUInt16(args[1], args[1].StartsWith("0x") ? 16 : 10);
List<string> bankFiles = args.Skip(2).Where(f => !f.EndsWith(".bix", StringComparison.OrdinalIgnoreCase)).ToList();
List<string> bixFiles = args.Skip(2).Where(f => f.EndsWith(".bix", StringComparison.OrdinalIgnoreCase)).ToList();

byte[] image = LorvatroDfuFileFormat.CreateDfuFirmwareImage(bankFiles, bixFiles, productId);
File.WriteAllBytes(args[0], image);

DfuFileSuffix.Status status = DfuFileSuffix.Validate(image, out DfuFileSuffix suffix);
Console.WriteLine("Wrote {0} bytes to {1}", image.Length, args[0]);
Console.WriteLine("{0} {1}", status, suffix);
return status == DfuFileSuffix.Status.Ok ? 0 : 1;
