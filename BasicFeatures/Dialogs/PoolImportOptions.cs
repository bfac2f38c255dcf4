/*
 * Shows a modal dialog that asks how imported tasks not set from the first run should be assigned
 * to test runs, and returns the choice as an enum value. Execute is the only way in, since the
 * constructor is private. It builds the form, waits for OK or Cancel, maps the checked radio
 * button to a PoolImportVariante value and disposes the form. All three radio buttons share one
 * CheckedChanged handler, which rewrites the info label with a text for the current selection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BasicFeatures.Dialogs
{
    public class PoolImportOptions : Form
    {
        /// <summary>
        /// none is the result for a cancelled dialog or for OK with no option checked, so callers
        /// must handle it as well as the three real variants.
        /// </summary>
        public enum PoolImportVariante
        {
            _1zu1,
            virtuell,
            mixed,
            none
        }

        private IContainer components;
        private GroupBox groupBox1;
        private Label label2;
        private GroupBox groupBox2;
        private RadioButton radioButton3;
        private RadioButton radioButton2;
        private RadioButton radioButton1;
        private Label label1;
        private Button button1;
        private Button button2;

        private PoolImportOptions()
        {
            InitializeComponent();
        }

        public static PoolImportVariante Execute()
        {
            // Stays none unless the dialog returns OK and one of the three buttons is checked.
            var variante = PoolImportVariante.none; // abgebrochen

            var dlg = new PoolImportOptions();
            var result = dlg.ShowDialog();
            if (result == DialogResult.OK)
            {
                // No button starts checked, so confirming without a choice leaves the result none.
                if (dlg.radioButton1.Checked) variante = PoolImportVariante._1zu1;
                else if (dlg.radioButton2.Checked) variante = PoolImportVariante.virtuell;
                else if (dlg.radioButton3.Checked) variante = PoolImportVariante.mixed;
            }
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // once the radio states have been read.
            dlg.Dispose();

            return variante;
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            // The event fires on both the button being unchecked and the one being checked, so it
            // tests which button is checked now instead of using sender.
            if (radioButton1.Checked)
                label2.Text = "Aufgaben werden immer in den Testdurchgang eingetragen, in dem sie gestellt wurden.";
            else if (radioButton2.Checked)
                label2.Text =
                    "In den Testdurchgängen werden die Aufgaben anhand ihrer Häufigkeit gebündelt. 1. Durchgang alle neuen Aufgaben, 2. Durchgang Aufgaben die ein zweites mal gestellt wurden.";
            else if (radioButton3.Checked)
                label2.Text =
                    "In den späteren Durchgängen werden neue Aufgaben, um wenige Durchgänge nach hinten versetzt.";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.groupBox2 = new GroupBox();
            this.radioButton1 = new RadioButton();
            this.label1 = new Label();
            this.radioButton2 = new RadioButton();
            this.radioButton3 = new RadioButton();
            this.label2 = new Label();
            this.button1 = new Button();
            this.button2 = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new Point(188, 41);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(200, 107);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Info:";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.radioButton3);
            this.groupBox2.Controls.Add(this.radioButton2);
            this.groupBox2.Controls.Add(this.radioButton1);
            this.groupBox2.Location = new Point(12, 41);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(170, 107);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Import-Variante:";
            // 
            // radioButton1
            // 
            this.radioButton1.Location = new Point(6, 19);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new Size(158, 20);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "1 : 1";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Location = new Point(15, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(373, 29);
            this.label1.TabIndex = 2;
            this.label1.Text = "Es muss noch festgelegt werden, wie mit Aufgaben verfahren werden soll, die nicht ab dem 1. Durchgang gestellt wurden:";
            // 
            // radioButton2
            // 
            this.radioButton2.Location = new Point(6, 45);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new Size(158, 25);
            this.radioButton2.TabIndex = 1;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Virtuelle Durchgänge";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // radioButton3
            // 
            this.radioButton3.Location = new Point(6, 76);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new Size(158, 25);
            this.radioButton3.TabIndex = 2;
            this.radioButton3.TabStop = true;
            this.radioButton3.Text = "Anteiliges Zurückstufen";
            this.radioButton3.UseVisualStyleBackColor = true;
            this.radioButton3.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // label2
            // 
            this.label2.Location = new Point(6, 19);
            this.label2.Name = "label2";
            this.label2.Size = new Size(188, 82);
            this.label2.TabIndex = 0;
            this.label2.Text = "Treffen Sie eine Auswahl.";
            // 
            // button1
            // 
            this.button1.DialogResult = DialogResult.OK;
            this.button1.Location = new Point(18, 154);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // button2
            // 
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.Location = new Point(107, 154);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.TabIndex = 4;
            this.button2.Text = "Abbrechen";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // PoolImportOptions
            // 
            this.AcceptButton = this.button1;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(400, 177);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PoolImportOptions";
            this.ShowInTaskbar = false;
            this.Text = "Pool-Import Variante festlegen...";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
