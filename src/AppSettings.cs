using System;
using System.IO;

namespace HorizonShippingApp
{
    /// <summary>
    /// The id of this installation, under which the scale's readings reach the server.
    /// It is made on first use and kept in the user's application-data folder
    /// </summary>
    public static class AppSettings
    {
        private static readonly object idLock = new object();

        public static string GetUniquieId()
        {
            var file = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HorizonShippingApp",
                "ClientId.txt"
            );
            // The lock stops two callers in this process from both finding no file and each
            // writing a different id. Other processes are not covered by it.
            lock (idLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, Guid.NewGuid().ToString());
                }
                // Trim drops surrounding whitespace, such as a trailing newline, so the id sent
                // matches the guid text.
                return File.ReadAllText(file).Trim();
            }
        }
    }
}
