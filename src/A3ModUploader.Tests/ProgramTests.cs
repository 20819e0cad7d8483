/*
 * Tests run the uploader's Program against a throwaway working folder that makeFolder builds with
 * a config, a mod list and one mod folder. Each test builds the folder and moves the current
 * directory into its run subfolder, so the relative config path resolves there. SP.Init must then
 * load that config before any direct Program call. The upload test also starts a local FTP server
 * and checks that the mod folders and the generated mod config arrive under the remote base
 * directory.
 */
namespace A3ModUploader.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using Parameter;

    using Xunit;

    public class ProgramTests //SP is static: every test that uses it stays in this class
    {
        /// <summary>
        /// Absolute remote directory: it is written into the config, and the upload test appends it
        /// to the FTP root to find the uploaded files.
        /// </summary>
        private const string basedir = "/home/obvafen/enfusion/Server_Config/Mods";

        private static string makeFolder(string modlist)
        {
            // A random temp name gives each test its own folder, though the current directory set
            // below is shared by the whole process.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "etc"));
            Directory.CreateDirectory(Path.Combine(dir, "run"));
            Directory.CreateDirectory(Path.Combine(dir, "mod", "addons"));
            Directory.CreateDirectory(Path.Combine(dir, "mod", "keys"));
            File.WriteAllText(Path.Combine(dir, "mod", "addons", "main.pbo"), "pbo");
            File.WriteAllText(Path.Combine(dir, "mod", "keys", "main.bikey"), "key");
            File.WriteAllText(Path.Combine(dir, "modlist.txt"), modlist);
            File.WriteAllText(Path.Combine(dir, "etc", "config.cfg"), "host=127.0.0.1\nport=21\nuser=obvafen\npass=secret\nbasedir=" + basedir
                + "\ndownloadpath=" + dir + "\nloadfile=modlist.txt\nconffile=config_mh.cpp\nlink=" + dir + "/mod\nmaxlen=10\n");
            Directory.SetCurrentDirectory(Path.Combine(dir, "run")); //the program reads ../etc/config.cfg
            return dir;
        } //a working folder with a config, a mod list and one mod folder

        [Fact]
        public void SetupWritesItsDefaultsIntoTheConfigFile()
        {
            string dir = makeFolder("");
            // setup rewrites the file: host loses the value makeFolder wrote, while port and
            // maxlen keep theirs.
            Program.Main(new[] { "setup" });
            string[] lines = File.ReadAllLines(Path.Combine(dir, "etc", "config.cfg"));
            Assert.Contains("host=203.0.113.9", lines);
            Assert.Contains("port=21", lines);
            Assert.Contains("maxlen=10", lines);
        }

        [Fact]
        public void NamesAreShortenedToMaxlen()
        {
            string dir = makeFolder("@ace\n@a_long_mod_name\n");
            // SP holds the parameters statically, so it must be loaded from this test's config
            // before Program reads maxlen.
            SP.Init("../etc/config.cfg");
            var mods = new List<mod> { new mod(), new mod(), new mod() };
            // The blank second line leaves mods[1] unnamed; with maxlen 10 the long name keeps its
            // first 7 characters and gains "...", 10 in all.
            Program.GetModData(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("@ace\n\n@a_very_long_name\n"))), mods);
            Assert.Equal("@ace", mods[0].sname);
            Assert.Null(mods[1].name);
            Assert.Equal("@a_very_long_name", mods[2].name);
            Assert.Equal("@a_very...", mods[2].sname);

            Assert.Equal("@CBA_A3", Program.SimpName(@"C:\Arma 3\!Workshop\@CBA_A3"));

            Program.createModline(new List<mod> { new mod(), new mod() }); //a name cut shorter than maxlen-3 by its backslash rule
            string text = File.ReadAllText(Path.Combine(dir, "config_mh.cpp"));
            // Removing carriage returns lets the comparison pass whatever line ending the writer
            // uses.
            Assert.Equal("host=\"127.0.0.1\"\ndir=\".\"\nport=\"21\"\n\nclass Mods {\n\n        class @ace\n        {\n            dir=\"@ace\";\n        };"
                + "\n\n        class _name...\n        {\n            dir=\"_name...\";\n        };\n};", text.Replace("\r", ""));
        }

        [Fact]
        public void RunUploadsEachModAndTheModConfig()
        {
            string dir = makeFolder("@CBA_A3\n\n@a_long_mod_name\n");
            SP.Init("../etc/config.cfg");
            SP.UpdateValue("loadfile", dir + "/modlist.txt"); //an absolute loadfile, as setup stores one
            string root = Path.Combine(dir, "ftp");
            // Plain concatenation is used, not Path.Combine, because basedir starts with a slash
            // and Path.Combine would drop root.
            Directory.CreateDirectory(root + basedir);
            // The server listens on the config's host and port, allows writes (-w), accepts the
            // config's user and password, and serves root as its top directory.
            var server = Process.Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -w -u obvafen -P secret -d " + root);
            try
            {
                // Waits until the server accepts a connection; the filter lets failures retry 100
                // times, 100 ms apart, after which the SocketException fails the test.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 21).Dispose();
                        break;
                    }
                    catch (SocketException) when (i < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
                Program.Main(new string[0]);
            }
            finally
            {
                // Killing the server in finally frees the port even when Main throws.
                server.Kill();
            }
            Assert.Contains("class @CBA_A3", File.ReadAllText(Path.Combine(dir, "config_mh.cpp")));
            // "_name..." is the shortened folder name expected for @a_long_mod_name.
            foreach (string m in new[] { "@CBA_A3", "_name..." })
            {
                Assert.True(File.Exists(root + basedir + "/" + m + "/addons/main.pbo"), m);
                Assert.True(File.Exists(root + basedir + "/" + m + "/keys/main.bikey"), m);
            }
            Assert.True(File.Exists(root + basedir + "/config_mh.cpp"));
        }
    }
}
