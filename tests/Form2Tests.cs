/*
 * Drives the main form to open the Form2 window and start it with button1, then checks that label1
 * becomes a running time, that Time_Start is set and that the bitmap holds a red pixel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    public class Form2Tests
    {
        [Fact]
        public void CurveWindowOpensFromForm1AndStartRunsItsClock()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Click("buttonForm2");
                    Form2 curve = Application.OpenForms.OfType<Form2>().Single();
                    try
                    {
                        Label clock = (Label)curve.Controls["label1"];
                        Assert.Equal("label1", clock.Text);
                        ((Button)curve.Controls["button1"]).PerformClick();
                        TimeSpan shown;
                        // The clock only counts as running once its text parses as a TimeSpan. The
                        // test polls for up to 3 s and reports the current text on failure.
                        Assert.True(FormDriver.Pump(() => TimeSpan.TryParse(clock.Text, out shown), 3000), clock.Text);
                        Assert.True(curve.Time_Start);
                        // 开始 画的点在图上，重绘后还在
                        Assert.Equal(Color.Red.ToArgb(), curve.bitmap.GetPixel(100, 103).ToArgb());
                    }
                    finally
                    {
                        // Closing in finally keeps a failed run from leaving a Form2 open, which
                        // would make Single() throw in the next test.
                        curve.Close();
                    }
                }
            });
        }
    }
}
