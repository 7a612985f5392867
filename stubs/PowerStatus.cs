// Stand-in for Windows' power status on Linux builds, where Mono does not implement
// SystemInformation.PowerStatus. Collect finds this class before System.Windows.Forms' one; it
// answers from the machine file's [PowerStatus] section, and with none the PC has no battery.
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace NekoSpec
{
    static class SystemInformation
    {
        public class Power { public BatteryChargeStatus BatteryChargeStatus; public float BatteryLifePercent; public PowerLineStatus PowerLineStatus; }

        public static Power PowerStatus
        {
            get
            {
                var s = System.Management.Machine.Instances("PowerStatus").FirstOrDefault();
                if (s == null) return new Power { BatteryChargeStatus = BatteryChargeStatus.NoSystemBattery, PowerLineStatus = PowerLineStatus.Online };
                return new Power
                {
                    BatteryChargeStatus = (BatteryChargeStatus)Enum.Parse(typeof(BatteryChargeStatus), s["BatteryChargeStatus"]),
                    BatteryLifePercent = float.Parse(s["BatteryLifePercent"], CultureInfo.InvariantCulture),
                    PowerLineStatus = (PowerLineStatus)Enum.Parse(typeof(PowerLineStatus), s["PowerLineStatus"])
                };
            }
        }
    }
}
