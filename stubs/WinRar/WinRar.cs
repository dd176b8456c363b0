// Stand-in for WinRAR (winrar.exe), a program this machine lacks. It carries out just the command
// line that ZipFileHelper.Unzip gives it, "x <archive> <folder> -r -s -ep", on a zip archive with the
// framework's own zip classes: -ep puts each file straight into the folder, without its path.
// It exits 0 on success, 2 when the archive cannot be extracted and 7 on any other command line.
using System;
using System.IO;
using System.IO.Compression;

internal static class WinRar
{
    private static int Main(string[] args)
    {
        if (args.Length < 3 || args[0] != "x")
        {
            Console.Error.WriteLine("usage: winrar x <archive> <folder> [-r] [-s] [-ep]");
            return 7;
        }
        bool excludePaths = Array.IndexOf(args, "-ep") >= 0;
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(args[1]))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    string target = Path.Combine(args[2], excludePaths ? entry.Name : entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                    Console.WriteLine("Extracting " + target);
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }
}
