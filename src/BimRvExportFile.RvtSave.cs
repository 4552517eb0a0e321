/*
 * Writes the loaded document into a BIM project database and saves it as the export's output file,
 * reporting progress in four registered task-manager sections. RvtSave opens either the project
 * template or, for a resumed export, the paused output. It passes the export elements to
 * RvtSave_AddElements and then saves the result; on Pause it saves and returns at once. The
 * parameter, material and direct-shape helpers each work through a prepared list, create records
 * in the database and store the new IDs in exportDictionary. Each helper steps the progress once
 * per item and stops at the first result that is not OK. Direct shapes come from a parallel queue
 * whose items own native node arrays, which this thread disposes after use.
 */
using System;
using System.Collections.Generic;
using DocumentDotNet = RebroLinkForRevit.Documents;
using RvtElementsDotNet = RebroLinkForRevit.Elements;
using RebroLinkBimRv.RevitEnum;
namespace RebroLinkBimRv
{
    public partial class BimRvExportFile
    {
        /// <summary>
        /// The plain project template in BimRvSetting.ProjectTemplatesFolder that a new export starts from.
        /// </summary>
        const string ProjectTemplateFileName = "Project.rte";

        /// <summary>
        /// Exports revitFile to OutputRevitProjectFileName. On Pause the output so far is written;
        /// on Cancel or Error nothing is.
        /// </summary>
        public unsafe TaskMgrResult RvtSave(DocumentDotNet::RevitFile revitFile)
        {
            // The field is set first because the helpers and the geometry queue look up contents
            // and elements through it by ID.
            this.revitFile = revitFile;
            // Restart makes the logged time cover only this run; the time is logged only when
            // every step succeeds.
            stopWatch.Restart();
            // Pause is offered only while the elements are exported, between two written items.
            List<TaskMgrSectionInfo> sectionInfos = new List<TaskMgrSectionInfo>();
            // The sections run in this order: 0 opens the database, 1 adds the elements, 2 saves,
            // 3 finishes. Their third arguments, 10, 70, 10 and 10, add up to 100.
            sectionInfos.Add(new TaskMgrSectionInfo(LanguageText.BimRvExportFile.TaskMessage01, LanguageText.BimRvExportFile.TaskExtension01, 10, false, true));
            sectionInfos.Add(new TaskMgrSectionInfo(LanguageText.BimRvExportFile.TaskMessage02, LanguageText.BimRvExportFile.TaskExtension02, 70, true, true));
            sectionInfos.Add(new TaskMgrSectionInfo(LanguageText.BimRvExportFile.TaskMessage03, LanguageText.BimRvExportFile.TaskExtension03, 10, false, false));
            sectionInfos.Add(new TaskMgrSectionInfo(LanguageText.BimRvExportFile.TaskMessage04, LanguageText.BimRvExportFile.TaskExtension03, 10, false, false));
            // The sections must be registered before SetProgressSection. Any result other than OK
            // returns before a database is opened.
            TaskMgrResult result = TaskMgrProcess.RegisterSectionInfos(sectionInfos);
            if (result == TaskMgrResult.OK)
                result = TaskMgrProcess.SetProgressSection(0, 1);
            if (result != TaskMgrResult.OK)
                return result;
            // The using block disposes the database on every return inside it: Pause, Cancel,
            // Error or success.
            using (BimRvProjectDatabase projectDatabase = new BimRvProjectDatabase(this.svcs))
            {
                // A resumed export goes on in the output written when it paused.
                projectDatabase.LoadFile(this.exportDictionary.IsPauseLoaded ? this.exportSettings.OutputRevitProjectFileName : BimRvSetting.ProjectTemplatesFolder + ProjectTemplateFileName);
                // If the file can't be read as a database, the export ends with Error before
                // anything is written.
                if (!projectDatabase.IsValidDatabase)
                    return TaskMgrResult.Error;
                // Completes the single step of section 0.
                if ((result = TaskMgrProcess.ProgressPerformStep()) != TaskMgrResult.OK)
                    return result;
                // The result of adding the elements decides what happens next: save and pause, go
                // on to save, or stop with nothing written.
                result = this.RvtSave_AddElements(projectDatabase, this.GetExportElements());
                if (result == TaskMgrResult.Pause)
                    return projectDatabase.SaveAs(this.exportSettings.OutputRevitProjectFileName) == OdResult.eOk ? TaskMgrResult.Pause : TaskMgrResult.Error;
                if (result == TaskMgrResult.OK)
                    result = TaskMgrProcess.SetProgressSection(2, 1);
                if (result != TaskMgrResult.OK)
                    return result;
                // The database is saved before section 2 is stepped, so that step reports a
                // finished save.
                if (projectDatabase.SaveAs(this.exportSettings.OutputRevitProjectFileName) != OdResult.eOk)
                    return TaskMgrResult.Error;
                if ((result = TaskMgrProcess.ProgressPerformStep()) == TaskMgrResult.OK)
                    result = TaskMgrProcess.SetProgressSection(3, 1);
                if (result != TaskMgrResult.OK)
                    return result;
            }
            stopWatch.Stop();
            ExportLogger.WriteLine("RvtSave: " + stopWatch.Elapsed);
            // The last step of section 3 gives the method its result, so a Cancel answered here
            // still ends the run as Cancel.
            return TaskMgrProcess.ProgressPerformStep();
        }

