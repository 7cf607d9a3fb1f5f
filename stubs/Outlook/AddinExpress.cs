// Stand-in for Add-in Express (AddinExpress.MSO, AddinExpress.OL), which cannot be had here: the
// members that the add-in calls, and the internal hooks that the stand-in host (Host.cs) drives.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.OL;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
    public enum ADXOfficeHostApp { ohaOutlook = 4 }

    public class ADXAddinModule : Component
    {
        internal const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins";

        public static ADXAddinModule CurrentInstance { get; set; }
        public ADXAddinModule() { CurrentInstance = this; }

        public object HostApplication { get; internal set; }
        public string AddinName { get; set; }
        public string PageTitle { get; set; }
        public string PageType { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public List<ADXOlFolderPage> FolderPages { get; } = new List<ADXOlFolderPage>();
        public event ADXEvents_EventHandler AddinStartupComplete, AddinBeginShutdown;

        public virtual IContainer GetContainer() => null;
        public virtual void UninstallControls() { }
        internal void RaiseStartupComplete() => AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        internal void RaiseBeginShutdown() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty);

        internal static string ProgId(Type t) => t.GetCustomAttribute<ProgIdAttribute>()?.Value ?? t.FullName;

        public static void ADXRegister(Type t)
        {
            // The key always goes under HKEY_CURRENT_USER with the assembly path, and
            // RegisterForAllUsers is ignored; Add-in Express registers the add-in as a COM class
            // and, with RegisterForAllUsers, for the whole machine.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey + "\\" + ProgId(t)))
            {
                key.SetValue("LoadBehavior", 3);
                key.SetValue("Path", t.Assembly.Location);
            }
        }

        public static void ADXUnregister(Type t) => Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + "\\" + ProgId(t), false);
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }
        public event ADXOlExplorer_EventHandler ExplorerActivate, ExplorerSelectionChange;
        internal void RaiseExplorerActivate(object explorer) => ExplorerActivate?.Invoke(this, explorer);
        internal void RaiseExplorerSelectionChange(object explorer) => ExplorerSelectionChange?.Invoke(this, explorer);
    }

    public class ADXOlFolderPage : Component
    {
        public ADXOlFolderPage(IContainer container) { container.Add(this); }
        public Control PageControl { get; set; }
        public string PageTitle { get; set; }
        public string PageType { get; set; }
    }

    public class ADXOlPropertyPage : UserControl
    {
        public virtual void Apply() { }
    }
}

namespace AddinExpress.OL
{
    public enum ADXOlVisualStyle { Normal, Flat }
    public enum ADXOlExplorerItemTypes { None, olMailItem }
    public enum ADXOlInspectorItemTypes { None, OL_TYPE_MAIL_READONLY }
    public enum ADXOlExplorerLayout { None, OL_FOLDER_HEADER_REPLACEMENT }
    public enum ADXOlInspectorLayout { None, OL_FOLDER_HEADER_REPLACEMENT }
    public enum ADXOlExplorerAllowedDropRegions { None, OL_ALLOW_DROP_TO_FOLDER_PANE }
    public enum ADXOlInspectorAllowedDropRegions { None, OL_ALLOW_DROP_TO_ACTUAL_FORM_REGION }

    public class ADXOlFormsManager : Component
    {
        public ADXOlFormsManager(IContainer container) { container.Add(this); }
        public List<ADXOlFormsCollectionItem> Items { get; } = new List<ADXOlFormsCollectionItem>();
        public ADXOlVisualStyle VisualStyle { get; set; }
        /// <summary>
        /// The owner is ignored here, and the host creates the forms itself; in Add-in Express this
        /// call binds the manager to the module whose Outlook windows it then watches.
        /// </summary>
        public void SetOwner(MSO.ADXAddinModule owner) { }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        readonly Dictionary<object, ADXOlForm> forms = new Dictionary<object, ADXOlForm>();
        public ADXOlFormsCollectionItem(IContainer container) { container.Add(this); }
        public bool AlwaysShowHeader { get; set; }
        public bool IsDragDropAllowed { get; set; }
        public string FormClassName { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        public ADXOlExplorerAllowedDropRegions ExplorerAllowedDropRegions { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorAllowedDropRegions InspectorAllowedDropRegions { get; set; }

        public ADXOlForm GetForm(object window) => forms.TryGetValue(window, out var form) ? form : null;

        /// <summary>Makes this item's form for an explorer or inspector and docks it at the top of its window.</summary>
        internal void CreateForm(Assembly addin, object window, Control host, bool inspector)
        {
            var form = (ADXOlForm)Activator.CreateInstance(addin.GetType(FormClassName, true));
            if (inspector) form.InspectorObj = window; else form.ExplorerObj = window;
            forms[window] = form;
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Top;
            host.Controls.Add(form);
            form.Show();
        }
    }

    public class ADXOlForm : Form
    {
        public object ExplorerObj { get; internal set; }
        public object InspectorObj { get; internal set; }
    }
}
