/*
 * Asks the user for the Minecraft folder, pings an update server, and if it answers "pong"
 * downloads a zip of mods next to the executable and extracts it into the folder's mods
 * subdirectory. Main stores the typed path in mcpath, which BeginDownload reads, so Main must run
 * first. Each stage catches any exception, prints it in red and waits for Enter.
 */
using System;
using static System.Console;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace MCUpdate
{
    internal static class Module1
    {
        /// <summary>
        /// Kept exactly as typed; "/mods" is appended later, and pressing Enter alone leaves it
        /// empty.
        /// </summary>
        private static string mcpath;
        /// <summary>
        /// Both requests append a suffix to this base; the fallback applies only when the variable
        /// is unset, not when it is empty.
        /// </summary>
        private static readonly string server = Environment.GetEnvironmentVariable("MCUPDATE_SERVER") ?? "https://updates.example/mc";
        
        [STAThread]
        public static void Main()
        {
            try
            {
                ForegroundColor = ConsoleColor.White;
                WriteLine("// MC Updater 1.0");
                WriteLine("// Par Dorvel");
                WriteLine("");
                WriteLine("[+] Spécifier le %appdata% de minecraft: (ex: C:\\Users\\utilisateur\\AppData\\Roaming\\.minecraft\\)");
                mcpath = ReadLine();
                WriteLine("");
                WriteLine("[+] Contact du serveur...");
                
                string response;
                using (WebClient client = new WebClient())
                {
                    response = client.DownloadString(server + "/ping");
                }
                WriteLine("[+] Réponse reçue");
                
                // The body must equal "pong" exactly: case-sensitive, untrimmed, so a trailing
                // newline counts as offline.
                if (response == "pong")
                {
                    ForegroundColor = ConsoleColor.Green;
                    WriteLine("[+] Serveur en ligne!");
                    WriteLine("[+] Début mise a jour...");
                    ForegroundColor = ConsoleColor.White;
                    BeginDownload();
                }
                else
                {
                    ForegroundColor = ConsoleColor.Red;
                    WriteLine("[-] Serveur hors ligne!");
                    WriteLine("[FATAL] SERVEUR HORS LIGNE, MISE A JOUR IMPOSSIBLE");
                    WriteLine("-- at line 11, error = noconn");
                    ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Network errors from DownloadString are reported as the server being offline; the
                // ProjectData calls record and then reset the exception in the Visual Basic
                // runtime error state.
                ProjectData.SetProjectError(ex);
                ForegroundColor = ConsoleColor.Red;
                WriteLine("[-] Serveur hors ligne!");
                WriteLine("[FATAL] SERVEUR HORS LIGNE, MISE A JOUR IMPOSSIBLE");
                WriteLine(ex);
                ReadLine();
                ProjectData.ClearProjectError();
            }
        }

        public static void BeginDownload()
        {
            try
            {
                WriteLine("[+] Téléchargement depuis serveur 1, merci de patienter...");
                
                using (WebClient client = new WebClient())
                {
                    // A failure here jumps to the catch before mods is touched, so existing mods
                    // survive a failed download.
                    client.DownloadFile(server + "/latest.zip", 
                        Application.StartupPath + "/latest.zip");
                }
                
                ForegroundColor = ConsoleColor.Green;
                WriteLine("[+] Téléchargement terminé!");
                ForegroundColor = ConsoleColor.White;
                
                WriteLine("[+] Début unpack...");
                WriteLine("--- UPACK TASK START ---");
                
                // Emptying mods first keeps extraction from hitting existing files; if mods is
                // absent, ExtractToDirectory creates it.
                if (Directory.Exists(mcpath + "/mods"))
                {
                    string moddir = mcpath + "/mods";
                    WriteLine("[+] Suppréssion /mods");
                    Directory.Delete(moddir, true);
                    Directory.CreateDirectory(mcpath + "/mods");
                    WriteLine("[+] Création /mods");
                }
                
                string downloadPath = Application.StartupPath + "/latest.zip";
                string unpackPath = mcpath + "/mods";
                WriteLine("[+] EXTRACTING.......");
                System.Threading.Thread.Sleep(2000);
                System.IO.Compression.ZipFile.ExtractToDirectory(downloadPath, unpackPath);
                WriteLine("[+] Extraction réussie");
                WriteLine("[+] ?MO/?MO extraits");
                WriteLine("[+] " + mcpath + "/mods < path");
                WriteLine("--- UPACK TASK END ---");
                
                ForegroundColor = ConsoleColor.Green;
                WriteLine("[+] Mise a jour terminée!");
                ReadLine();
            }
            catch (Exception ex)
            {
                // A failure after the delete can leave mods empty or partly extracted.
                ProjectData.SetProjectError(ex);
                ForegroundColor = ConsoleColor.Red;
                WriteLine("[FATAL] ERREUR!");
                WriteLine(ex);
                ReadLine();
                ProjectData.ClearProjectError();
            }
        }
    }
}