        /// <summary>
        /// Loads what a paused export wrote, so that RvtSave writes only the rest.
        /// </summary>
        public bool LoadPauseFile(string pauseFileName)
        {
            // Returns false when the pause file can't be read; Main then does not call RvtSave.
            return this.exportDictionary.Load(pauseFileName);
        }

        /// <summary>
        /// A shared text parameter for every category exported, registered once: a resumed export
        /// finds it in the dictionary under the GUID.
        /// </summary>
        private unsafe void RvtSave_AddElements_RegisterGUIDParameter(
          BimRvProjectDatabase projectDatabase,
          IList<Tuple<int, int>> exportElements)
        {
            // The GUID's text is the dictionary key, the same on every run, so a resumed export
            // reuses the parameter ID it stored.
            string parameterKey = ParameterGUIDOfRebroGUID.ToString();
            if (this.exportDictionary.ContainsParameter(parameterKey))
            {
                this.rebroGuidParameterId = this.exportDictionary.GetParameterId(parameterKey);
                return;
            }
            // Collects distinct categories in first-seen order. Entries whose contents or element
            // ID don't resolve are skipped.
            List<BuiltInCategory> categories = new List<BuiltInCategory>();
            foreach (Tuple<int, int> exportElement in exportElements)
            {
                DocumentDotNet.RevitContents revitContents;
                DocumentDotNet.RevitElement revitElement;
                // Example: elements with CategoryID -2008000, -2008000 and -2008044 give two
                // entries, OST_DuctCurves and OST_PipeCurves.
                if ((revitContents = this.revitFile.get_Contents(exportElement.Item1)) != null && (revitElement = revitContents.Elements[exportElement.Item2]) != null && !categories.Contains((BuiltInCategory)revitElement.CategoryID))
                    categories.Add((BuiltInCategory)revitElement.CategoryID);
            }
            ulong parameterId = 0UL;
            // The name is the configured prefix plus "GUID". If creation fails,
            // rebroGuidParameterId is not assigned and no key is stored, so a later run tries
            // again.
            if (projectDatabase.CreateProjectParameter(this.exportSettings.ParameterPrefix + "GUID", "", ParameterType.Text, BuiltInParameterGroup.INVALID, categories, ParameterGUIDOfRebroGUID, &parameterId) == OdResult.eOk)
            {
                this.rebroGuidParameterId = parameterId;
                this.exportDictionary.AddParameterId(parameterKey, parameterId);
            }
        }

