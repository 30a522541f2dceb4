/*
 * Adds a "solmeRel" ribbon tab with four buttons to AutoCAD when the extension loads, and calls
 * Plugin.initSession after that setup. If the ribbon is not ready yet, it waits for the ribbon's
 * item-initialized event instead. Every button gets a RibbonButtonCommandHandler whose Execute
 * turns the button name into an action number. Actions 0 to 2 export the active drawing to an STL
 * file in a per-user folder, pass it to Plugin.uploadForm and then delete it. Any other action
 * opens the account form.
 */
using _solmeRelPlugin;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.Interop;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace _pelbeRa
{
    public class AutocadPlugin : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
            // At load time the ribbon may not exist yet, so tab creation is deferred until the
            // ribbon reports an initialized item.
            if (Autodesk.Windows.ComponentManager.Ribbon == null)
            {
                Autodesk.Windows.ComponentManager.ItemInitialized +=
                new EventHandler<Autodesk.Windows.RibbonItemEventArgs>(ComponentManager_ItemInitialized);
                return;
            }
            else
                initsolmeRelRibbon();
        }

        void ComponentManager_ItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs e)
        {
            // Once the ribbon exists, the tab is built and the handler is detached so this runs
            // only once. Detaching with a new delegate works because delegates compare equal when
            // they have the same target and method.
            if (Autodesk.Windows.ComponentManager.Ribbon != null)
            {
                initsolmeRelRibbon();
                // Remove the Handler from the event
                Autodesk.Windows.ComponentManager.ItemInitialized -= new EventHandler<Autodesk.Windows.RibbonItemEventArgs>(ComponentManager_ItemInitialized);
            }
        }

        public void Terminate()
        {
            // do nothing
        }

        /// <summary>
        /// Because this is also registered as a command, it can be run again by hand; the existing
        /// tab is removed first, so repeated runs leave one tab instead of duplicates.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("initsolmeRelRibbon", Autodesk.AutoCAD.Runtime.CommandFlags.Transparent)]
        public void initsolmeRelRibbon()
        {
            RibbonControl ribbonControl = Autodesk.Windows.ComponentManager.Ribbon;

            #region Create our Tab
            if (ribbonControl != null)
            {
                RibbonTab ribbonTab = ribbonControl.FindTab("solmeRel");
                if (ribbonTab != null)
                    ribbonControl.Tabs.Remove(ribbonTab);

                ribbonTab = new RibbonTab();
                ribbonTab.Title = "solmeRel";
                ribbonTab.Id = "solmeRel";

                ribbonControl.Tabs.Add(ribbonTab);
                addContent(ribbonTab);
            }
            #endregion

            // The session is initialised even when no ribbon control was found.
            Plugin.initSession();
        }

        /// <summary>
        /// Add content to my ribbon
        /// </summary>
        /// <param name="rtab">Our Ribbon Tab</param>
        private static void addContent(RibbonTab rtab)
        {
            RibbonPanel addedPanel = AddsolmeRelPanel();

            //Add to Ribbon 
            rtab.Panels.Add(addedPanel);
        }

        /// <summary>
        /// Loads an embedded resource by its manifest name, which is the default namespace plus
        /// folder and file joined by dots, and decodes it into a BitmapImage.
        /// </summary>
        public static BitmapImage getBitmap(string name)
        {
            var imgStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            var image = new BitmapImage();

            image.BeginInit();
            image.StreamSource = imgStream;
            image.EndInit();
            return image;
        }

        private static RibbonPanel AddsolmeRelPanel()
        {
            // 3D Printer OS ribbon panel
            //
            RibbonButton btnSTLUpload = new RibbonButton();
            RibbonButton btnSTLPrint = new RibbonButton();
            RibbonButton btnQueue = new RibbonButton();
            RibbonButton btnAccount = new RibbonButton();

            // Panel source and panel
            RibbonPanelSource PnlSource_Ribbon = new RibbonPanelSource();
            PnlSource_Ribbon.Title = "Actions";
            RibbonPanel oPanel = new RibbonPanel();
            oPanel.Source = PnlSource_Ribbon;

            //Upload
            btnSTLUpload.Name = "Upload";
            btnSTLUpload.ShowText = true;
            btnSTLUpload.Text = "Upload";
            btnSTLUpload.Size = RibbonItemSize.Large;
            btnSTLUpload.Orientation = System.Windows.Controls.Orientation.Vertical;
            btnSTLUpload.LargeImage = getBitmap("_pelbeRa.icons.upload.png");
            // The same bitmap serves as both the large and the small image.
            btnSTLUpload.Image = btnSTLUpload.LargeImage;
            // Each button gets its own handler instance. Execute uses the button's Name, not
            // CommandParameter, so Name must match the case labels in Execute.
            btnSTLUpload.CommandHandler = new RibbonButtonCommandHandler();
            btnSTLUpload.CommandParameter = "Upload";

            //print button
            btnSTLPrint.Name = "Print";
            btnSTLPrint.ShowText = true;
            btnSTLPrint.Text = "Print";
            btnSTLPrint.Size = RibbonItemSize.Large;
            btnSTLPrint.Orientation = System.Windows.Controls.Orientation.Vertical;
            btnSTLPrint.LargeImage = getBitmap("_pelbeRa.icons.print.png");
            btnSTLPrint.Image = btnSTLPrint.LargeImage;
            btnSTLPrint.CommandHandler = new RibbonButtonCommandHandler();
            btnSTLPrint.CommandParameter = "Print";

            //industrialQ
            btnQueue.Name = "IndustrialQ";
            btnQueue.ShowText = true;
            btnQueue.Text = "IndustrialQ";
            btnQueue.Size = RibbonItemSize.Large;
            btnQueue.Orientation = System.Windows.Controls.Orientation.Vertical;
            btnQueue.LargeImage = getBitmap("_pelbeRa.icons.queue.png");
            btnQueue.Image = btnQueue.LargeImage;
            btnQueue.CommandHandler = new RibbonButtonCommandHandler();
            btnQueue.CommandParameter = "IndustrialQ";

            //account
            btnAccount.Name = "Account";
            btnAccount.ShowText = true;
            btnAccount.Text = "Account";
            btnAccount.Size = RibbonItemSize.Large;
            btnAccount.Orientation = System.Windows.Controls.Orientation.Vertical;
            btnAccount.LargeImage = getBitmap("_pelbeRa.icons.acc.png");
            btnAccount.Image = btnAccount.LargeImage;
            btnAccount.CommandHandler = new RibbonButtonCommandHandler();
            btnAccount.CommandParameter = "Account";


            //Add to Items
            PnlSource_Ribbon.Items.Add(btnSTLUpload);
            PnlSource_Ribbon.Items.Add(btnSTLPrint);
            PnlSource_Ribbon.Items.Add(btnQueue);
            PnlSource_Ribbon.Items.Add(btnAccount);

            return oPanel;
        }
    }

    #region Ribbon Button Click

    /// <summary>
    /// Acts as the click handler for every ribbon button. It also hosts the ExportStl command,
    /// which uploadStlButtonCommand runs to write the STL file.
    /// </summary>
    public class RibbonButtonCommandHandler : System.Windows.Input.ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Registered in the "STL" group with the Session flag, so it runs in the application
        /// context rather than inside a single document's command.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("STL", "ExportStl", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        public void ExportStl()
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = acDoc.Editor;

            //Prompt the user for the STL filename
            PromptResult pr = ed.GetString("\nEnter STL filename: ");
            // A cancelled or failed prompt ends the command without creating a file;
            // uploadStlButtonCommand then detects the missing file and reports the error.
            if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                ed.WriteMessage("No STL filename was provided\n");
                return;
            }

            string fileName = pr.StringResult;

            // Deleting any earlier file matters because the caller judges success only by whether
            // the file exists afterwards; a stale file would otherwise pass that check.
            if (File.Exists(fileName))
                File.Delete(fileName);

            try
            {
                // The COM document is used because PostCommand feeds keystrokes into the command
                // line as if typed.
                AcadDocument doc = acDoc.GetAcadDocument() as AcadDocument;

                //using COM
                doc.PostCommand("STLOUT ");
                // These strings answer STLOUT's prompts in order: select all objects, Enter to end
                // selection, Yes to the next prompt, then the target file name. The trailing
                // spaces and newlines act as Enter for each answer.
                doc.PostCommand("All ");
                doc.PostCommand("\n");
                doc.PostCommand("Yes ");
                doc.PostCommand(fileName + " ");
                doc.PostCommand("\n");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage(ex.ToString());
            }

        }

        /// <summary>
        /// Reads the CurVer value under Software\Autodesk\AutoCAD and appends it to that path. It
        /// then opens the resulting key, reads its own CurVer, and returns the two-level registry
        /// path as a string.
        /// </summary>
        public string GetAcadCurVerKey()
        {
            #region PSEUDO CODE
            /* Get The HKEY_CURRENT_USER
             * Setup The String software directory
             * using the HKEY_CURRENT_USER Hive
             * And the current strACadAppdir open the directory
             * append the current directory value to the 
             * software directory string.
             * then open it again using the hive and software directory
             * and append another registry key
             * then open again....*/
            #endregion
            Autodesk.AutoCAD.Runtime.RegistryKey hive = Autodesk.AutoCAD.Runtime.Registry.CurrentUser;
            string basesubdir = @"Software\Autodesk\AutoCAD\"; //Open AutoCAD directory

            using (Autodesk.AutoCAD.Runtime.RegistryKey AcadKey = hive.OpenSubKey(basesubdir)) //Open the directory again same as above
            {
                //append the curr version value to the base subdir (in this case 16.0)
                basesubdir += AcadKey.GetValue("CurVer");
                using (Autodesk.AutoCAD.Runtime.RegistryKey retSubKey = hive.OpenSubKey(basesubdir)) //then open again same as above
                {
                    return (basesubdir + @"\" + retSubKey.GetValue("CurVer")); //then return the subdir + path value ( in this case its UAP51
                }

            }
        }

        public void uploadStlButtonCommand(int postAction)
        {
            Document editorDOC = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            AcadDocument doc = editorDOC.GetAcadDocument() as AcadDocument;
            var exportOptions = new ExportOptions();
            // The drawing name without folder or extension is the default STL name, for example
            // "part" for a drawing "part.dwg".
            exportOptions.fileName = Path.GetFileNameWithoutExtension(editorDOC.Name);

            // Plugin.initStlExportOptions gets the options by reference and may change fileName; a
            // false result cancels the upload.
            if (!Plugin.initStlExportOptions(ref exportOptions, 0))
                return;

            // The STL goes to a "solmeRel" folder under the user profile, named after the drawing
            // without its extension. For example, "C:\Users\x\solmeRel\part.stl" for "part.dwg".
            string output = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "solmeRel"), exportOptions.fileName) + ".stl";

            // The path is quoted so that a space inside it is not taken as the end of the
            // ExportStl filename prompt.
            string command = string.Format("ExportStl \"{0}\" ", output);


            // FILEDIA 0 makes file prompts accept typed text instead of opening dialogs; it is set
            // back to 1 after the export.
            editorDOC.SendStringToExecute("setvar FILEDIA 0 ", true, false, true);
            doc.SendCommand(command); // see code above
            editorDOC.SendStringToExecute("setvar FILEDIA 1 ", true, false, true);

            // The file's existence is the only success signal here, because ExportStl reports
            // failures only on the command line.
            if (!File.Exists(output))
            {
                MessageBox.Show("Can't export this document to STL", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string version = "Autodesk AutoCAD 2019";

            // The temporary STL is deleted once the upload form returns.
            Plugin.uploadForm(output, version, postAction);
            File.Delete(output);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The ribbon passes the clicked item as the parameter; any other object is ignored.
            RibbonCommandItem ci = parameter as RibbonCommandItem;
            if (ci != null)
            {
                int action = -1;
                switch (ci.Name)
                {
                    case "Upload":
                        action = 0;
                        break;
                    case "Print":
                        action = 1;
                        break;
                    case "IndustrialQ":
                        action = 2;
                        break;
                    case "Account":
                        action = 3;
                        break;
                }

                // Only 0 (Upload), 1 (Print) and 2 (IndustrialQ) lead to an export. "Account" maps
                // to 3, and an unknown name keeps -1, so both open the account form instead. For
                // example, Print gives 1, which passes the check and calls
                // uploadStlButtonCommand(1).
                if (action < 0 || action > 2)
                {
                    Plugin.accountForm();
                    return;
                }

                uploadStlButtonCommand(action);
            }
        }
    }
    #endregion
}
