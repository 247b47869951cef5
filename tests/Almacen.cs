/*
 * xUnit collection fixture shared by the tests in the "Almacen" collection. Its constructor runs
 * certmgr to install Datos/prueba.pfx into the user's My store, but only when no certificate with
 * serial Serie is already there, then reads the certificate back. Dispose uses the snapshot taken
 * by the field initializers: it deletes the whole .mono folder if it did not exist before, or else
 * only the files that appeared since.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ConexionPlatino.Tests
{
    // Pone el certificado de prueba con su clave en el almacen My del usuario, con certmgr como lo haria un
    // usuario, y al final deja el almacen como estaba
    public class Almacen : IDisposable
    {
        public const string Serie = "5A1F557618FAEEB16E";
        public static readonly string Datos = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datos");
        private static readonly string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        /// <summary>
        /// Field initializers run before the constructor body, so existia and antes record the
        /// folder as it was before certmgr could add files.
        /// </summary>
        private readonly bool existia = Directory.Exists(carpeta);
        private readonly string[] antes = Ficheros();

        public readonly X509Certificate2 Certificado;
        public readonly X509Certificate2 Otro = new X509Certificate2(Path.Combine(Datos, "otro.pfx"), "prueba");

        public Almacen()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            if (store.Certificates.Find(X509FindType.FindBySerialNumber, Serie, false).Count == 0)
            {
                ProcessStartInfo info = new ProcessStartInfo("certmgr", "-add -c -p prueba My \"" + Path.Combine(Datos, "prueba.pfx") + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                Process p = Process.Start(info);
                // Standard output is read to the end before WaitForExit so that a full pipe cannot
                // block certmgr. The store is then reopened to see the newly added certificate.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
            }
            Certificado = store.Certificates.Find(X509FindType.FindBySerialNumber, Serie, false)[0];
        }

        private static string[] Ficheros()
        {
            return Directory.Exists(carpeta) ? Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories) : null;
        }

        public void Dispose()
        {
            // antes is null when the folder did not exist; that case takes the Delete branch, so
            // Array.IndexOf is only reached with a snapshot.
            if (!existia) Directory.Delete(carpeta, true);
            else foreach (string f in Ficheros())
                if (Array.IndexOf(antes, f) < 0) File.Delete(f);
        }
    }

    [CollectionDefinition("Almacen")]
    public class ColeccionAlmacen : ICollectionFixture<Almacen> { }
}
