/*
 * Checks Logic's pure helpers with fixed inputs: size and name formatting, the Windows 11 CPU
 * judgement, memory and disk kind codes, battery health, uptime, masking, the report text and
 * search matching. None of these reads the machine, so the class sits outside the sample machine
 * collection.
 */
using System;
using Xunit;

namespace NekoSpec.Tests
{
    public class LogicTests
    {
        [Fact]
        public void SizesUseBinaryUnitsAndRetailSizesSnapToSteps()
        {
            Assert.Equal("?", Logic.Size(0));
            // Binary units: 1536 / 1024 = 1.5, so a fraction is kept here, while 150.4 GiB is
            // expected as a whole 150.
            Assert.Equal("1 KB", Logic.Size(1024));
            Assert.Equal("1.5 KB", Logic.Size(1536));
            Assert.Equal("150 GB", Logic.Size(150.4 * 1024 * 1024 * 1024));
            Assert.Equal("2048 TB", Logic.Size(2048.0 * 1024 * 1024 * 1024 * 1024));
            Assert.Equal("?", Logic.RetailSize(-1));
            // Decimal units as sold: 256060514304 / 1e9 is about 256.06, shown as 256 GB, and
            // 2000398934016 is about 2.0004e12, shown as 2 TB.
            Assert.Equal("256 GB", Logic.RetailSize(256060514304));
            Assert.Equal("300 GB", Logic.RetailSize(300.2e9));
            Assert.Equal("2 TB", Logic.RetailSize(2000398934016));
            Assert.Equal("1.5 TB", Logic.RetailSize(1.5e12));
            Assert.Equal("12 TB", Logic.RetailSize(12.3e12));
        }

        [Fact]
        public void CpuNamesDropMarksAndSuffixesAndKeepTheClock()
        {
            // The trademark marks and the word CPU are dropped, and the clock after @ moves into
            // full-width brackets.
            Assert.Equal("Intel Core i7-8550U（1.80GHz）", Logic.CpuName("Intel(R) Core(TM) i7-8550U CPU @ 1.80GHz"));
            Assert.Equal("AMD Ryzen 7 3700X", Logic.CpuName("AMD Ryzen 7 3700X 8-Core Processor"));
            Assert.Equal("AMD Ryzen 5 3500U", Logic.CpuName("AMD Ryzen 5 3500U Processor with Radeon Vega Mobile Graphics"));
            Assert.Equal("?", Logic.CpuName(" "));
        }

        [Fact]
        public void Windows11CpuJudgementFollowsTheGeneration()
        {
            // Without a Gen prefix, the generation comes from the leading digit of the model, so
            // 8250U gives 8; Core Ultra counts as 14.
            Assert.Equal(8, Logic.IntelGen("Intel Core i5-8250U"));
            Assert.Equal(12, Logic.IntelGen("12th Gen Intel Core i7-12700"));
            Assert.Equal(11, Logic.IntelGen("11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz"));
            Assert.Equal(14, Logic.IntelGen("Intel Core Ultra 7 155H"));
            Assert.Null(Logic.IntelGen("Intel Celeron N4020"));
            Assert.False(Logic.Win11Cpu("Intel Core i7-7700"));
            Assert.True(Logic.Win11Cpu("11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz"));
            Assert.True(Logic.Win11Cpu("AMD Ryzen 5 3600"));
            Assert.False(Logic.Win11Cpu("AMD Ryzen 7 1700"));
            Assert.True(Logic.Win11Cpu("AMD Ryzen AI 9 HX 370"));
            Assert.True(Logic.Win11Cpu("Snapdragon X Elite"));
            // Win11Cpu returns null rather than false when the generation cannot be told, as for a
            // Celeron or a null name.
            Assert.Null(Logic.Win11Cpu("Intel Celeron N4020"));
            Assert.Null(Logic.Win11Cpu(null));
        }

        [Fact]
        public void WindowsNameFollowsTheBuild()
        {
            // The build number decides the major version: 22631 gives Windows 11 even though the
            // caption says Windows 10, and the feature version is appended.
            Assert.Equal("Windows 11 Pro 23H2", Logic.WinName("Windows 10 Pro", 22631, "23H2"));
            Assert.Equal("Windows 10 Pro", Logic.WinName("Windows 10 Professional", 19045, ""));
            Assert.Equal("Windows", Logic.WinName(null, 0, null));
        }

