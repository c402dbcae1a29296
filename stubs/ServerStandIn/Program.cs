// Stand-in for the document server's process: mono ServerStandIn.exe --apps DIR --data DIR [--license-msg-server URL].
using CyviRel.Common.Types;
using System;
using System.IO;

namespace ServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string applicationsFolder = null;
            string dataFolder = null;
            string licensingMessageServer = "http://127.0.0.1:8990/";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--apps": applicationsFolder = args[i + 1]; break;
                    case "--data": dataFolder = args[i + 1]; break;
                    case "--license-msg-server": licensingMessageServer = args[i + 1]; break;
                }
            }
            if (applicationsFolder == null || dataFolder == null)
            {
                Console.Error.WriteLine("usage: mono ServerStandIn.exe --apps DIR --data DIR [--license-msg-server URL]");
                return 2;
            }

            // The vault's events, and the registry of this server, are kept under the data folder.
            Directory.CreateDirectory(dataFolder);
            SetDefault("CYVIREL_EVENTLOG", Path.GetFullPath(Path.Combine(dataFolder, "events.log")));
            SetDefault("MONO_REGISTRY_PATH", Path.GetFullPath(Path.Combine(dataFolder, "registry")));

            using (var server = new Server(applicationsFolder, dataFolder))
            {
                server.SetLicensingMessageServer(licensingMessageServer);

                // This server has no licence for the intelligent metadata layer.
                server.Start(new ServiceHostInitializationContext { IntelligentMetadataLayerLicenseValid = false });
                Console.WriteLine("vault {0} {1}: {2} applications; events in {3}", server.Vault.Name, server.Vault.GetGUID(), server.Definitions.Count, ServerVaultDataAccess.EventLogPath);
                string line;
                while (!server.Quitting && (line = Console.ReadLine()) != null)
                {
                    Console.WriteLine(server.Execute(line));
                }
            }
            return 0;
        }

        private static void SetDefault(string variable, string value)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            {
                Environment.SetEnvironmentVariable(variable, value);
            }
        }
    }
}
