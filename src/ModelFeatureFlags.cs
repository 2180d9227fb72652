/*
 * Checks, filters and writes model feature-flag names against the fixed list All, which is the
 * only set of names accepted.
 */
using System.Collections.Generic;
using System.Text;

namespace dornevel
{
    /// <summary>
    /// 配置档里型号条目的功能标志：每个标志对应主界面上的一个测试功能勾选框。
    /// </summary>
    internal static class ModelFeatureFlags
    {
        // 顺序与 Form1.FeatureCheckBoxes() 一致：checkBox1, checkBoxTelleRaSN, checkBoxClearCycle, checkBoxAutoCal
        public static readonly string[] All = { "自动烧写", "产测SN", "清除循环次数", "自动校准" };

        public static bool IsKnown(string name)
        {
            return name != null && System.Array.IndexOf(All, name) >= 0;
        }

        // 配置档读出的标志段：只留认得的，去重
        public static List<string> Parse(List<string> segments)
        {
            List<string> flags = new List<string>();
            foreach (string s in segments)
            {
                string f = s.Trim();
                // Each segment is trimmed before the check, and only its first copy is kept; for
                // example, [" 自动校准", "x", "自动校准"] gives ["自动校准"].
                if (IsKnown(f) && !flags.Contains(f)) flags.Add(f);
            }
            return flags;
        }

        // 写入配置档的标志段：<标志1><标志2>...
        public static string Format(IEnumerable<string> flags)
        {
            if (flags == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (string f in flags)
            {
                // Unlike Parse, this step does not trim or remove duplicates: {自动校准, 自动校准} gives
                // <自动校准><自动校准>.
                if (IsKnown(f)) sb.Append("<").Append(f).Append(">");
            }
            return sb.ToString();
        }
    }
}
