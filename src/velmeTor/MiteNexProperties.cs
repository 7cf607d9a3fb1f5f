using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace velmeTor
{
    /// <summary>
    /// The archive server settings as a property page: the Options tab, the folder page and the
    /// first-start dialog. Loaded from mitenex.ini; Apply writes them back.
    /// </summary>
    public class MiteNexProperties : ADXOlPropertyPage
    {
        static readonly string[,] fields = { { "Server", "Server" }, { "Port", "Port" }, { "ApiPath", "API-Pfad" }, { "User", "Benutzer" }, { "Pass", "Passwort" } };

        readonly MiteNexFileProperties properties = new MiteNexFileProperties();
        internal readonly Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
        internal readonly CheckBox sslBox = new CheckBox { Text = "SSL" };

        public MiteNexProperties()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            for (int i = 0; i < fields.GetLength(0); i++)
            {
                var box = new TextBox { Text = properties.get(fields[i, 0], ""), Width = 250 };
                boxes[fields[i, 0]] = box;
                layout.Controls.Add(new Label { Text = fields[i, 1], AutoSize = true, Anchor = AnchorStyles.Left });
                layout.Controls.Add(box);
            }
            boxes["Pass"].UseSystemPasswordChar = true;
            sslBox.Checked = bool.TrueString.Equals(properties.get("SSL"), StringComparison.OrdinalIgnoreCase);
            layout.Controls.Add(new Label());
            layout.Controls.Add(sslBox);
            Controls.Add(layout);
        }

        /// <summary>Saves the boxes to the ini, then reloads it.</summary>
        public override void Apply()
        {
            foreach (var box in boxes) properties.set(box.Key, box.Value.Text);
            properties.set("SSL", sslBox.Checked);
            properties.Save();
            properties.reload();
        }
    }
}
