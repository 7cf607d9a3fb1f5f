/*
 * Wraps the settings page in a dialog. OK applies the page, which writes the ini, and closes it
 * with DialogResult.OK; Cancel or Escape closes it without applying.
 */
using System.Drawing;
using System.Windows.Forms;

namespace velmeTor
{
    /// <summary>The first-start dialog: the settings page with OK, which applies it, and Cancel.</summary>
    public class MiteNexPropertyForm : Form
    {
        internal readonly MiteNexProperties page = new MiteNexProperties { Dock = DockStyle.Fill };

        public MiteNexPropertyForm()
        {
            Text = "miteNex: Archivserver einrichten";
            Size = new Size(460, 320);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => page.Apply();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            // With right-to-left flow, cancel, added first, sits at the right edge and OK sits to
            // its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(page);
            Controls.Add(buttons);
            // Enter clicks ok, so Apply runs just as it does on a mouse click.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
