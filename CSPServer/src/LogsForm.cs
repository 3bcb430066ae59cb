/*
 * Shows log entries in a window: the entries are joined with no separator into one read-only,
 * scrollable text box that fills the form, so each entry must carry its own line break.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CSPServer
{
    /// <summary>
    /// Окно с последними записями лога
    /// </summary>
    public class LogsForm : Form
    {
        public LogsForm(List<string> logs)
        {
            Text = "Logs";
            Width = 800;
            Height = 500;
            Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Text = string.Concat(logs.ToArray())
            });
        }
    }
}