        /// <summary>
        /// Creates each prepared parameter once and maps every one of its keys to the single new
        /// ID, so several keys can share one parameter.
        /// </summary>
        private unsafe TaskMgrResult RvtSave_AddElements_Parameters(
          BimRvProjectDatabase projectDatabase,
          List<BimRvExportFile.CreateProjectParameterItem> createProjectParameterItems)
        {
            foreach (BimRvExportFile.CreateProjectParameterItem item in createProjectParameterItems)
            {
                ulong parameterId = 0UL;
                if (projectDatabase.CreateProjectParameter(item.Name, item.Description, item.ParameterType, item.ParameterGroup, item.Categories, &parameterId) == OdResult.eOk)
                {
                    foreach (string parameterKey in item.ParameterKeys)
                        this.exportDictionary.AddParameterId(parameterKey, parameterId);
                }
                // Progress is stepped whether or not creation succeeded. A result that is not OK
                // returns at once, and the items after it are not created.
                TaskMgrResult result = TaskMgrProcess.ProgressPerformStep();
                if (result != TaskMgrResult.OK)
                    return result;
            }
            return TaskMgrResult.OK;
        }

        /// <summary>
        /// Maps each colour to its new material. CreateBrepGeometryQueue_AddGeometry later resolves
        /// colours to materials through GetMaterialId.
        /// </summary>
        private unsafe TaskMgrResult RvtSave_AddElements_Materials(
          BimRvProjectDatabase projectDatabase,
          List<uint> createMaterialColors)
        {
            foreach (uint color in createMaterialColors)
            {
                ulong materialId = 0UL;
                if (projectDatabase.CreateMaterial(color, &materialId) == OdResult.eOk)
                    this.exportDictionary.AddMaterialId(color, materialId);
                TaskMgrResult result = TaskMgrProcess.ProgressPerformStep();
                if (result != TaskMgrResult.OK)
                    return result;
            }
            return TaskMgrResult.OK;
        }

        /// <summary>
        /// This version has no levels to create, so each listed level only steps the progress.
        /// </summary>
        private TaskMgrResult RvtSave_AddElements_Levels(
          BimRvProjectDatabase projectDatabase,
          List<Tuple<int, int>> createLevels)
        {
            foreach (Tuple<int, int> level in createLevels)
            {
                TaskMgrResult result = TaskMgrProcess.ProgressPerformStep();
                if (result != TaskMgrResult.OK)
                    return result;
            }
            return TaskMgrResult.OK;
        }

