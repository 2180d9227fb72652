/*
 * Chart window: on load it paints a black grid with axis labels into a bitmap sized to pictureBox1
 * and shows it, and button1 then adds red points joined by yellow curve segments directly onto
 * that bitmap. A Form1 instance held in f is polled once a second by timer5: when its
 * Config_Arr_axisy_stop is 1, Config_Arr_axisy is appended to richTextBox1 with a timestamp and
 * the flag is cleared. timer2, started by the first click, shows the time of day in label1.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;

namespace dornevel
{
    public partial class Form2 : Form
    {
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);

        /// <summary>
        /// Forces a full collection and runs pending finalizers, then on NT-based Windows passes
        /// −1, −1 to SetProcessWorkingSetSize, which asks the system to trim the process working
        /// set.
        /// </summary>
        private static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
        public Form2()
        {
            InitializeComponent();
            // Polling of f starts as soon as the form is constructed, not on load; the designer
            // sets its interval to 1000 ms.
            this.timer5.Enabled = true;
            this.richTextBox1.Enabled = true;
        }
        /// <summary>
        /// A new Form1 is constructed along with every Form2, and the timers read and reset the
        /// flag on this instance.
        /// </summary>
        private Form1 f = new Form1();

        int times = 10;
        /// <summary>
        /// 画图图片的高度
        /// </summary>
        private int height = 350;
        /// <summary>
        /// 画图图片的宽度
        /// </summary>
        private int width = 800;
        /// <summary>
        /// Tension passed to Graphics.DrawCurve for each segment; 0 would give straight lines.
        /// </summary>
        private float Tension = 0.5f;

        private Pen PenRed = new Pen(Color.Red, 2);

        private float[] curvebuf = { 20.0f, 23.0f, 28.3f, 20.4f, 21.6f, 12.8f, 33.2f, 9.9f, 30.2f, 35.3f, 21.3f, 22.2f, 30.2f, 22.8f, 40.5f, 5.6f, 20.6f };

        private Point mouseOffset;
        private bool drawflag;
        public Bitmap bitmap;
        private Graphics graphics;
        private int ScreenWidth;
        private int ScreenHeight;
        public bool FullScreen;
        private int Time_ms;
        private int Time_min;
        private int Time_h;
        private float Time_s;
        public bool Time_Start;

        /// <summary>
        /// Previous plotted point, where the next segment starts; button1's first click sets it to
        /// the chart's top-left corner (40, 40).
        /// </summary>
        private float pointXbefore;

        private float pointYbefore;

        public string strStartime;

        private Bitmap DrawCurve(float[] buf)
        {
            // Size comes from the picture box: with the designer's 891×554 the plot area is
            // 831×484, the column step 831/17 = 48 and the row step 484/8 = 60 after integer
            // division.
            this.width = this.pictureBox1.Width;
            this.height = this.pictureBox1.Height;
            this.bitmap = new Bitmap(width, height);
            this.graphics = Graphics.FromImage(bitmap);
            Font font = new Font("Arial", 9, FontStyle.Regular);//定义坐标字体
            graphics.FillRectangle(Brushes.Black, 0, 0, width, height);
            Pen penborder = new Pen(Color.White, 1);      //坐标边框颜色
            int rect_w = width - 60;
            int rect_h = height - 70;
            graphics.DrawRectangle(penborder, new Rectangle(40, 40, rect_w, rect_h));   //绘制外边框
            // The second frame starts 5 px higher, adding an edge above the first one.
            graphics.DrawRectangle(penborder, new Rectangle(40, 35, rect_w, rect_h + 5));   //绘制外边框
            Pen penline = new Pen(Color.White, 1);
            penline.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom; //显示虚线
            penline.DashPattern = new float[2] { 2, 2 };    //设定虚线显示的参数

            //绘制X坐标分隔线
            int cut_w = rect_w / 17;
            for (int i = 0; i < 17; i++)
            {
                // The first line is one step in at x = 88 and the seventeenth at 856, so division
                // remainders leave a gap before the right border at 871.
                graphics.DrawLine(penline, new Point(cut_w + 40, 40), new Point(cut_w + 40, rect_h + 40));
                cut_w = cut_w + rect_w / 17;
            }
            //绘制Y坐标分隔线
            int cut_h = rect_h / 8;
            for (int i = 0; i < 8; i++)
            {
                // Rows are drawn from the bottom up: y = 464, 404, …, 44.
                graphics.DrawLine(penline, new Point(40, rect_h - cut_h + 40), new Point(rect_w + 40, rect_h - cut_h + 40));
                cut_h = cut_h + rect_h / 8;
            }

            //创建X轴的坐标文本值
            string[] printX = { " 10", " 20", " 30", " 40", " 50", " 60", " 70", " 80", " 90", " 100", "110", "120", "130", "140", "150", "160", "170" };
            cut_w = rect_w / 17;

            for (int i = 0; i < 17; i++)
            {
                // Each label sits 15 px left of its column line, just below the plot area.
                graphics.DrawString(printX[i], font, Brushes.Yellow, cut_w + 40 - 15, rect_h + 40);
                cut_w = cut_w + rect_w / 17;
            }
            graphics.DrawString("min", font, Brushes.Yellow, rect_w, rect_h + 50);

            //创建Y轴的坐标文本值
            string[] printY = { "30.00", "26.25", "22.50", "18.75", "15.00", "11.25", "7.50", " 3.75" };
            cut_h = height / 8;
            for (int i = 0; i < 8; i++)
            {
                // Row labels begin at height/8 and step by rect_h/8, written at x = 5 in the left
                // margin.
                graphics.DrawString(printY[i], font, Brushes.Green, 5, cut_h - 5);
                cut_h = cut_h + rect_h / 8;
            }
            graphics.DrawString("W:", font, Brushes.Green, 5, 5);
           
            font.Dispose(); penborder.Dispose(); penline.Dispose();
            // The Graphics is released, but the bitmap stays in the field and is returned for
            // display.
            this.graphics.Dispose();
            return bitmap;
        }
        private void Form2_Load(object sender, EventArgs e)
        {
            // Must run before any DrawCurvePoint call, which draws onto this image.
            this.pictureBox1.Image = DrawCurve(curvebuf);
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (f.Config_Arr_axisy_stop == 1)
            {
                this.richTextBox1.AppendText("\r\n" + DateTime.Now + ": " + f.Config_Arr_axisy);

                f.Config_Arr_axisy_stop = 0;
            }
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            // Shows the wall-clock time of day each second, not the time since start.
            this.label1.Text = DateTime.Now.TimeOfDay.ToString();
        }

        private void timer4_Tick(object sender, EventArgs e)
        {

        }

        private void timer5_Tick(object sender, EventArgs e)
        {
            if (f.Config_Arr_axisy_stop == 1)
            {
                this.richTextBox1.AppendText("\r\n" + DateTime.Now + ": " + f.Config_Arr_axisy);

                // Reset after appending, so one raised flag gives one line.
                f.Config_Arr_axisy_stop = 0;
            }
        }

        private void timer1_Tick_2(object sender, EventArgs e)
        {
            
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }

        

        private void DrawCurvePoint(float x, float y)
        {
            //画在图片上，重绘后不丢
            Graphics g = Graphics.FromImage(this.pictureBox1.Image);
            Brush BrushCir = new SolidBrush(Color.Red);
            Pen PenLine = new Pen(Color.Yellow, 1);
            // 前一个点到这个点
            PointF[] curvePoints = { new PointF(pointXbefore, pointYbefore), new PointF(x, y) };
            // Stored before drawing so the next call continues from this point.
            pointXbefore = x;
            pointYbefore = y;

            g.FillEllipse(BrushCir, x - 4, y - 4, 8, 8);//画实心小圆

            // With only two points DrawCurve yields one segment from the previous point, drawn
            // over the 8 px dot centred on (x, y).
            g.DrawCurve(PenLine, curvePoints, Tension);//画曲线

            // 释放资源
            g.Dispose();
            BrushCir.Dispose();
            PenLine.Dispose();
            // Reassigning the same image is the step this method takes to have the picture box
            // show the changed bitmap.
            this.pictureBox1.Image = this.pictureBox1.Image;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Once started, each further click only plots a point at (200, 200), joined to the
            // previous point.
            if (Time_Start)
            {
                DrawCurvePoint(200, 200);
                return;
            }
            // First click: enables timer4 and timer2, keeps the start time of day as text, and
            // seeds the previous point at (40, 40) so the first segment runs from the corner to
            // (100, 100).
            Time_Start = true;
            this.timer4.Enabled = true;
            this.timer2.Enabled = true;
            strStartime = DateTime.Now.TimeOfDay.ToString();
            pointXbefore = 40;
            pointYbefore = 40;
            DrawCurvePoint(100, 100);
        }

        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            // Keeps the newest appended line in view.
            this.richTextBox1.ScrollToCaret();
        }

        private void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.Dispose();
            Close();
        }

    }
}
