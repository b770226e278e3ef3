using System;
using System.IO;
using System.Windows.Forms;

namespace FIAStoCIL
{
    public partial class MainForm : Form
    {
        public static Konfiguration Conf;
        public static RechneKosten kostenrechner;
        public static int LfNr;
        private static MainForm instanz;

        public MainForm()
        {
            InitializeComponent();
            instanz = this;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            string ordner = AppDomain.CurrentDomain.BaseDirectory;
            Conf = Konfiguration.Laden(Path.Combine(ordner, "FIAStoCIL.xml"));
            kostenrechner = new RechneKosten(Path.Combine(ordner, Conf.TarifDatei));
            Meldung("FIAStoCIL gestartet, Telefonanlage " + Conf.telanl.ToString());
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Schreibt eine Zeile ins Protokoll; geht aus jedem Thread.
        /// </summary>
        public static void Meldung(string text)
        {
            MainForm form = instanz;
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
            try
            {
                form.BeginInvoke((MethodInvoker)delegate
                {
                    form.lbLog.Items.Add(DateTime.Now.ToString("HH:mm:ss ") + text);
                    form.lbLog.TopIndex = form.lbLog.Items.Count - 1;
                });
            }
            catch (InvalidOperationException) { }
        }

        private static void Status(string text)
        {
            MainForm form = instanz;
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
            try
            {
                form.BeginInvoke((MethodInvoker)delegate { form.lblStatus.Text = text; });
            }
            catch (InvalidOperationException) { }
        }
    }
}
