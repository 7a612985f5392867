using System;
using System.IO;
using Xunit;

namespace NekoSpec.Tests
{
    // Points Mono's registry at the sample tree in stubs/ before the first registry read; the tests
    // that read the machine share it and run one at a time.
    public class SampleMachine
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(App).Assembly.Location);

        public SampleMachine()
        {
            var d = new DirectoryInfo(Bin);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(d.FullName, "stubs", "registry"));
        }

        // Runs body with the stand-in reading the machine file written from lines.
        public static void With(string lines, Action body)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, lines);
            Environment.SetEnvironmentVariable("NEKOSPEC_MACHINE", path);
            try { body(); }
            finally { Environment.SetEnvironmentVariable("NEKOSPEC_MACHINE", null); File.Delete(path); }
        }
    }

    [CollectionDefinition("sample machine")]
    public class SampleMachineCollection : ICollectionFixture<SampleMachine> { }
}
