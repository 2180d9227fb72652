/*
 * Declares two enums: a three-valued judge result and five test item kinds.
 */
using System.Windows.Forms;
using Renci.SshNet;

namespace dornevel
{
    public enum JudgeResult { Pass, Fail, Skip }

    public enum TestItemKind
    {
        NumericRange,
        NumericEqual,
        TextEqual,
        Present,
        Absent
    }
}
