/*
 * Hosts the miteNex info pane in Outlook mail explorers and read-only mail inspectors and keeps it
 * in step with the selected mail. Explorer activation and selection changes both lead into
 * CheckMailZStatus. That method finds the pane for the explorer, takes the first selected item and
 * passes it to MiteNexHelper.CheckMailZStatus for the archive lookup. At startup the settings form
 * opens when no settings file exists yet. At shutdown the archive session held in the static
 * ADXOlMiteNexInfo.miteNexApi is logged out.
 */
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace velmeTor {
	[Guid ("D306FE7C-B957-405B-9D50-9F63D6BDC668")]
	[ProgId ("velmeTor.AddinModule")] 
	public class AddinModule : ADXAddinModule {
        string[] myColumns = { "miteNex" };

		public AddinModule () {
            System.Windows.Forms.Application.EnableVisualStyles();

            // Resource lookups for UI text then follow the user's regional culture rather than the
            // display language; it is set before InitializeComponent so the components built there
            // see it.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

			InitializeComponent();
		}

		public override IContainer GetContainer() {
			if (components == null)
				components = new Container();
			return components;
		}

		[ComRegisterFunction()]
		public static void AddinRegister(Type t) {
			ADXAddinModule.CurrentInstance = null;
			ADXRegister(t);
		}

		[ComUnregisterFunction()]
		public static void AddinUnregister(Type t) {
			ADXAddinModule.CurrentInstance = null;
			ADXUnregister(t);
		}

		public override void UninstallControls() {
			base.UninstallControls();
		}

		/// <summary>
		/// Hides the base property and returns the running module typed as AddinModule, or null
		/// when the current instance is of another type.
		/// </summary>
		public static new AddinModule CurrentInstance {
			get {
				return ADXAddinModule.CurrentInstance as AddinModule;
			}
		}

		public Microsoft.Office.Interop.Outlook._Application OutlookApp {
			get {
				return this.HostApplication as Microsoft.Office.Interop.Outlook._Application; 
            }
		}

        private void adxOutlookAppEvents_ExplorerActivate(object sender, object explorer)
        {
            // This handler and the selection-change handler both ignore any window that is not an
            // Explorer.
            if (explorer is Microsoft.Office.Interop.Outlook.Explorer)
            {
                CheckMailZStatus(explorer as Microsoft.Office.Interop.Outlook.Explorer);
            }
        }
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            // hasConfig only checks that the file exists. Constructing MiteNexFileProperties
            // creates it empty, so after that this prompt no longer appears even if no values were
            // ever saved.
            if (!MiteNexFileProperties.hasConfig())
            {
                MiteNexPropertyForm propertyForm = new MiteNexPropertyForm();
                propertyForm.StartPosition = FormStartPosition.CenterParent;
                propertyForm.ShowDialog();
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Logs the archive session shared by all panes out.
            if (ADXOlMiteNexInfo.miteNexApi.isConnected())
            {
                ADXOlMiteNexInfo.miteNexApi.disconnect();
            }
        }

        /// <summary>
        /// Checks, if we have a mailzitem, and proceed the results to our ribbon info window
        /// </summary>
        /// <param name="explorer"></param>
        private void CheckMailZStatus(Explorer explorer)
        {
            object mailItem = null;
            Selection selection = null;

            ADXOlMiteNexInfo infoForm = null;
            try
            {
                // Only the first collection item, the explorer pane, is looked up here. A null
                // result means this explorer shows no pane, and nothing further happens.
                infoForm = this.adxOlFormsCollectionItem1.GetForm(explorer) as ADXOlMiteNexInfo;

                if (infoForm != null)
                {
                    infoForm.doProcessing();

                    // The event's explorer is replaced by the active one, so the selection read
                    // below belongs to the foreground explorer window.
                    explorer = OutlookApp.ActiveExplorer();
                    if (explorer == null)
                    {
                        return;
                    }

                    // Reading Selection can throw a COMException; the pane then shows the
                    // no-selection state instead of an error.
                    try
                    {
                        selection = explorer.Selection;
                    }
                    catch (COMException)
                    {
                        infoForm.doNoSelection();
                        return;
                    }

                    if (selection != null && selection.Count >= 1)
                    {
                        // Outlook collections are 1-based, so this is the first selected item; any
                        // further selected items are ignored.
                        mailItem = selection[1];
                        MiteNexHelper.CheckMailZStatus(OutlookApp, mailItem, infoForm);
                    }
                    else
                    {
                        infoForm.doNoSelection();
                    }
                }
            }
            finally
            {
                // Only the Selection object is released here; MiteNexHelper releases the item
                // taken from it.
                if (selection != null)
                {
                    Marshal.ReleaseComObject(selection);
                }
            }
        }

        private void adxOutlookAppEvents_ExplorerSelectionChange(object sender, object explorer)
        {
            if (explorer is Microsoft.Office.Interop.Outlook.Explorer)
            {
                CheckMailZStatus(explorer as Microsoft.Office.Interop.Outlook.Explorer);
            }
        }

        protected override void Dispose(bool disposing) {
			if ((disposing) && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Two collection items show the same ADXOlMiteNexInfo form. The first replaces the folder
		/// header in mail explorers; the second does the same in read-only mail inspectors. The
		/// folder page adds a miteNex tab backed by MiteNexProperties.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.adxOutlookAppEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
			this.adxOlFormsManager = new AddinExpress.OL.ADXOlFormsManager(this.components);
			this.adxOlFormsCollectionItem1 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
			this.adxOlFormsCollectionItem2 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
			this.adxOlFolderPage1 = new AddinExpress.MSO.ADXOlFolderPage(this.components);
			// 
			// adxOutlookAppEvents
			// 
			this.adxOutlookAppEvents.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookAppEvents_ExplorerActivate);
			this.adxOutlookAppEvents.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookAppEvents_ExplorerSelectionChange);
			// 
			// adxOlFormsManager
			// 
			this.adxOlFormsManager.Items.Add(this.adxOlFormsCollectionItem1);
			this.adxOlFormsManager.Items.Add(this.adxOlFormsCollectionItem2);
            this.adxOlFormsManager.VisualStyle = ADXOlVisualStyle.Flat;
            this.adxOlFormsManager.SetOwner(this);
            // 
            // adxOlFormsCollectionItem1
            // 
            this.adxOlFormsCollectionItem1.AlwaysShowHeader = true;
            this.adxOlFormsCollectionItem1.ExplorerAllowedDropRegions = ADXOlExplorerAllowedDropRegions.OL_ALLOW_DROP_TO_FOLDER_PANE;
            this.adxOlFormsCollectionItem1.ExplorerItemTypes = ADXOlExplorerItemTypes.olMailItem;
            this.adxOlFormsCollectionItem1.ExplorerLayout = ADXOlExplorerLayout.OL_FOLDER_HEADER_REPLACEMENT;
            this.adxOlFormsCollectionItem1.FormClassName = "velmeTor.ADXOlMiteNexInfo";
            this.adxOlFormsCollectionItem1.IsDragDropAllowed = true;
            // 
            // adxOlFormsCollectionItem2
            // 
            this.adxOlFormsCollectionItem2.AlwaysShowHeader = true;
            this.adxOlFormsCollectionItem2.FormClassName = "velmeTor.ADXOlMiteNexInfo";
            this.adxOlFormsCollectionItem2.InspectorAllowedDropRegions = ADXOlInspectorAllowedDropRegions.OL_ALLOW_DROP_TO_ACTUAL_FORM_REGION;
            this.adxOlFormsCollectionItem2.InspectorItemTypes = ADXOlInspectorItemTypes.OL_TYPE_MAIL_READONLY;
            this.adxOlFormsCollectionItem2.InspectorLayout = ADXOlInspectorLayout.OL_FOLDER_HEADER_REPLACEMENT;
            // 
            // adxOlFolderPage1
            // 
            this.adxOlFolderPage1.PageControl = null;
            this.adxOlFolderPage1.PageTitle = "miteNex";
            this.adxOlFolderPage1.PageType = "velmeTor.MiteNexProperties";
            // 
            // AddinModule
            // 
            this.AddinName = "velmeTor";
            this.FolderPages.Add(this.adxOlFolderPage1);
            this.PageTitle = "miteNex";
            this.PageType = "velmeTor.MiteNexProperties";
            this.RegisterForAllUsers = true;
            this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);

		}

		private System.ComponentModel.IContainer components;

        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookAppEvents;
        private AddinExpress.OL.ADXOlFormsManager adxOlFormsManager;
        private AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
        private AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsCollectionItem2;

        private ADXOlFolderPage adxOlFolderPage1;
    }
}
