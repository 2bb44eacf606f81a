/*
 * Modal settings dialog that reads and writes a listening port and a KML file path. The caller
 * sets Port and KmlPath, shows the form, and reads them back after the Ok button closes it with
 * DialogResult.OK. The file chooser copies a picked file into the path box only when it loads as
 * XML; otherwise it turns the box red.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace pipeline
{
    internal class OptionEditor : Form
    {
        public OptionEditor()
        {
            InitializeComponent();
            // Saved so that a later successful pick can undo the red error color.
            _originalTextColor = kmlPath.ForeColor;
        }

        public int Port
        {
            // The designer limits the spinner to 1024–65535, so this cast cannot overflow; setting
            // a value outside that range makes NumericUpDown throw.
            get { return (int)portValue.Value; }
            set { portValue.Value = value; }
        }

        public string KmlPath
        {
            get { return kmlPath.Text; }
            set { kmlPath.Text = value; }
        }

        private void chooseFile_Click(object sender, EventArgs e)
        {
            if (fileOpen.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                // Parsed only as a check and then discarded; on failure the box keeps its previous
                // text.
                XDocument.Load(fileOpen.FileName);

                kmlPath.ForeColor = _originalTextColor;
                kmlPath.Text = fileOpen.FileName;
            }
            catch (Exception)
            {
                kmlPath.ForeColor = Color.Red;
                kmlPath.Focus();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            TableLayoutPanel tableLayoutPanel1;
            Label label1;
            Label label2;
            var resources = new ComponentResourceManager(typeof(OptionEditor));
            portValue = new NumericUpDown();
            panel1 = new Panel();
            chooseFile = new Button();
            kmlPath = new TextBox();
            buttonCancel = new Button();
            buttonOk = new Button();
            fileOpen = new OpenFileDialog();
            tableLayoutPanel1 = new TableLayoutPanel();
            label1 = new Label();
            label2 = new Label();
            tableLayoutPanel1.SuspendLayout();
            ((ISupportInitialize)portValue).BeginInit();
            panel1.SuspendLayout();
            SuspendLayout();

            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50.34246f));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49.65754f));
            tableLayoutPanel1.Controls.Add(portValue, 1, 0);
            tableLayoutPanel1.Controls.Add(label1, 0, 0);
            tableLayoutPanel1.Controls.Add(label2, 0, 1);
            tableLayoutPanel1.Controls.Add(panel1, 1, 1);
            tableLayoutPanel1.Controls.Add(buttonCancel, 1, 2);
            tableLayoutPanel1.Controls.Add(buttonOk, 0, 2);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            tableLayoutPanel1.Size = new Size(292, 99);
            tableLayoutPanel1.TabIndex = 1;

            portValue.Location = new Point(149, 3);
            portValue.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            portValue.Minimum = new decimal(new int[] { 1024, 0, 0, 0 });
            portValue.Name = "portValue";
            portValue.Size = new Size(140, 20);
            portValue.TabIndex = 0;
            portValue.Value = new decimal(new int[] { 5501, 0, 0, 0 });

            label1.AutoSize = true;
            label1.Location = new Point(3, 0);
            label1.Name = "label1";
            label1.Size = new Size(26, 13);
            label1.TabIndex = 0;
            label1.Text = "Port";

            label2.AutoSize = true;
            label2.Location = new Point(3, 29);
            label2.Name = "label2";
            label2.Size = new Size(64, 13);
            label2.TabIndex = 0;
            label2.Text = "Kml file path";

            panel1.Controls.Add(chooseFile);
            panel1.Controls.Add(kmlPath);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(149, 32);
            panel1.Name = "panel1";
            panel1.Size = new Size(140, 23);
            panel1.TabIndex = 3;

            chooseFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chooseFile.Location = new Point(106, 0);
            chooseFile.Name = "chooseFile";
            chooseFile.Size = new Size(25, 23);
            chooseFile.TabIndex = 2;
            chooseFile.Text = "...";
            chooseFile.UseVisualStyleBackColor = true;
            chooseFile.Click += new EventHandler(chooseFile_Click);

            kmlPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            kmlPath.Location = new Point(0, 0);
            kmlPath.Name = "kmlPath";
            kmlPath.Size = new Size(100, 20);
            kmlPath.TabIndex = 1;

            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(149, 61);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 5;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;

            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(3, 61);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(75, 23);
            buttonOk.TabIndex = 4;
            buttonOk.Text = "Ok";
            buttonOk.UseVisualStyleBackColor = true;

            fileOpen.AddExtension = false;
            fileOpen.AutoUpgradeEnabled = false;
            fileOpen.DefaultExt = "xml";
            fileOpen.Filter = "Kml files|*.kml";

            AcceptButton = buttonOk;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(292, 99);
            Controls.Add(tableLayoutPanel1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OptionEditor";
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Pipeline Settings";
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ((ISupportInitialize)portValue).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }

        private Color _originalTextColor;
        private IContainer components;
        private NumericUpDown portValue;
        private Panel panel1;
        private Button chooseFile;
        private TextBox kmlPath;
        private OpenFileDialog fileOpen;
        private Button buttonCancel;
        private Button buttonOk;
    }
}
