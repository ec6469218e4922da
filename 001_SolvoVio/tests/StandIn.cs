using System;
using System.IO;
using System.Text.Json;

namespace SolvoVio.Tests
{
    /// <summary>
    /// Where the services that .ci/run starts are: the controller stand-in (its account and
    /// password from stubs/Controller/controller.json) and sshd (SCP_TEST_PORT, SCP_TEST_USER,
    /// SCP_TEST_PASSWORD and SCP_TEST_DIR, a folder of that user), both on this machine.
    /// </summary>
    static class StandIn
    {
        public const string Host = "localhost";
        public static readonly string Account, Password;

        static StandIn()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "Controller", "controller.json")))
                dir = Path.GetDirectoryName(dir);
            JsonElement settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "stubs", "Controller", "controller.json"))).RootElement;
            Account = settings.GetProperty("Account").GetString();
            Password = settings.GetProperty("Password").GetString();
        }

        public static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: start sshd as .ci/run does");

        public static string TempFile(string name, string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            return Path.Combine(folder, name);
        }
    }
}
