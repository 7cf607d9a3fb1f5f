// Stand-in for Outlook itself, which cannot run here: a plain window that lists the .eml files of a
// folder, loads the registered add-ins and raises their events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Win32;
using RedemptionCOM;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    public static class Program
    {
        /// <summary>/regserver or /unregserver with an add-in's dll, as regasm would; else a folder of .eml files.</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args[0] == "/regserver" || args[0] == "/unregserver")
                Register(args[1], args[0] == "/regserver");
            else
                System.Windows.Forms.Application.Run(new ExplorerWindow(args[0]));
        }

        public static void Register(string dll, bool register)
        {
            // Only the methods marked with the register or unregister attribute run, each given
            // its type; unlike regasm, nothing here writes a COM class registration.
            var attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (method.IsDefined(attribute)) method.Invoke(null, new object[] { type });
        }
    }

    public class ExplorerWindow : Form
    {
        readonly Outlook.Application app = new Outlook.Application();
        readonly Outlook.Explorer explorer = new Outlook.Explorer();
        readonly Outlook.MessageStore store;
        public readonly ListView MailList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        public readonly ToolStripMenuItem WorkOffline = new ToolStripMenuItem("Offline arbeiten") { CheckOnClick = true };
        public readonly List<ADXAddinModule> Modules = new List<ADXAddinModule>();

        public ExplorerWindow(string folder)
        {
            Text = "Posteingang - Outlook-Stand-in";
            Size = new Size(900, 600);
            store = new Outlook.MessageStore { Folder = folder };
            app.explorer = explorer;
            app.Session = new Outlook.NameSpace { MAPIOBJECT = store };
            explorer.selectedEntryIds = () => MailList.SelectedItems.Cast<ListViewItem>().Select(item => (string)item.Tag);

            MailList.Columns.Add("Von", 220);
            MailList.Columns.Add("Betreff", 380);
            MailList.Columns.Add("Gesendet", 150);
            foreach (string file in Directory.GetFiles(folder, "*.eml").OrderBy(f => f))
            {
                var mail = new RDOMail(file);
                MailList.Items.Add(new ListViewItem(new[] { mail.SenderEmailAddress, mail.Subject, mail.SentOn.ToString("g") }) { Tag = Path.GetFileName(file) });
            }
            MailList.SelectedIndexChanged += (s, e) => RaiseAppEvent(events => events.RaiseExplorerSelectionChange(explorer));
            MailList.DoubleClick += (s, e) => { if (MailList.SelectedIndices.Count > 0) OpenMail(MailList.SelectedIndices[0]); };
            WorkOffline.CheckedChanged += (s, e) => store.Offline = WorkOffline.Checked;

            var menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Datei", null, WorkOffline));
            menu.Items.Add(new ToolStripMenuItem("Extras", null, new ToolStripMenuItem("Optionen…", null, (s, e) => ShowOptions())));
            menu.Items.Add(new ToolStripMenuItem("Ordner", null, new ToolStripMenuItem("Eigenschaften…", null, (s, e) => ShowFolderProperties())));
            Controls.Add(MailList);
            LoadAddins();
            MailList.BringToFront();
            Controls.Add(menu);
            MainMenuStrip = menu;

            Shown += (s, e) => Modules.ForEach(module => module.RaiseStartupComplete());
            Activated += (s, e) => RaiseAppEvent(events => events.RaiseExplorerActivate(explorer));
            FormClosing += (s, e) => Modules.ForEach(module => module.RaiseBeginShutdown());
        }

        /// <summary>Creates the module of each add-in registered with LoadBehavior 3 and docks its explorer forms.</summary>
        void LoadAddins()
        {
            // Only HKEY_CURRENT_USER and LoadBehavior 3 count, and the add-in is loaded from its
            // Path value; Outlook also reads add-ins registered under HKEY_LOCAL_MACHINE and loads
            // them through COM.
            using (var addins = Registry.CurrentUser.OpenSubKey(ADXAddinModule.AddinsKey))
                foreach (string progId in addins?.GetSubKeyNames() ?? new string[0])
                    using (var key = addins.OpenSubKey(progId))
                    {
                        if (!(key.GetValue("LoadBehavior") is int behavior) || behavior != 3) continue;
                        var type = Assembly.LoadFrom((string)key.GetValue("Path")).GetTypes()
                            .First(t => string.Equals(ADXAddinModule.ProgId(t), progId, StringComparison.OrdinalIgnoreCase));
                        var module = (ADXAddinModule)Activator.CreateInstance(type);
                        module.HostApplication = app;
                        Modules.Add(module);
                        foreach (var item in Items(module).Where(i => i.ExplorerItemTypes != ADXOlExplorerItemTypes.None))
                            item.CreateForm(type.Assembly, explorer, this, false);
                    }
        }

        static IEnumerable<IComponent> Components(ADXAddinModule module) => module.GetContainer().Components.Cast<IComponent>().ToList();
        static IEnumerable<ADXOlFormsCollectionItem> Items(ADXAddinModule module) => Components(module).OfType<ADXOlFormsManager>().SelectMany(m => m.Items);

        void RaiseAppEvent(Action<ADXOutlookAppEvents> raise)
        {
            foreach (var module in Modules)
                foreach (var events in Components(module).OfType<ADXOutlookAppEvents>()) raise(events);
        }

        /// <summary>Opens a mail read-only in its own inspector window, with the add-ins' inspector forms.</summary>
        public Form OpenMail(int index)
        {
            string entryId = (string)MailList.Items[index].Tag;
            var inspector = new Outlook.Inspector { CurrentItem = new Outlook.MailItem { EntryID = entryId } };
            var window = new Form { Text = MailList.Items[index].SubItems[1].Text, Size = new Size(700, 500) };
            // The body shows the raw file, headers included, where Outlook renders the message.
            var body = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, Lines = File.ReadAllLines(Path.Combine(store.Folder, entryId)) };
            window.Controls.Add(body);
            foreach (var module in Modules)
                foreach (var item in Items(module).Where(i => i.InspectorItemTypes != ADXOlInspectorItemTypes.None))
                    item.CreateForm(module.GetType().Assembly, inspector, window, true);
            body.BringToFront();
            window.Show();
            return window;
        }

        public void ShowOptions() => Modules.ForEach(module => ShowPage(module, module.PageTitle, module.PageType));

        public void ShowFolderProperties()
        {
            foreach (var module in Modules)
                foreach (var page in module.FolderPages) ShowPage(module, page.PageTitle, page.PageType);
        }

        /// <summary>A dialog with the add-in's property page as a tab; OK applies the page.</summary>
        static void ShowPage(ADXAddinModule module, string title, string pageType)
        {
            if (pageType == null) return;
            var page = (ADXOlPropertyPage)Activator.CreateInstance(module.GetType().Assembly.GetType(pageType, true));
            page.Dock = DockStyle.Fill;
            var tab = new TabPage(title);
            tab.Controls.Add(page);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(tab);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            using (var dialog = new Form { Text = title, Size = new Size(460, 340), AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterParent })
            {
                dialog.Controls.Add(tabs);
                dialog.Controls.Add(buttons);
                if (dialog.ShowDialog() == DialogResult.OK) page.Apply();
            }
        }
    }
}
