/*
 * Turns raw hardware and Windows facts into short, readable text for a Japanese spec report, and
 * checks the running app against it. Logic is a set of stateless helpers for sizes, CPU and
 * Windows names, codes, masking and placeholder filtering. Its Report and Hit functions work on
 * Row records, which carry a group, name, value, note, a secret flag and a level. SelfTest opens
 * an App off-screen, waits for it to finish loading, and asserts on its rows, list, summary and
 * search box. It returns the number of failed checks and saves a screenshot.
 */
using System;
using System.Management;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NekoSpec {
    /// <summary>
    /// One report line. Report groups rows by Group, Mask hides Value when Secret is set, and
    /// SelfTest marks Level 2 with a warning sign.
    /// </summary>
    public class Row { public string Group, Name, Value, Note; public bool Secret; public int Level; }

    public static class Logic {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Divides by 1024 until under 1024 or at TB. Whole results and those at 100 or more are
        /// rounded, so 1536 gives "1.5 KB", 1048576 gives "1 MB" and 153600 gives "150 KB".
        /// </summary>
        public static string Size(double bytes) {
            if (bytes <= 0) return "?";
            string[] u = {"B","KB","MB","GB","TB"}; int i = 0;
            while (bytes >= 1024 && i < 4) { bytes /= 1024; i++; }
            return (bytes >= 100 || Math.Abs(bytes - Math.Round(bytes)) < 0.05 ? Math.Round(bytes).ToString(Inv) : bytes.ToString("0.0", Inv)) + " " + u[i];
        }
        // ディスクのサイズは売り場の表記に合わせる
        public static string RetailSize(double bytes) {
            if (bytes <= 0) return "?";
            // Uses decimal units. Sizes below 1000 GB snap to the nearest common capacity if
            // within 4%, so 256060514304 bytes (256.06 GB) gives "256 GB". At 1000 GB and above it
            // shows TB with one optional decimal, so 2000398934016 gives "2 TB". On an exact tie
            // OrderBy keeps list order, so 245 picks 240.
            double gb = bytes / 1000000000.0;
            if (gb >= 1000) {
                double tb = gb / 1000.0;
                return tb.ToString(gb >= 10000 ? "0" : "0.#", Inv) + " TB";
            }
            int[] steps = {32,64,120,128,240,250,256,480,500,512,960,1000};
            int nearest = steps.OrderBy(s => Math.Abs(gb - s)).First();
            if (Math.Abs(gb - nearest) / nearest < 0.04) return nearest + " GB";
            return Math.Round(gb).ToString(Inv) + " GB";
        }
        /// <summary>
        /// Strips trademark marks, pulls out the clock speed and drops trailing filler words.
        /// "Intel(R) Core(TM) i7-8550U CPU @ 1.80GHz" becomes "Intel Core i7-8550U（1.80GHz）". "AMD
        /// Ryzen 7 5800H with Radeon Graphics" becomes "AMD Ryzen 7 5800H".
        /// </summary>
        public static string CpuName(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return "?";
            string s = Regex.Replace(raw, @"\((R|TM|tm|r)\)|®|™", "");
            Match m = Regex.Match(s, @"@\s*([\d.]+\s*GHz)", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s*@\s*[\d.]+\s*GHz", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+(CPU|Processor|\d+-Core Processor|with Radeon.*Graphics)\s*$", "", RegexOptions.IgnoreCase);
            // A second pass removes a CPU or Processor word left at the end after the first pass.
            s = Regex.Replace(s, @"\s+(CPU|Processor)\s*$", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s{2,}", " ").Trim();
            return s + (m.Success ? "（" + m.Groups[1].Value.Replace(" ", "") + "）" : "");
        }
        public static int? IntelGen(string name) {
            Match m = Regex.Match(name ?? "", @"\bi[3579]-(\d{4,5})", RegexOptions.IgnoreCase);
            if (m.Success) {
                string n = m.Groups[1].Value;
                // A five-digit model number, or a four-digit one that begins with 1, takes its first
                // two digits as the generation, so i7-12700 gives 12 and i7-1165G7 gives 11. Other
                // four digits take the first digit, so i5-8250U gives 8.
                return n.Length == 5 || n[0] == '1' ? int.Parse(n.Substring(0, 2)) : int.Parse(n.Substring(0, 1));
            }
            // Any Core or Core Ultra name with a digit and three more digits, and no i3/i5/i7/i9
            // dash number, is given 14.
            m = Regex.Match(name ?? "", @"Core\s*(?:Ultra\s*)?[3579]\s*(\d)\d{2}", RegexOptions.IgnoreCase);
            if (m.Success) return 14;
            return null;
        }
        /// <summary>
        /// Returns true or false only when a generation can be read. Intel needs generation 8 or
        /// later. For Ryzen the optional single digit is the tier, so "Ryzen 7 5800H" reads 5 and
        /// passes, while "Ryzen 5 1600" reads 1 and fails. Null means unknown.
        /// </summary>
        public static bool? Win11Cpu(string name) {
            string n = name ?? "";
            int? intel = IntelGen(n);
            if (intel != null) return intel >= 8;
            Match a = Regex.Match(n, @"Ryzen\s*(?:Threadripper\s*)?(?:\d\s*)?(?:PRO\s*)?(\d)(\d{3})", RegexOptions.IgnoreCase);
            if (a.Success) return int.Parse(a.Groups[1].Value) >= 2;
            if (Regex.IsMatch(n, @"Ryzen\s*AI", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(n, @"Snapdragon|Apple", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(n, @"Pentium|Celeron|Atom|Athlon|Phenom|Core\s*2|A\d+-\d{4}", RegexOptions.IgnoreCase)) return null; // 見分けがつかない
            return null;
        }
        /// <summary>
        /// Builds 22000 and later get "Windows 10" replaced with "Windows 11" in the product name.
        /// "Windows 10 Pro", build 22631 and "23H2" give "Windows 11 Pro 23H2".
        /// </summary>
        public static string WinName(string productName, int build, string displayVersion) {
            string n = (productName ?? "Windows").Trim();
            if (build >= 22000) n = Regex.Replace(n, "Windows 10", "Windows 11");
            n = n.Replace("Professional", "Pro");
            return n + (string.IsNullOrEmpty(displayVersion) ? "" : " " + displayVersion);
        }
        /// <summary>
        /// Maps a numeric memory type code to its name. Any unlisted code gives an empty string.
        /// </summary>
        public static string MemType(int code) {
            switch (code) {
                case 20: return "DDR"; case 21: return "DDR2"; case 24: return "DDR3"; case 26: return "DDR4";
                case 27: return "LPDDR"; case 28: return "LPDDR2"; case 29: return "LPDDR3"; case 30: return "LPDDR4";
                case 34: return "DDR5"; case 35: return "LPDDR5"; default: return "";
            }
        }
        /// <summary>
        /// Media 4, 3 and 5 set SSD, HDD or SCM. Bus 17 adds NVMe and assumes SSD when the media is
        /// unknown. Bus 7 adds USB, and bus 11 adds SATA only to a known media kind. Nothing known
        /// at all gives "?".
        /// </summary>
        public static string DiskKind(int media, int bus) {
            string kind = media == 4 ? "SSD" : media == 3 ? "HDD" : media == 5 ? "SCM" : "";
            if (bus == 17) kind = (kind == "" ? "SSD" : kind) + "（NVMe）";
            else if (bus == 7) kind = (kind == "" ? "" : kind + "・") + "USB";
            else if (bus == 11 && kind != "") kind += "（SATA）";
            return kind == "" ? "?" : kind;
        }
        /// <summary>
        /// Full charge capacity as a percent of design capacity, capped at 100. 50000 and 42000
        /// give 84. A zero or negative input gives null.
        /// </summary>
        public static int? BatteryHealth(long design, long full) {
            if (design <= 0 || full <= 0) return null;
            return (int)Math.Round(Math.Min(100.0, full * 100.0 / design));
        }
        /// <summary>
        /// Truncates. 90 minutes gives "1時間30分" and 26 hours gives "1日2時間".
        /// </summary>
        public static string Uptime(TimeSpan t) {
            if (t.TotalHours < 1) return (int)t.TotalMinutes + "分";
            if (t.TotalDays < 1) return (int)t.TotalHours + "時間" + t.Minutes + "分";
            return (int)t.TotalDays + "日" + t.Hours + "時間";
        }
        /// <summary>
        /// Longer values keep two characters, so "ABC123XYZ" gives "AB*******". Four characters or
        /// fewer are fully replaced with full-width stars. Null or empty is returned unchanged.
        /// </summary>
        public static string Mask(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length > 4) return s.Substring(0, 2) + new string('*', s.Length - 2);
            return new string('＊', s.Length);
        }
        /// <summary>
        /// True for blank text, known firmware placeholder strings compared case-insensitively, or
        /// text made only of zeros and spaces such as "0000 0000".
        /// </summary>
        public static bool Junk(string s) {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim().ToLowerInvariant();
            string[] bad = {"to be filled by o.e.m.", "default string", "system product name", "system version",
                "system serial number", "not specified", "system manufacturer", "o.e.m.", "none", "not applicable", "0", "123456789"};
            if (Array.IndexOf(bad, t) >= 0) return true;
            return t.All(c => c == '0' || c == ' ');
        }
        public static string Report(IEnumerable<Row> rows, bool hideSecret, DateTime now) {
            StringBuilder b = new StringBuilder();
            string cur = null;
            b.Append("【パソコンの仕様】").Append(now.ToString("yyyy-MM-dd HH:mm", Inv)).Append(" ネコPCしらべ\r\n");
            foreach (Row r in rows) {
                // A heading is written whenever the group changes, so rows must arrive grouped. A
                // group that reappears later gets a second heading.
                if (r.Group != cur) { cur = r.Group; b.Append("\r\n■ ").Append(cur).Append("\r\n"); }
                string v = (r.Secret && hideSecret) ? Mask(r.Value) : r.Value;
                b.Append(r.Name).Append(": ").Append(v).Append(string.IsNullOrEmpty(r.Note) ? "" : "（" + r.Note + "）").Append("\r\n");
            }
            return b.ToString();
        }
        /// <summary>
        /// The query splits on ASCII and ideographic spaces. Every word must appear, ignoring case,
        /// in group, name or value; Note is not searched. A blank query matches all rows.
        /// </summary>
        public static bool Hit(Row r, string q) {
            if (string.IsNullOrWhiteSpace(q)) return true;
            return q.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries)
                    .All(w => (r.Group + " " + r.Name + " " + r.Value).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    internal static class SelfTest {
        public static int Run(string[] args) {
            int ng = 0;
            Stopwatch sw = Stopwatch.StartNew();
            Action<bool, string> ok = (c, what) => { Console.WriteLine((c ? "OK " : "NG ") + what); if (!c) ng++; };
            // The window is placed off-screen and kept out of the taskbar so the test can drive a
            // real form unseen.
            App app = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");
            // Pumps messages until the app reports it has loaded, giving up after 20 seconds. The
            // checks below still run and fail if loading did not finish.
            while (!app.Loaded && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Console.WriteLine("読み終わり " + app.LoadMs + " ms・" + app.rows.Count + " 項目");
            ok(app.Loaded && app.rows.Count >= 15, "読める（" + app.rows.Count + " 項目）");
            foreach (string g in new[] { "パソコン", "Windows", "CPU", "メモリ", "ディスク", "グラフィック・画面", "Windows 11 の条件" })
                ok(app.rows.Any(r => r.Group == g), "グループ「" + g + "」");
            ok(app.summary.Text.Contains("Windows") && app.summary.Text.Contains("メモリ"), "まとめの1行: " + app.summary.Text);
            Row winLine = app.rows.First(r => r.Name == "版");
            ok(Environment.OSVersion.Version.Build < 22000 || winLine.Value.Contains("Windows 11"), "Windows 11 は 11 と出す（" + winLine.Value + "）");
            ok(app.rows.Count(r => r.Group == "Windows 11 の条件") >= 6, "Windows 11 の条件 6つ（＋Windows Update の判定）");
            List<Row> secret = app.rows.Where(r => r.Secret).ToList();
            ok(secret.Count >= 1, "伏せる項目がある");
            List<ListViewItem> items = app.lv.Items.Cast<ListViewItem>().Where(i => ((Row)i.Tag).Secret).ToList();
            ok(items.Count > 0 && items.All(i => i.SubItems[1].Text.Contains("*") || i.SubItems[1].Text.Contains("＊")), "画面でも最初は伏せる");
            // 送信用（伏せた状態）にシリアルが現れないこと
            string rep = Logic.Report(app.rows, true, DateTime.Now);
            // Checked against the masked report, so no secret value may appear anywhere in the
            // text.
            ok(secret.All(s => !rep.Contains(s.Value)), "人に送る文にシリアルが出ない");
            ok(!app.rows.Any(r => string.IsNullOrWhiteSpace(r.Value) || (r.Value.Contains("?") && r.Value.Length < 3)), "空や ? だけの行がない");
            app.find.Text = "メモリ";
            // The count is read right after setting the text, so the test expects the list to be
            // filtered by then.
            ok(app.lv.Items.Count > 0 && app.lv.Items.Count < app.rows.Count, "さがす（" + app.lv.Items.Count + "）");
            app.find.Text = "";
            foreach (Row r in app.rows)
                Console.WriteLine("  [" + r.Group + "] " + r.Name + " = " + (r.Secret ? Logic.Mask(r.Value) : r.Value) + (r.Note != null ? "（" + r.Note + "）" : "") + (r.Level == 2 ? " ⚠" : ""));
            Application.DoEvents();
            Thread.Sleep(1600);
            Application.DoEvents();
            // アプリが食べているメモリ
            long mb = Process.GetCurrentProcess().WorkingSet64 / 1048576;
            Console.WriteLine("メモリ " + mb + " MB");
            // Needs a second argument naming the output folder. Pumping messages and waiting first
            // lets the form paint before it is captured.
            using (Bitmap bmp = new Bitmap(app.Width, app.Height)) { app.DrawToBitmap(bmp, new Rectangle(0, 0, app.Width, app.Height)); bmp.Save(Path.Combine(args[1], "pc_spec.png")); }
            app.Close();
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
