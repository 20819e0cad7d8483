/*
 * Reads a list of mod paths from a load file, writes a config file with one class entry per mod,
 * uploads each mod's addons and keys folders over FTP, and then uploads that config file. Main
 * relies on SP.Init running before any SP.value lookup, and on createModline writing the config
 * file before uploadMods sends it. The mods list has one entry per load-file line. Blank lines
 * stay as default entries with a null name, which uploadMods skips. Passing "setup" as the first
 * argument only stores default values and skips the upload run.
 */
namespace A3ModUploader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Parameter;

    using FluentFTP;

    /// <summary>
    /// Connection details handed to GetAllFtpFiles; port is kept as text.
    /// </summary>
    public struct fconnect
    {
        public string host;
        public string port;
        public string user;
        public string pass;
        public string basedir;
    }
    /// <summary>
    /// sname is the cut-off name from GetModData; the other methods derive their own shortened name
    /// from the full path.
    /// </summary>
    public struct mod
    {
        public string name;
        public string sname;
        public int ID;
    } //struct to store mod data

    internal class Program
    {
        public static void Main(string[] args)
        {
            // Setup mode returns right after storing defaults, so nothing is read or uploaded in
            // the same run.
            if (args.Length > 0 && args[0] == "setup")
            {
                setup();
                return;
            }

            SP.Init(@"../etc/config.cfg"); //creates parameters from the config file
            string filepath = Path.Combine(SP.value("downloadpath"), SP.value("loadfile")); //an absolute loadfile stands alone
            // The lines are only counted here, and GetModData reopens the same file to fill the
            // entries, so both reads see the same number of lines.
            List<mod> mods = File.ReadAllLines(filepath).Select(l => new mod()).ToList(); //one entry for each line of the mod list
            GetModData(new StreamReader(filepath), mods);
            createModline(mods);
            uploadMods(mods);
        }

        /// <summary>
        /// Overwrites stored values with fixed defaults after SP.Init, so it must run before those
        /// keys are read.
        /// </summary>
        public static void setup()
        {
            SP.Init(@"../etc/config.cfg"); //creates parameters from the config file

            SP.UpdateValue("uploadedmods", @""""); //reset the average mod link list
            SP.UpdateValue("downloadpath", @"C:/download");
            SP.UpdateValue("confpath", @"C:/Users/altevik/Documents/OFP/Users/Main/config_mh.cpp");
            SP.UpdateValue("loadfile", @"C:/Users/altevik/Documents/OFP/print_config_mh.cpp");
            SP.UpdateValue("basedir", "/home/obvafen/enfusion/Server_Config/Mods");
            SP.UpdateValue("host", @"203.0.113.9");
            SP.UpdateValue("user", @"obvafen");
            SP.UpdateValue("pass", @"<ftp-password>");
            SP.UpdateValue("port", "21"); //to change in case it's changed

        }

        public static void GetModData(StreamReader reader, List<mod> mods)
        {
            mod mod;
            for (int i = 0; i < mods.Count; i++)
            {
                string str = reader.ReadLine();
                str = str.Trim();
                if (str.Length <= 0)
                    continue;
                string t = "";
                if (str.Length > SP.valueToInt("maxlen"))
                {
                    t = str.Substring(0, SP.valueToInt("maxlen") - 3) + "...";
                }
                else
                {
                    t = str;
                }

                mod = new mod();
                mod.name = str;
                mod.sname = t;
                mods[i] = mod;
            }
            // Closes the reader passed in, so the caller must not reuse it.
            reader.Close();
        } //Gets the mod data from loadfile and stores it into the mod struc to later be converted into a string sent to confpath

        /// <summary>
        /// Drops everything up to and including the first backslash until the name fits maxlen.
        /// With no backslash, it drops the first maxlen+1 characters, which the loop condition
        /// keeps in range.
        /// </summary>
        public static string SimpName(string name)
        {

            while (name.Length > SP.valueToInt("maxlen"))
            {
                int i = name.IndexOf(@"\",StringComparison.Ordinal);
                if (i < 0)
                {
                    i = SP.valueToInt("maxlen");
                }
                name = name.Substring(i + 1);

            }

            return name;

        }
        
        public static void createModline(List<mod> mods)
        {
            // The output goes to downloadpath/conffile, the same path uploadMods later uploads.
            StreamWriter writer = new StreamWriter(SP.value("downloadpath")+@"/"+SP.value("conffile"));

            // The header holds the quoted host, a dir of ".", and the quoted port, and then opens
            // the Mods class.
            var data = @"host="""+SP.value("host")+@"""
dir="".""
port="""+SP.value("port")+@"""" +

@"

class Mods {";

            string filepath = Path.Combine(SP.value("downloadpath"), SP.value("loadfile"));

            FileInfo file = new FileInfo(filepath);
            // Rereads the load file instead of using the stored names; mods only sets how many
            // lines are read.
            StreamReader reader = file.OpenText();
            for (int i = 0; i < mods.Count; i++)
            {

                string str = reader.ReadLine();
                str = str.Trim();
                if (str.Length <= 0)
                    continue;
                string t = str;
                // Same shortening as SimpName. With maxlen 10, "C:\mods\@cba" becomes "mods\@cba"
                // after one pass.
                while (t.Length > SP.valueToInt("maxlen"))
                {
                    int n = t.IndexOf(@"\",StringComparison.Ordinal);
                    if (n < 0)
                    {
                        n = SP.valueToInt("maxlen");
                    }
                    t = t.Substring(n + 1);

                }

                // The ellipsis depends on the original length. In the example above, 12 > 10, so t
                // becomes "mods\@c..." (min(9, 7) chars plus "...").
                if (str.Length > SP.valueToInt("maxlen"))
                {
                    t = t.Substring(0, Math.Min(t.Length, SP.valueToInt("maxlen") - 3)) + "...";
                }

                // Each mod becomes a class whose name and dir are both the shortened name.
                data += @"

        class " + t + @"
        {
            dir="""+t+@""";
        };";

            }
            data += "\n};";
            reader.Close();
            writer.Write(data);
            
            writer.Close();
        } //takes the information in the 2 config texts and formats it into SD's lingo

        public static void uploadMods(List<mod> mods)
        {
            fconnect fc = new fconnect();
            fc.host = SP.value("host");
            fc.user = SP.value("user");
            fc.pass = SP.value("pass");
            fc.basedir = SP.value("basedir");
            var FileNames = new List<string>();
            for (int i = 0; i < mods.Count; i++)
            {
                if (mods[i].name == null)
                    continue;
                // Repeats createModline's shortening, so each remote folder name matches the dir
                // written into the config.
                string t = mods[i].name;
                while (t.Length > SP.valueToInt("maxlen"))
                {
                    int n = t.IndexOf(@"\");
                    if (n < 0)
                    {
                        n = SP.valueToInt("maxlen");
                    }
                    t = t.Substring(n + 1);

                }

                if (mods[i].name.Length > SP.valueToInt("maxlen"))
                {
                    t = t.Substring(0, Math.Min(t.Length, SP.valueToInt("maxlen") - 3)) + "...";
                }

                Console.WriteLine("Uploading your files to " + fc.host + @"/" + t + ".");
                // Each call opens its own FTP connection.
                var filelist1 = GetAllFtpFiles(fc.basedir + @"/" + t, ref fc);

                for (int j = 0; j < filelist1.Count; j++)
                {
                    FileNames.Add(filelist1[j]);
                }

            }
            Console.WriteLine("Successfully uploaded files to FTP server!");

            // Runs after every mod folder has been sent and uploads the local config file as
            // config_mh.cpp into a fixed remote directory.
            using (var cl = new FtpClient(fc.host, fc.user, fc.pass))
            {
                cl.AutoConnect();
                cl.SetWorkingDirectory("/home/obvafen/enfusion/Server_Config/Mods/");
                cl.UploadFile(SP.value("downloadpath") + @"/" + SP.value("conffile"), "config_mh.cpp", createRemoteDir: true);
                cl.Disconnect();
            }
        }

        /// <summary>
        /// Uploads the local link/addons and link/keys folders into the same subfolders under
        /// ParentFolderpath and returns the names from the upload results. The local source is the
        /// same for every call; only the remote target changes.
        /// </summary>
        public static List<string> GetAllFtpFiles(string ParentFolderpath, ref fconnect fc)
        {
            var result = new List<string>();
            using (var cl = new FtpClient(fc.host, fc.user, fc.pass))
            {
                cl.AutoConnect();
                IEnumerable<FtpResult> enumerateFiles = cl.UploadDirectory(SP.value("link") + @"/addons", ParentFolderpath + "/addons");
                result.AddRange(enumerateFiles.Select(f => f.Name));
                IEnumerable<FtpResult> enumerateKeys = cl.UploadDirectory(SP.value("link") + @"/keys", ParentFolderpath + "/keys");
                result.AddRange(enumerateKeys.Select(f => f.Name));
            }
            return result;
        }

    }
}
