using System;
using System.ComponentModel;
using System.Windows.Forms;
using CyvaNex.ErrorReporter;

namespace CyvaNex
{
    /// <summary>
    /// The main window; its button writes the diagnostic report.
    /// </summary>
    public class Mainframe : Form
    {
        public Mainframe()
        {
            var resources = new ComponentResourceManager(typeof(Mainframe));
            var diagButton = new Button { Text = "Diagnostic", AutoSize = true, Location = new System.Drawing.Point(12, 12) };
            diagButton.Click += (s, e) =>
            {
                // RunDiag leaves a failure of the report write or the folder open to its caller.
                try { Diagnostic.RunDiag(this); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            Controls.Add(diagButton);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Text = "ZALDENEX App";
        }
    }
}
