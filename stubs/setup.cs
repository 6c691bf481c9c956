// Stand-in for the package's "Kurulum (setup).exe" bootstrapper: installs the MSI lying beside it under its fixed name
// by recording the product as installed in the msiexec stand-in's folder.
using System;
using System.IO;

class Setup
{
    static int Main()
    {
        if (!File.Exists("Gib E-İmza Aracı Kurulum.msi"))
        {
            Console.Error.WriteLine("Gib E-İmza Aracı Kurulum.msi bulunamadı: " + Environment.CurrentDirectory);
            return 1;
        }

        string products = Path.Combine(Path.GetTempPath(), "msi-products");
        Directory.CreateDirectory(products);
        File.WriteAllText(Path.Combine(products, "{AAB9C5CC-17D2-4E87-8318-7A7ACECA4A2E}"), "");
        return 0;
    }
}