        [Fact]
        public void MemoryAndDiskKindsComeFromTheirCodes()
        {
            Assert.Equal("DDR4", Logic.MemType(26));
            Assert.Equal("LPDDR5", Logic.MemType(35));
            Assert.Equal("", Logic.MemType(0));
            // DiskKind takes the media type, then the bus type: media 0 with bus 17 still gives an
            // NVMe SSD, while media 0 with bus 11 gives ?.
            Assert.Equal("SSD（NVMe）", Logic.DiskKind(0, 17));
            Assert.Equal("HDD（SATA）", Logic.DiskKind(3, 11));
            Assert.Equal("SSD・USB", Logic.DiskKind(4, 7));
            Assert.Equal("USB", Logic.DiskKind(0, 7));
            Assert.Equal("SCM", Logic.DiskKind(5, 0));
            Assert.Equal("?", Logic.DiskKind(0, 11));
        }

        [Fact]
        public void BatteryHealthAndUptime()
        {
            // Health is the second value over the first, in percent: 42000 / 50000 = 84. A ratio
            // of 52000 / 50000 is capped at 100, and a zero on either side gives null.
            Assert.Equal(84, Logic.BatteryHealth(50000, 42000));
            Assert.Equal(100, Logic.BatteryHealth(50000, 52000));
            Assert.Null(Logic.BatteryHealth(0, 42000));
            Assert.Null(Logic.BatteryHealth(50000, 0));
            // Minutes are truncated, not rounded, so 59.9 minutes give 59分, and 26 hours give
            // 1日2時間.
            Assert.Equal("59分", Logic.Uptime(TimeSpan.FromMinutes(59.9)));
            Assert.Equal("1時間30分", Logic.Uptime(TimeSpan.FromMinutes(90)));
            Assert.Equal("1日2時間", Logic.Uptime(TimeSpan.FromHours(26)));
        }

        [Fact]
        public void MaskingAndPlaceholderValues()
        {
            Assert.Equal("PF******", Logic.Mask("PF3KQ7ZB"));
            // A four-character text is expected to be fully masked with full-width stars, while
            // the eight-character serial keeps its first two characters.
            Assert.Equal("＊＊＊＊", Logic.Mask("ab12"));
            Assert.Equal("", Logic.Mask(""));
            Assert.True(Logic.Junk(" To be filled by O.E.M. "));
            Assert.True(Logic.Junk("0000 0000"));
            Assert.True(Logic.Junk(null));
            Assert.False(Logic.Junk("PF3KQ7ZB"));
        }

        [Fact]
        public void ReportGroupsRowsAndMasksSecretsOnlyWhenAsked()
        {
            var rows = new[]
            {
                new Row { Group = "パソコン", Name = "メーカー", Value = "LENOVO" },
                new Row { Group = "パソコン", Name = "シリアル番号", Value = "PF3KQ7ZB", Note = "保証", Secret = true },
                new Row { Group = "メモリ", Name = "合計", Value = "8 GB", Note = "" },
            };
            string head = "【パソコンの仕様】2026-12-13 09:05 ネコPCしらべ\r\n";
            string body = "\r\n■ パソコン\r\nメーカー: LENOVO\r\nシリアル番号: {0}（保証）\r\n\r\n■ メモリ\r\n合計: 8 GB\r\n";
            var now = new DateTime(2026, 12, 13, 9, 5, 0);
            // The second argument masks secret rows; rows are grouped under ■ headings, a note
            // goes in full-width brackets, and an empty or absent note is left out.
            Assert.Equal(head + string.Format(body, "PF******"), Logic.Report(rows, true, now));
            Assert.Equal(head + string.Format(body, "PF3KQ7ZB"), Logic.Report(rows, false, now));
        }

        [Fact]
        public void SearchNeedsEveryWordInGroupNameOrValue()
        {
            var row = new Row { Group = "メモリ", Name = "合計", Value = "8 GB", Note = "DDR4" };
            Assert.True(Logic.Hit(row, ""));
            // Words split on ASCII or full-width spaces and match regardless of case, and each
            // word must appear in the group, name or value; the note is not searched, so DDR4
            // fails.
            Assert.True(Logic.Hit(row, "メモリ gb"));
            Assert.True(Logic.Hit(row, "合計　8"));
            Assert.False(Logic.Hit(row, "メモリ DDR4"));
        }
    }
}
