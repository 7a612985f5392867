using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NekoSpec.Tests
{
    [Collection("sample machine")]
    public class CollectTests
    {
        static Row Find(Collect.Result r, string name) { return r.Rows.Single(x => x.Name == name); }

        [Fact]
        public void SampleMachineGivesTheRowsItsDataImplies()
        {
            var r = Collect.Run();
            Assert.Equal("Windows 11 Pro 23H2　11th Gen Core i5-1135G7　メモリ 8 GB　SSD 256 GB", r.Summary);
            Assert.Equal("PF3KQ7ZB", Find(r, "シリアル番号").Value);
            Assert.Equal("8 GB・3200 MT/s", Find(r, "　1枚目").Value);
            Assert.Equal("1 / 2 使用", Find(r, "差し込み口").Value);
            var disk = Find(r, "SAMSUNG MZVLB256HBHQ-000L7");
            Assert.Equal("256 GB・SSD（NVMe）", disk.Value);
            Assert.Equal("健康", disk.Note);
            Assert.StartsWith("専用メモリ 128 MB", Find(r, "グラフィック").Note);
            Assert.Equal("87%", Find(r, "元気さ").Value);
            Assert.Equal("○ 最新の Windows 11 にできます", Find(r, "Windows Update の判定").Value);
            Assert.Equal("Windows 11 の条件", r.Rows.Last().Group);
        }

        [Fact]
        public void SelfBuiltPcWithoutBatteryAndAWarningDisk()
        {
            // Each [Class] header starts a new instance, so the two Win32_PhysicalMemory headers
            // give two modules, and the second carries only Capacity.
            SampleMachine.With(@"
[Win32_ComputerSystem]
Manufacturer=To be filled by O.E.M.
Model=To be filled by O.E.M.
[Win32_ComputerSystemProduct]
Version=To be filled by O.E.M.
IdentifyingNumber=SN7H2K9Q
[Win32_BIOS]
SMBIOSBIOSVersion=1203
ReleaseDate=2018
SerialNumber=Default string
[Win32_BaseBoard]
Manufacturer=ASUSTeK COMPUTER INC.
Product=PRIME B250M-A
[Win32_Processor]
Name=Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz
[Win32_PhysicalMemory]
Capacity=17179869184
ConfiguredClockSpeed=0
Speed=2400
PartNumber=
[Win32_PhysicalMemory]
Capacity=17179869184
[Win32_PhysicalMemoryArray]
MemoryDevices=2
[MSFT_PhysicalDisk]
FriendlyName=WDC WD10EZEX-08WN4A0
Size=1000204886016
MediaType=3
BusType=11
HealthStatus=1
[Win32_VideoController]
Name=Microsoft Basic Display Adapter
", () =>
            {
                var r = Collect.Run();
                // Two modules of 17179869184 bytes are 16 GiB each, 32 GB in all, and
                // 1000204886016 bytes are about 1.0002e12, shown as 1 TB.
                Assert.Equal("Windows 11 Pro 23H2　Core i7-7700　メモリ 32 GB　HDD 1 TB", r.Summary);
                Assert.DoesNotContain(r.Rows, x => x.Name == "メーカー" || x.Name == "型番" || x.Name == "製品名");
                var board = Find(r, "マザーボード");
                Assert.Equal("ASUSTeK COMPUTER INC. PRIME B250M-A", board.Value);
                Assert.Equal("自作パソコン", board.Note);
                Assert.Equal("SN7H2K9Q", Find(r, "シリアル番号").Value);
                Assert.Null(Find(r, "BIOS").Note);
                Assert.Equal("16 GB・2400 MT/s", Find(r, "　1枚目").Value);
                Assert.Null(Find(r, "　1枚目").Note);
                // MemoryDevices=2 with two modules fitted leaves no free slot.
                Assert.Equal("空きなし（増やすには差しかえ）", Find(r, "差し込み口").Note);
                var disk = Find(r, "WDC WD10EZEX-08WN4A0");
                // MediaType 3 with BusType 11 gives the same HDD (SATA) kind as DiskKind(3, 11) in
                // LogicTests.
                Assert.Equal("1 TB・HDD（SATA）", disk.Value);
                Assert.Equal("⚠ 注意（早めにバックアップ）", disk.Note);
                // HealthStatus=1 is expected to give the warning note and level 2.
                Assert.Equal(2, disk.Level);
                Assert.DoesNotContain(r.Rows, x => x.Group == "バッテリー" || x.Name == "グラフィック" || x.Name == "増やせる上限");
            });
        }

        [Fact]
        public void SelfTestPassesWhenRunAsAUserRunsIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nekospec-selftest");
            Directory.CreateDirectory(dir);
            var start = new ProcessStartInfo("mono", "NekoSpec.exe --selftest \"" + dir + "\"")
            {
                WorkingDirectory = SampleMachine.Bin, UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var p = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("ALL OK", output);
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
