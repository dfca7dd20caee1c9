/*
 * Runs when AutoCAD loads and unloads the plugin. Initialize first appends a load record with the
 * time, assembly path and module version id to a log under local application data. It then starts
 * the licence and reporting work, and attaches the ribbon, menu and idle-document handlers. Each
 * handler is attached in its own try, so one failure is logged by type name without stopping the
 * rest. Terminate detaches the handlers in the reverse of that order.
 */
using System;
using System.IO;
using System.Reflection;
using App.BatchPrint;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Resources;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint
{
    public class PluginEntry : IExtensionApplication
    {
        public void Initialize()
        {
            // Any failure while writing the load record is swallowed, so logging cannot stop the
            // plugin from loading.
            try
            {
                Assembly assembly = typeof(PluginEntry).Assembly;
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LazyStrings.GetString79());
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(Path.Combine(logFolder, LazyStrings.GetString80()), string.Concat(
                    DateTime.Now.ToString(),
                    LazyStrings.GetString82(),
                    assembly.Location,
                    LazyStrings.GetString83(),
                    assembly.ManifestModule.ModuleVersionId.ToString(),
                    Environment.NewLine));
            }
            catch
            {
            }

            // These two calls sit outside any try, so an exception thrown from them would end
            // Initialize before the ribbon is attached.
            LicenseService.EnsureLicenseAsync();
            LicenseService.ReportToServersAsync();

            try
            {
                RibbonTabInstaller.AttachAndRefresh();
            }
            catch (System.Exception ex)
            {
                LicenseService.WriteLog(LazyStrings.GetString84(), LazyStrings.GetString85(), ex.GetType().Name);
            }

            try
            {
                IdleMenuInstaller.Start();
            }
            catch (System.Exception ex)
            {
                LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString85(), ex.GetType().Name);
            }

            try
            {
                DocumentIdleProcessor.Attach();
            }
            catch (System.Exception ex)
            {
                LicenseService.WriteLog(LazyStrings.GetString87(), LazyStrings.GetString85(), ex.GetType().Name);
            }

            // The start-up message is only written when a document is open. With none open, it is
            // skipped.
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor editor = doc != null ? doc.Editor : null;
            if (editor != null)
                editor.WriteMessage(LazyStrings.GetString88());
        }

        public void Terminate()
        {
            DocumentIdleProcessor.Detach();
            IdleMenuInstaller.Stop();
            RibbonTabInstaller.DetachHandlers();
        }
    }
}
