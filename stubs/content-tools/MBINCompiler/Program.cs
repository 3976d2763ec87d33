// Stands in for MBINCompiler, the converter of the game's binary table files: it converts the
// stand-in game's .MBIN tables into .MXML text, as the game-content scanner asks
// ("convert [-y] [-q] -d <folder> <file.MBIN>..."). A stand-in .MBIN is the magic "MBINSTND", a
// UInt32 version (1), the UInt32 length of the MXML text, then that UTF-8 text deflated.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

internal static class MbinCompilerStandIn
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0 || args[0] != "convert") throw new ArgumentException("usage: convert [-y] [-q] -d <folder> <file.MBIN>...");
            bool overwrite = false, quiet = false;
            string folder = null;
            List<string> inputs = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-y") overwrite = true;
                else if (args[i] == "-q") quiet = true;
                else if (args[i] == "-d" && i + 1 < args.Length) folder = args[++i];
                else inputs.Add(args[i]);
            }
            if (folder == null || inputs.Count == 0) throw new ArgumentException("An output folder (-d) and at least one input are required.");
            Directory.CreateDirectory(folder);
            foreach (string input in inputs)
            {
                string output = Path.Combine(folder, Path.GetFileNameWithoutExtension(input) + ".MXML");
                if (File.Exists(output) && !overwrite) throw new IOException(output + " exists; use -y to overwrite.");
                File.WriteAllText(output, Convert(File.ReadAllBytes(input)), new UTF8Encoding(false));
                if (!quiet) Console.WriteLine("Converted " + input);
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    private static string Convert(byte[] mbin)
    {
        if (mbin.Length < 16 || Encoding.ASCII.GetString(mbin, 0, 8) != "MBINSTND" || BitConverter.ToUInt32(mbin, 8) != 1)
            throw new InvalidDataException("Not a supported MBIN table.");
        int length = (int)BitConverter.ToUInt32(mbin, 12);
        using (DeflateStream inflate = new DeflateStream(new MemoryStream(mbin, 16, mbin.Length - 16), CompressionMode.Decompress))
        using (MemoryStream text = new MemoryStream())
        {
            inflate.CopyTo(text);
            if (text.Length != length) throw new InvalidDataException("The MBIN table is truncated.");
            return new UTF8Encoding(false, true).GetString(text.ToArray());
        }
    }
}