        /// <summary>
        /// The nodes of the elements are built in parallel (one after another when DebugSerialTask),
        /// while this thread makes one element of each, in the element's category.
        /// </summary>
        private unsafe TaskMgrResult RvtSave_AddElements_DirectShapes(
          BimRvProjectDatabase projectDatabase,
          List<BimRvExportFile.CreateBrepGeometryTaskArg> createBrepGeometryTaskArgs)
        {
            bool isSerial = this.exportSettings.DebugSerialTask;
            // The engine is sized from the processor count and twice that, for example 8 and 16 on
            // eight cores. It shares the task manager's cancel token source.
            using (ParallelTaskQueueEngine<BimRvExportFile.CreateBrepGeometryTaskArg, BimRvExportFile.CreateBrepGeometryItem> engine = new ParallelTaskQueueEngine<BimRvExportFile.CreateBrepGeometryTaskArg, BimRvExportFile.CreateBrepGeometryItem>(Environment.ProcessorCount, 2 * Environment.ProcessorCount, TaskMgrProcess.CancelTokenSource, isSerial))
            {
                // CreateBrepGeometryQueue builds one item from each argument, using
                // projectDatabase.
                engine.Start(this.CreateBrepGeometryQueue, createBrepGeometryTaskArgs, projectDatabase);
                BimRvExportFile.CreateBrepGeometryItem item = null;
                bool isSetCancel = false;
                // The loop ends only by returning: all items taken, a cancel, or a progress step
                // that is not OK.
                for (int index = 0; ; ++index)
                {
                    // In serial mode each item is made on this thread just before it is taken; an
                    // element that gives no item is passed over.
                    if (isSerial)
                    {
                        if (index == createBrepGeometryTaskArgs.Count)
                            return TaskMgrResult.OK;
                        if (!engine.ExecuteTaskForSerialDebugMode())
                            continue;
                    }
                    // When no item comes back and no cancel was set, the queue is drained and the
                    // method returns OK. When a cancel was set, any item still held is disposed
                    // first and the method returns Cancel.
                    if (!engine.PopAtQueue(ref item, ref isSetCancel))
                    {
                        if (!isSetCancel)
                            return TaskMgrResult.OK;
                        item?.Dispose();
                        return TaskMgrResult.Cancel;
                    }
                    // The item's content and element IDs are resolved again here only to read the
                    // element's category.
                    DocumentDotNet.RevitElement element = this.revitFile.get_Contents(item.ContentID).Elements[item.ElementID];
                    ulong elementId = 0UL;
                    // The source element ID is mapped to the new database ID. A failed creation
                    // maps nothing, but the item is still disposed and the progress still stepped.
                    if (projectDatabase.CreateElement((BuiltInCategory)element.CategoryID, item.GeometryNodePtrArray, &elementId) == OdResult.eOk)
                        this.exportDictionary.AddElementId(item.ElementID, elementId);
                    // Dispose frees the item's native node array. Clearing the reference keeps the
                    // cancel path from disposing the same item twice.
                    item.Dispose();
                    item = null;
                    TaskMgrResult result = TaskMgrProcess.ProgressPerformStep();
                    if (result != TaskMgrResult.OK)
                    {
                        // Cancelling the engine stops the workers, so no further items are built
                        // after a Pause, Cancel or Error.
                        engine.Cancel();
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Nodes for every geometry of the element, and of its parts for a parts instance. A mesh
        /// takes the exported material of its own colour, else the geometry's, else the element's.
        /// </summary>
        private unsafe void CreateBrepGeometryQueue_AddGeometry(
          DocumentDotNet.RevitContents contents,
          DocumentDotNet.RevitElement element,
          BimRvProjectDatabase projectDatabase,
          NativeGeometryNode* geometryNodePtrArray)
        {
            // Works on a copy, so appending the parts' geometries leaves element.Geometries
            // unchanged.
            List<RebroLinkForRevit.Geometries.RevitGeometry> geometries = new List<RebroLinkForRevit.Geometries.RevitGeometry>(element.Geometries);
            DocumentDotNet.RevitParts revitParts;
            // A parts instance whose PartsID is unknown exports only its own geometries.
            if (typeof(RvtElementsDotNet.RevitPartsInstance).IsInstanceOfType(element) && (revitParts = contents.get_Parts(((RvtElementsDotNet.RevitPartsInstance)element).PartsID)) != null)
                geometries.AddRange(revitParts.Geometries);
            foreach (RebroLinkForRevit.Geometries.RevitGeometry revitGeometry in geometries)
            {
                // The element's colour is passed as the last fallback. A geometry that can't be
                // added is logged and skipped, and the rest still go into the same array.
                if (!BimRvGeUtils.AddGeometryNodes(geometryNodePtrArray, revitGeometry, element.MaterialColor, this.exportDictionary.GetMaterialId))
                    ExportLogger.WriteLine("Skipped geometry [" + revitGeometry.GetType().Name + "]");
            }
        }

        public partial class CreateBrepGeometryItem
        {
            /// <summary>
            /// Starts with an empty node array, which Dispose releases.
            /// </summary>
            public unsafe CreateBrepGeometryItem(int contentID, int elementID)
                : base(contentID, elementID)
            {
                this.GeometryNodePtrArray = NativeMethods.CreateGeometryNodeArray();
            }
        }
    }
}
