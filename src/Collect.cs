/*
 * Builds a profile of the local machine's hardware and Windows setup as a list of grouped rows
 * plus a one-line summary. Run queries WMI through Q, reads the 64-bit HKLM registry view through
 * Reg, and calls a few native Win32 and TPM functions. It passes each finding to a local add
 * helper that drops blank values. Each lookup swallows its own exceptions and falls back to an
 * empty string, zero or null, so a missing class, key or DLL only removes or downgrades rows.
 * After the rows are built, the Windows 11 requirement rows may be moved to the top, and the
 * summary is assembled from values already computed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NekoSpec
{
    public static class Collect
    {
        /// <summary>
        /// Returns milliseconds since boot; Run reads it three times for the uptime row, its note
        /// and its level.
        /// </summary>
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        /// <summary>
        /// Run treats an output of 1 as legacy BIOS and 2 as UEFI, and anything else, including the
        /// untouched default 0, as unknown.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool GetFirmwareType(out int t);
        [DllImport("tbs.dll")] static extern uint Tbsi_GetDeviceInfo(uint size, out TpmInfo info);
        /// <summary>
        /// Sequential layout of four uints filled by Tbsi_GetDeviceInfo; only tpmVersion is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct TpmInfo { public uint structVersion, tpmVersion, tpmInterfaceType, tpmImpRevision; }
        /// <summary>
        /// A class, so it is marshalled by reference; len must hold the structure size before the
        /// call: 2 uints (8 bytes) plus 7 ulongs (56 bytes) gives 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] class MemStatus { public uint len = 64; public uint load; public ulong total, avail, tp, ap, tv, av, ae; }
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);

        /// <summary>
        /// Materialises the results inside the try, so an invalid namespace or missing class yields
        /// an empty list instead of throwing; a null namespace uses the default WMI scope.
        /// </summary>
        static IEnumerable<ManagementBaseObject> Q(string ns, string wql)
        {
            var list = new List<ManagementBaseObject>();
            try { using (var s = new ManagementObjectSearcher(ns, wql)) foreach (var o in s.Get()) list.Add(o); }
            catch { }
            return list;
        }
        /// <summary>
        /// Yields "" for a missing property, a null value or any exception, and trims whatever it
        /// returns, so callers can test Length without null checks.
        /// </summary>
        static string S(ManagementBaseObject o, string p) { try { var v = o[p]; return v == null ? "" : v.ToString().Trim(); } catch { return ""; } }
        /// <summary>
        /// Non-numeric or empty text becomes 0, for example Capacity "8589934592" gives 8589934592
        /// and "" gives 0; callers treat 0 as "unknown".
        /// </summary>
        static long L(ManagementBaseObject o, string p) { long v; return long.TryParse(S(o, p), out v) ? v : 0; }
        static object Reg(string key, string name)
        {
            // The 64-bit view is opened explicitly so a 32-bit process still sees native keys; the
            // raw value object is returned, so a DWORD arrives as int.
            try { using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key)) return k == null ? null : k.GetValue(name); }
            catch { return null; }
        }

        public class Result { public List<Row> Rows = new List<Row>(); public string Summary = ""; }

        public static Result Run()
        {
            var r = new Result(); var rows = r.Rows;
            // Row columns in order: group, name, value, note, secret, level; Run uses level 0 for
            // plain rows, 1 for good results and 2 for warnings, and marks the serial number and
            // machine name secret.
            Action<string, string, string, string, bool, int> add = (g, n, v, note, secret, lv) =>
            {
                // A blank value drops the whole row, even when a note was supplied.
                if (!string.IsNullOrWhiteSpace(v)) rows.Add(new Row { Group = g, Name = n, Value = v, Note = note, Secret = secret, Level = lv });
            };

            // パソコン・マザーボード
            var cs = Q(null, "SELECT Manufacturer,Model,SystemFamily FROM Win32_ComputerSystem").FirstOrDefault();
            var prod = Q(null, "SELECT Version,IdentifyingNumber FROM Win32_ComputerSystemProduct").FirstOrDefault();
            var bios = Q(null, "SELECT SMBIOSBIOSVersion,ReleaseDate,SerialNumber FROM Win32_BIOS").FirstOrDefault();
            var bb = Q(null, "SELECT Manufacturer,Product FROM Win32_BaseBoard").FirstOrDefault();
            string mfr = cs == null ? "" : S(cs, "Manufacturer");
            string model = cs == null ? "" : S(cs, "Model");
            string pname = prod == null ? "" : S(prod, "Version");
            if (!NekoSpec.Logic.Junk(mfr)) add("パソコン", "メーカー", mfr, null, false, 0);
            if (!NekoSpec.Logic.Junk(model)) add("パソコン", "型番", model, null, false, 0);
            // The product name is skipped when it repeats or is contained in the model, e.g. model
            // "XYZ 15" with version "XYZ".
            if (!NekoSpec.Logic.Junk(pname) && pname != model && !model.Contains(pname)) add("パソコン", "製品名", pname, null, false, 0);
            // The motherboard row appears only when the maker or model was rejected by Logic.Junk.
            if (bb != null && (NekoSpec.Logic.Junk(model) || NekoSpec.Logic.Junk(mfr)))
                add("パソコン", "マザーボード", (S(bb, "Manufacturer") + " " + S(bb, "Product")).Trim(), "自作パソコン", false, 0);
            string serial = bios == null ? "" : S(bios, "SerialNumber");
            // Falls back to the product's IdentifyingNumber when the BIOS serial is rejected.
            if (NekoSpec.Logic.Junk(serial) && prod != null) serial = S(prod, "IdentifyingNumber");
            if (!NekoSpec.Logic.Junk(serial)) add("パソコン", "シリアル番号", serial, "保証・修理の問い合わせに", true, 0);
            if (bios != null)
            {
                string d = S(bios, "ReleaseDate");
                // ReleaseDate is a CIM datetime such as "20230512000000.000000+000", which becomes
                // the note "2023-05-12"; shorter strings give no note.
                add("パソコン", "BIOS", S(bios, "SMBIOSBIOSVersion"),
                    d.Length >= 8 ? (d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2)) : null, false, 0);
            }
            add("パソコン", "パソコンの名前", Environment.MachineName, null, true, 0);

            // Windows
            int build = 0; int.TryParse(Convert.ToString(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")), out build);
            string windows = NekoSpec.Logic.WinName(Convert.ToString(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName")),
                build, Convert.ToString(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")));
            add("Windows", "版", windows, Environment.Is64BitOperatingSystem ? "64ビット" : "32ビット", false, 0);
            // Joins build and UBR, e.g. 22631 and 3880 give "22631.3880"; a missing UBR leaves a
            // trailing dot.
            add("Windows", "ビルド", build + "." + Convert.ToString(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR")), null, false, 0);
            object inst = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate");
            if (inst is int)
                add("Windows", "入れた日", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((uint)(int)inst).ToLocalTime().ToString("yyyy-MM-dd"), "大きな更新でも変わります", false, 0);
            add("Windows", "起動してから", NekoSpec.Logic.Uptime(TimeSpan.FromMilliseconds(GetTickCount64())),
                GetTickCount64() > 7UL * 86400000 ? "1週間を超えたら再起動すると軽くなることがあります" : null, false, GetTickCount64() > 7UL * 86400000 ? 2 : 0);

            // CPU
            var cpus = Q(null, "SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed FROM Win32_Processor").ToList();
            // The CPU name comes from the first processor, or from the registry when WMI returns
            // none; cname also feeds the Windows 11 CPU check and the summary.
            string cname = cpus.Count > 0 ? S(cpus[0], "Name") : Convert.ToString(Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
            add("CPU", "名前", NekoSpec.Logic.CpuName(cname), cpus.Count > 1 ? cpus.Count + "個" : null, false, 0);
            if (cpus.Count > 0)
                add("CPU", "コア・スレッド", cpus.Sum(c => L(c, "NumberOfCores")) + " コア / "
                    + cpus.Sum(c => L(c, "NumberOfLogicalProcessors")) + " スレッド", null, false, 0);

            // メモリ
            var ms = new MemStatus(); GlobalMemoryStatusEx(ms);
            var dimms = Q(null, "SELECT Capacity,ConfiguredClockSpeed,Speed,SMBIOSMemoryType,DeviceLocator,Manufacturer,PartNumber FROM Win32_PhysicalMemory").ToList();
            var arrays = Q(null, "SELECT MemoryDevices,MaxCapacityEx FROM Win32_PhysicalMemoryArray").ToList();
            // Module capacities are preferred over the OS-visible total; ms.total is used only
            // when this sum is 0.
            long totalB = dimms.Sum(m => L(m, "Capacity"));
            add("メモリ", "合計", NekoSpec.Logic.Size(totalB > 0 ? totalB : (double)ms.total), dimms.Count > 0 ? NekoSpec.Logic.MemType((int)L(dimms[0], "SMBIOSMemoryType")) : "", false, 0);
            add("メモリ", "使っている量", ms.load + "%", "いま", false, ms.load >= 85 ? 2 : 0);
            int slots = (int)arrays.Sum(a => L(a, "MemoryDevices"));
            if (slots > 0 && dimms.Count > 0)
                add("メモリ", "差し込み口", dimms.Count + " / " + slots + " 使用", dimms.Count < slots ? "空きがあるので増やせます" : "空きなし（増やすには差しかえ）", false, 0);
            long cap = arrays.Sum(a => L(a, "MaxCapacityEx"));
            // MaxCapacityEx is in kilobytes, so 67108864 KB × 1024 gives 64 GiB.
            if (cap > 0) add("メモリ", "増やせる上限", NekoSpec.Logic.Size(cap * 1024.0), "目安。確かな値はメーカーの資料で", false, 0);
            int count = 0;
            foreach (var m in dimms)
            {
                count++;
                // The configured speed is preferred, and the rated Speed is used when it is
                // unreported.
                long clk = L(m, "ConfiguredClockSpeed"); if (clk == 0) clk = L(m, "Speed");
                // The full-width space indents each module under the group, and modules are
                // numbered from 1 in WMI order.
                add("メモリ", "　" + count + "枚目", NekoSpec.Logic.Size(L(m, "Capacity")) + (clk > 0 ? "・" + clk + " MT/s" : ""),
                    NekoSpec.Logic.Junk(S(m, "PartNumber")) ? null : (S(m, "Manufacturer") + " " + S(m, "PartNumber")).Trim(), false, 0);
            }

            // ディスク
            var phys = Q(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName,Size,MediaType,BusType,HealthStatus FROM MSFT_PhysicalDisk").ToList();
            foreach (var p in phys)
            {
                // HealthStatus 0 gives a healthy note at level 1, 1 or 2 give warnings at level 2,
                // and any other value gives no note at level 0.
                long h = L(p, "HealthStatus");
                add("ディスク", S(p, "FriendlyName"), NekoSpec.Logic.RetailSize(L(p, "Size")) + "・" + NekoSpec.Logic.DiskKind((int)L(p, "MediaType"), (int)L(p, "BusType")),
                    h == 0 ? "健康" : h == 1 ? "⚠ 注意（早めにバックアップ）" : h == 2 ? "⚠ 異常（すぐバックアップ）" : null,
                    false, h == 0 ? 1 : (h >= 1 && h <= 2) ? 2 : 0);
            }
            foreach (var di in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            {
                // Integer percent used: 45 free of 500 gives 100 − 4500/500 = 91, which warns at
                // 90 or more; Math.Max guards a zero TotalSize.
                int pct = (int)(100 - di.AvailableFreeSpace * 100 / Math.Max(1, di.TotalSize));
                add("ディスク", "　" + di.Name.TrimEnd('\\') + "（" + (di.VolumeLabel.Length > 0 ? di.VolumeLabel : "ローカル ディスク") + "）",
                    "空き " + NekoSpec.Logic.Size(di.AvailableFreeSpace) + " / " + NekoSpec.Logic.Size(di.TotalSize),
                    pct >= 90 ? "⚠ ほぼいっぱい（" + pct + "%）" : pct + "% 使用", false, pct >= 90 ? 2 : 0);
            }

            // GPU・画面
            var vram = Vram();
            // WMI adapter names must exactly match a DriverDesc key from Vram to use the registry
            // size.
            foreach (var g in Q(null, "SELECT Name,DriverVersion,AdapterRAM FROM Win32_VideoController"))
            {
                string gn = S(g, "Name");
                // Names containing "Remote" or "Basic Display" are skipped entirely.
                if (gn.Contains("Remote") || gn.Contains("Basic Display")) continue;
                // On a miss, TryGetValue leaves v at 0, which triggers the AdapterRAM fallback.
                long v; vram.TryGetValue(gn, out v); if (v == 0) v = L(g, "AdapterRAM");
                add("グラフィック・画面", "グラフィック", gn, (v > 0 ? "専用メモリ " + NekoSpec.Logic.Size(v) + "・" : "") + "ドライバー " + S(g, "DriverVersion"), false, 0);
            }
            foreach (var s in Screen.AllScreens)
                add("グラフィック・画面", s.Primary ? "画面（メイン）" : "画面", s.Bounds.Width + " × " + s.Bounds.Height, null, false, 0);

            // バッテリー
            var bs = Q("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData").FirstOrDefault();
            var bf = Q("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity").FirstOrDefault();
            // Health stays null unless both battery classes returned an instance; only the first
            // instance of each is used.
            int? health = (bs != null && bf != null) ? NekoSpec.Logic.BatteryHealth(L(bs, "DesignedCapacity"), L(bf, "FullChargedCapacity")) : null;
            var pw = SystemInformation.PowerStatus;
            // Battery rows appear only when a battery exists and its status is known, so desktop
            // machines get no battery group.
            if (pw.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery && pw.BatteryChargeStatus != BatteryChargeStatus.Unknown)
            {
                // BatteryLifePercent is a 0–1 fraction, so 0.87 shows as "87%".
                add("バッテリー", "いまの充電", (int)(pw.BatteryLifePercent * 100) + "%",
                    pw.PowerLineStatus == PowerLineStatus.Online ? "電源につないでいます" : "バッテリーで動いています", false, 0);
                if (health.HasValue) add("バッテリー", "元気さ", health + "%",
                    "新品の時の容量に比べて。" + (health < 60 ? "交換の目安です" : health < 80 ? "少し減っています" : "十分です"), false, health < 60 ? 2 : 1);
            }

            // Windows 11 の条件
            bool? ok = NekoSpec.Logic.Win11Cpu(cname);
            // tpmRc starts non-zero so a throwing call, such as a missing tbs.dll, counts as "not
            // found".
            uint tpmRc = 1; TpmInfo ti = new TpmInfo();
            try { tpmRc = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf(typeof(TpmInfo)), out ti); } catch { }
            int fw = 0; try { GetFirmwareType(out fw); } catch { }
            object sb = Reg(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // Stays 0 if the system drive cannot be read, which then fails the 64 GB check.
            long sysDriveSize = 0; try { sysDriveSize = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).TotalSize; } catch { }
            Action<string, bool?, string, string> chk = (n, s, yes, no) =>
                add("Windows 11 の条件", n, s == true ? "○ " + yes : (s == false ? "× " + no : "？ " + no), null, false, s == true ? 1 : 2);

            // ここだけは Microsoft 公式の判定表を直接使う
            var appraise = Appraiser();
            // The appraiser verdict overrides Logic.Win11Cpu: Green forces the CPU check true, and
            // a non-Green result forces it false only when the reason mentions CPU; otherwise the
            // earlier value stands.
            if (appraise != null)
            {
                bool comp = appraise.Item1.Equals("Green", StringComparison.OrdinalIgnoreCase);
                string why = appraise.Item2;
                add("Windows 11 の条件", "Windows Update の判定", comp ? "○ 最新の Windows 11 にできます" : "× できない所があります",
                    comp ? null : (why.Length > 0 && why != "None" ? "理由: " + why : null), false, comp ? 1 : 2);
                if (comp) ok = true;
                else if (why.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0) ok = false;
            }
            chk("CPU", ok, "対応している世代", ok == null ? "型番ごとに違うので、Microsoft の対応CPU一覧で確かめてください" : "対応していない世代（第8世代より前・Ryzen 1000 など）");
            // A successful call with tpmVersion 2 passes, a successful call with another version
            // fails, and a failed call is unknown.
            chk("TPM", tpmRc == 0 ? ti.tpmVersion == 2 : (bool?)null, "TPM 2.0 あり", tpmRc == 0 ? "TPM 1.2（2.0 が必要）" : "見つかりません（BIOS の設定で「fTPM」「PTT」を有効にすると出ることがあります）");
            chk("起動のしかた", fw == 2, "UEFI", fw == 1 ? "古い BIOS 方式（UEFI に切り替えが必要）" : "分かりません");
            // Only a value of 1 counts as on; a missing value is unknown.
            chk("セキュアブート", sb != null ? Convert.ToInt32(sb) == 1 : (bool?)null, "オン", sb == null ? "分かりません" : "オフ（対応していれば BIOS でオンにできます）");
            // With module sizes known the threshold is 4L << 30 = 4294967296 bytes; otherwise a
            // lower fixed threshold is applied to the OS-visible total.
            chk("メモリ", totalB > 0 ? (totalB >= 4L << 30) : (ms.total >= 3670016000UL), "4 GB 以上", "4 GB 未満");
            // Decimal gigabytes: 64 × 10⁹ bytes, compared as double.
            chk("ディスク", sysDriveSize >= 64.0 * 1000 * 1000 * 1000, "64 GB 以上", "64 GB 未満");

            // Windows 11 より前なら上に置く
            if (build > 0 && build < 22000)
            {
                // Where keeps the rows' relative order, so the group moves to the front unchanged.
                var moved = rows.Where(x => x.Group == "Windows 11 の条件").ToList();
                rows.RemoveAll(x => x.Group == "Windows 11 の条件");
                rows.InsertRange(0, moved);
            }

            // 要約
            var disk = phys.FirstOrDefault();
            var parts = new[]
            {
                windows,
                NekoSpec.Logic.CpuName(cname).Split('（')[0].Replace("Intel ", "").Replace("AMD ", ""),
                "メモリ " + NekoSpec.Logic.Size(totalB > 0 ? totalB : (double)ms.total),
                disk != null ? NekoSpec.Logic.DiskKind((int)L(disk, "MediaType"), (int)L(disk, "BusType")).Split('（', '・')[0] + " " + NekoSpec.Logic.RetailSize(L(disk, "Size")) : ""
            };
            // Empty parts, such as a missing disk, are dropped before joining with a full-width
            // space.
            r.Summary = string.Join("　", parts.Where(x => x.Length > 0));
            return r;
        }

        // Windows Update が使っている、マイクロソフト公式の判定状況
        static Tuple<string, string> Appraiser()
        {
            // Returns (UpgEx, RedReason) from the first qualifying subkey, or null when the key is
            // absent, no subkey has an UpgEx or any read throws.
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators"))
                {
                    if (root == null) return null;
                    // Only GE* and NI* subkeys are read, newest release first (ordered by the part
                    // after the family prefix, such as 24H2). The first one with a non-empty UpgEx wins.
                    foreach (var name in root.GetSubKeyNames().Where(x => x.StartsWith("GE") || x.StartsWith("NI")).OrderByDescending(x => x.Substring(2), StringComparer.Ordinal))
                    using (var k = root.OpenSubKey(name))
                    {
                        // An empty or missing UpgEx skips the subkey, so an older release can
                        // still answer.
                        string upg = k == null ? null : Convert.ToString(k.GetValue("UpgEx"));
                        if (!string.IsNullOrEmpty(upg))
                            return Tuple.Create(upg, Convert.ToString(k.GetValue("RedReason")) ?? "");
                    }
                }
            }
            catch { }
            return null;
        }

        // 専用メモリ量（WMI は 4 GB で止まるので、レジストリから読む）
        static Dictionary<string, long> Vram()
        {
            // Maps DriverDesc to a dedicated memory size in bytes for Run's adapter loop; an empty
            // map just means WMI values are used.
            var d = new Dictionary<string, long>();
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return d;
                    // Only four-character subkey names are read, so the class key's other subkeys
                    // are ignored.
                    foreach (var sub in root.GetSubKeyNames().Where(x => x.Length == 4))
                    {
                        // The per-subkey try lets an unreadable adapter entry be skipped without
                        // losing the others.
                        try
                        {
                            using (var k = root.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = Convert.ToString(k.GetValue("DriverDesc"));
                                object q = k.GetValue("HardwareInformation.qwMemorySize");
                                // The size may be stored as a QWORD or as 8 raw bytes read with
                                // BitConverter; any other type or length gives 0 and is skipped.
                                long sz = q is long ? (long)q : (q is byte[] && ((byte[])q).Length == 8 ? BitConverter.ToInt64((byte[])q, 0) : 0);
                                // Adapters sharing a DriverDesc overwrite each other, so two
                                // identical cards produce one entry holding the last size read.
                                if (sz > 0 && desc.Length > 0) d[desc] = sz;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return d;
        }
    }
}
