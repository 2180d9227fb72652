using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dornevel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dornevel.Tests
{
    /// <summary>
    /// Runs Form1 as the program does (shown, so Load opens the USB link to the stand-in) on an STA thread,
    /// and closes every modal dialog it opens, keeping its text, so no test is left waiting on one.
    /// </summary>
    sealed class FormDriver : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Form1 Form;
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>The answer given to the next dialogs; a Func so a test can answer each one.</summary>
        public Func<Form, DialogResult> Answer = f => DialogResult.Cancel;
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();

        public FormDriver(string unitSettings = "mode=normal")
        {
            File.WriteAllText(Path.Combine(Dir, "unit_standin.ini"), unitSettings);
            File.Delete(UnitLogPath);
            File.Delete(Path.Combine(Dir, "mes_config.json"));
            foreach (string name in new[] { "fgisp", "fgRTC", "fgUSBCmd", "fgModelSet", "ispcnt", "batnumber", "USBPortSet", "SerialPortSet", "fgNewPack", "fgPrint", "isplen" })
                Field(name).SetValue(null, 0);
            Field("BatModel").SetValue(null, null);
            Field("autoCalibrateAfterErase").SetValue(null, false);
            Form = new Form1();
            closer.Interval = 50;
            closer.Tick += CloseDialogs;
            closer.Start();
            Form.Show();
            Pump(() => false, 200);
        }

        public static string UnitLogPath { get { return Path.Combine(Dir, "unit_standin.log"); } }

        public static string UnitLog()
        {
            return File.Exists(UnitLogPath) ? File.ReadAllText(UnitLogPath) : "";
        }

        public static void SetUnit(string settings)
        {
            File.WriteAllText(Path.Combine(Dir, "unit_standin.ini"), settings);
        }

        void CloseDialogs(object sender, EventArgs e)
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form || !f.Modal) continue;
                Dialogs.Add(DialogText(f));
                f.DialogResult = Answer(f);
            }
        }

        static string DialogText(Form f)
        {
            // Mono's MessageBox paints its message from a private field; other dialogs show labels.
            FieldInfo msg = f.GetType().GetField("msgbox_text", Any);
            string text = f.Text + "|" + (msg != null ? (string)msg.GetValue(f) : "");
            foreach (Control c in f.Controls) if (c is Label) text += "|" + c.Text;
            return text;
        }

        public static FieldInfo Field(string name)
        {
            return typeof(Form1).GetField(name, Any);
        }

        public object Get(string name)
        {
            return Field(name).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            Field(name).SetValue(Form, value);
        }

        public T Ctl<T>(string name) where T : Control
        {
            return (T)Get(name);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, Any).Invoke(Form, args);
        }

        /// <summary>Clicks a control through its wired Click event, whichever tab it is on.</summary>
        public void Click(string name)
        {
            typeof(Control).GetMethod("OnClick", Any).Invoke(Get(name), new object[] { EventArgs.Empty });
        }

        /// <summary>Types text into a box as a scanner does and presses Enter through its wired KeyDown.</summary>
        public void Scan(string box, string text)
        {
            RichTextBox b = Ctl<RichTextBox>(box);
            b.Text = text;
            b.SelectionStart = text.Length;
            typeof(Control).GetMethod("OnKeyDown", Any).Invoke(b, new object[] { new KeyEventArgs(Keys.Return) });
        }

        /// <summary>Model typed, count, 自动烧写 ticked and 设置 pressed; the offer to add the model is cancelled.</summary>
        public void SetTypedModel(string model, int count)
        {
            Ctl<ComboBox>("comboBoxModel").Text = model;
            Ctl<RichTextBox>("richTextBox4").Text = count.ToString();
            Ctl<CheckBox>("checkBox1").Checked = true;
            int before = Dialogs.Count;
            Click("button30");
            Assert.True(Pump(() => Dialogs.Count > before, 3000));
            Assert.Contains("加入配置档", Dialogs[before]);
        }

        public string Log { get { return Ctl<RichTextBox>("richTextBox9").Text; } }

        public string UsbLog { get { return Ctl<RichTextBox>("richTextBox10").Text; } }

        public static bool Pump(Func<bool> until, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(5);
            }
            return until();
        }

        /// <summary>Waits until the write sequence and any USB command have finished.</summary>
        public bool WaitIdle(int timeoutMs)
        {
            Pump(() => false, 100);
            return Pump(() => (int)Get("fgisp") == 0 && (int)Get("fgUSBCmd") == 0, timeoutMs);
        }

        public void Dispose()
        {
            closer.Stop();
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }

        static readonly System.Collections.Concurrent.BlockingCollection<Action> uiQueue = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Thread uiThread;

        /// <summary>Runs a test body on the one STA thread that all the tests' forms live on, and rethrows its failure.</summary>
        public static void Run(Action body)
        {
            lock (uiQueue)
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(() => { foreach (Action a in uiQueue.GetConsumingEnumerable()) a(); });
                    uiThread.IsBackground = true;
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.Start();
                }
            }
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                uiQueue.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { failure = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) throw new Exception(failure.Message, failure);
        }
    }
}
