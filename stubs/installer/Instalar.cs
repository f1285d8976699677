// Stand-in for the Live Interativa Windows installer: installs into the folder
// given as /D=folder a file that names what was installed and the arguments it got.
using System;
using System.IO;

internal static class Instalar
{
    static int Main(string[] args)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Live Interativa");
        foreach (string arg in args)
            if (arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) dir = arg.Substring(3);
        try {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "instalado.txt"), "Live Interativa 6.0.4\nArgumentos: " + string.Join(" ", args) + "\n");
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("Não foi possível instalar em " + dir + ": " + ex.Message);
            return 1;
        }
    }
}
