using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DRALETO.RasterCevirici
{
    static class Program
    {
        /// <summary>Komut satırında (ya da exe'ye bırakılan) dosyalar listeye eklenir.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Tools run in the gdal folder, so relative paths are made full here.
            Application.Run(new AnaForm(args.Select(Path.GetFullPath).ToArray()));
        }
    }
}
