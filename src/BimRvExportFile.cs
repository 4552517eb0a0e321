/*
 * Gathers what an export needs from the loaded Revit file (project parameters, material colors,
 * levels and one shape task per element) and then runs the steps that add them to a project
 * database in a fixed order. RvtSave_AddElements builds all four lists from the same (contents ID,
 * element ID) pairs and sets the progress total to their combined length. When a pause file has
 * been loaded, it first drops entries the export dictionary already records. Each step returns a
 * TaskMgrResult, and the first one that isn't OK ends the chain. The export dictionary is shared
 * state: it can be saved to a pause file and used later to resume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DocumentDotNet = RebroLinkForRevit.Documents;
using RvtElementsDotNet = RebroLinkForRevit.Elements;
using System.Reflection;
using System.ComponentModel.Design;
using RebroLinkBimRv.RevitEnum;
namespace RebroLinkBimRv
{
    public partial class BimRvExportFile
    {
        static Guid ParameterGUIDOfRebroGUID = new Guid("ab30e356-772b-4614-b206-b608fe0f05ca");
        /// <summary>
        /// Source document. Every lookup below resolves a pair by contents ID and then by element
        /// ID, and a miss at either level quietly skips that pair.
        /// </summary>
        private DocumentDotNet::RevitFile revitFile;
        private unsafe HostServices* svcs;
        private RvtExportSettings exportSettings;
        private Stopwatch stopWatch;
        /// <summary>
        /// Records which parameters, materials, levels and elements have already been exported. It
        /// is saved by SavePauseFile and consulted by RvtSave_AddElements_GetContinue.
        /// </summary>
        private RvtExportDictionary exportDictionary;
        UInt64 rebroGuidParameterId = 0;
        /// <summary>
        /// Starts with a fresh export dictionary, so its IsPauseLoaded flag decides later whether a
        /// run resumes or starts from scratch.
        /// </summary>
        public BimRvExportFile(RvtExportSettings exportSettings)
        {
            this.exportSettings = exportSettings;
            this.exportDictionary = new RvtExportDictionary();
            stopWatch = new Stopwatch();
        }
        /// <summary>
        /// Write-only; the pointer is stored exactly as given, with no null check.
        /// </summary>
        public unsafe HostServices* Services
        {
            set
            {
                this.svcs = value;
            }
        }
        /// <summary>
        /// Returns true when the task manager answers anything other than OK for the new position,
        /// so true means the progress update did not succeed.
        /// </summary>
        private bool OnUpdateProgress(int progressPosition)
        {
            return TaskMgrProcess.SetProgressValue(progressPosition) != TaskMgrResult.OK;
        }
        /// <summary>
        /// Writes the export dictionary to the given path, so a later run that loads it can skip
        /// the items it already records.
        /// </summary>
        public void SavePauseFile(string pauseFileName)
        {
            this.exportDictionary.Save(pauseFileName);
        }
        /// <summary>
        /// Builds one text project parameter for each distinct source parameter whose key starts
        /// with Parts, Custom or Route, or whose key is exactly Common.LayerName, across all export
        /// elements. Keys are grouped into items: a new key reuses an item whose original name
        /// matches and whose first key has the same prefix. So Parts.A and Parts.B, both named
        /// Size, share one item, while Custom.C named Size gets its own. Each item also gathers the
        /// categories of every element that carries one of its keys.
        /// </summary>
        private List<CreateProjectParameterItem> RvtSave_AddElements_GetCreateProjectParameterItems(IList<Tuple<int, int>> exportElements)
        {
            List<CreateProjectParameterItem> createProjectParameterItemList = new List<CreateProjectParameterItem>();
            // Holds every generated name so far, so that no two items get the same parameter name.
            StringCollection names = new StringCollection();
            // Maps each key to its item, so that only the first occurrence of a key runs the
            // matching and naming logic below.
            Dictionary<string, CreateProjectParameterItem> paramKeyParamItemDic = new Dictionary<string, CreateProjectParameterItem>();
            foreach (Tuple<int, int> exportElement in exportElements)
            {
                DocumentDotNet.RevitContents revitContents;
                if ((revitContents = this.revitFile.get_Contents(exportElement.Item1)) != null)
                {
                    DocumentDotNet.RevitElement revitElement;
                    if ((revitElement = revitContents.Elements[exportElement.Item2]) != null)
                    {
                        foreach (DocumentDotNet.RevitParameter parameter in revitElement.Parameters)
                        {
                            // A key without a dot is skipped entirely, including for category
                            // collection.
                            int dotIndex = parameter.ParameterKey.IndexOf(".");
                            if (dotIndex >= 0)
                            {
                                string keyPrefix = parameter.ParameterKey.Substring(0, dotIndex);
                                // Prefixes are compared exactly and case-sensitively.
                                // Common.LayerName is the only key accepted from outside the three
                                // prefixes.
                                if (keyPrefix == "Parts" || keyPrefix == "Custom" || keyPrefix == "Route" || parameter.ParameterKey == "Common.LayerName")
                                {
                                    if (!paramKeyParamItemDic.TryGetValue(parameter.ParameterKey, out CreateProjectParameterItem paramItem))
                                    {
                                        // Linear search over the items created so far. A match
                                        // needs the same display name and the same prefix as that
                                        // item's first key.
                                        foreach (CreateProjectParameterItem projectParameterItem in createProjectParameterItemList)
                                        {
                                            if (projectParameterItem.OriginalName == parameter.Name)
                                            {
                                                string parameterKey = projectParameterItem.ParameterKeys[0];
                                                int itemDotIndex = parameterKey.IndexOf(".");
                                                if (itemDotIndex >= 0 && keyPrefix == parameterKey.Substring(0, itemDotIndex))
                                                {
                                                    paramItem = projectParameterItem;
                                                    break;
                                                }
                                            }
                                        }
                                        if (paramItem == null)
                                        {
                                            // Worked example: if the base name is already taken
                                            // and so is the base name followed by " (2)", the loop
                                            // settles on the base name followed by " (3)".
                                            string baseName = exportSettings.ParameterPrefix + parameter.Name;
                                            string uniqueName = baseName;
                                            int suffixNumber = 2;
                                            for (; names.Contains(uniqueName); ++suffixNumber)
                                                uniqueName = baseName + " (" + suffixNumber + ")";
                                            names.Add(uniqueName);
                                            // Every generated item is a Text parameter with an
                                            // INVALID group; the original name is kept for
                                            // matching later keys.
                                            paramItem = new CreateProjectParameterItem(uniqueName, parameter.Name, "", ParameterType.Text, BuiltInParameterGroup.INVALID);
                                            createProjectParameterItemList.Add(paramItem);
                                        }
                                        // Keys are appended in discovery order, so
                                        // ParameterKeys[0] is the first key seen. The prefix check
                                        // above, the resume check and the comparer all rely on it.
                                        paramItem.ParameterKeys.Add(parameter.ParameterKey);
                                        paramKeyParamItemDic[parameter.ParameterKey] = paramItem;
                                    }
                                    // This runs on every occurrence of a key, not only the first,
                                    // so categories from all elements accumulate without
                                    // duplicates. CategoryID is cast directly to BuiltInCategory.
                                    BuiltInCategory builtInCategory = (BuiltInCategory)revitElement.CategoryID;
                                    if (!paramItem.Categories.Contains(builtInCategory))
                                        paramItem.Categories.Add(builtInCategory);
                                }
                            }
                        }
                    }
                }
            }
            // Only the ParameterOrders of the first contents yielded by Values is used. If the
            // file has no contents, the list keeps its discovery order.
            Dictionary<string, int> paramOrderDic = null;
            foreach (DocumentDotNet.RevitContents revitContents in this.revitFile.Values)
            {
                paramOrderDic = revitContents.ParameterOrders;
                break;
            }
            if (paramOrderDic != null)
                createProjectParameterItemList.Sort(new CreateProjectParameterItemComparer(paramOrderDic));
            return createProjectParameterItemList;
        }
        /// <summary>
        /// Adds nonzero material colors from one geometry: its own color, then each mesh color if
        /// it is a polygon mesh. If it is a solid, the method recurses into the solid's
        /// OriginalMesh. Zero is never added by this helper.
        /// </summary>
        private void RvtSave_AddElements_AddMaterialColorsFromGeometry(
          RebroLinkForRevit.Geometries.RevitGeometry revitGeometry,
          HashSet<uint> createMaterialColorSets)
        {
            if (revitGeometry.MaterialColor != 0U)
                createMaterialColorSets.Add(revitGeometry.MaterialColor);
            if (typeof(RebroLinkForRevit.Geometries.RevitPolygonMesh).IsInstanceOfType(revitGeometry))
            {
                foreach (RebroLinkForRevit.Geometries.RevitPolygonMesh.Mesh mesh in ((RebroLinkForRevit.Geometries.RevitPolygonMesh)revitGeometry).Meshes)
                {
                    uint materialColor = mesh.MaterialColor;
                    if (materialColor != 0U)
                        createMaterialColorSets.Add(materialColor);
                }
            }
            else
            {
                // A geometry that is neither a polygon mesh nor a solid contributes only its own
                // color, added above.
                if (!typeof(RebroLinkForRevit.Geometries.RevitSolid).IsInstanceOfType(revitGeometry))
                    return;
                this.RvtSave_AddElements_AddMaterialColorsFromGeometry(((RebroLinkForRevit.Geometries.RevitSolid)revitGeometry).OriginalMesh, createMaterialColorSets);
            }
        }
        /// <summary>
        /// Collects the distinct material colors used by the export elements, their geometries and
        /// the geometries of any parts they instance. Unlike the geometry helper, each element's
        /// own color is added even when it is zero.
        /// </summary>
        private List<uint> RvtSave_AddElements_GetCreateMaterialColors(
          IList<Tuple<int, int>> exportElements)
        {
            // Records parts definitions already scanned, so a definition shared by many instances
            // has its geometries visited only once.
            HashSet<int> scannedPartsIds = new HashSet<int>();
            HashSet<uint> createMaterialColorSets = new HashSet<uint>();
            foreach (Tuple<int, int> exportElement in exportElements)
            {
                DocumentDotNet.RevitContents revitContents;
                if ((revitContents = this.revitFile.get_Contents(exportElement.Item1)) != null)
                {
                    DocumentDotNet.RevitElement revitElement;
                    if ((revitElement = revitContents.Elements[exportElement.Item2]) != null)
                    {
                        createMaterialColorSets.Add(revitElement.MaterialColor);
                        foreach (RebroLinkForRevit.Geometries.RevitGeometry revitGeometry in revitElement.Geometries)
                            this.RvtSave_AddElements_AddMaterialColorsFromGeometry(revitGeometry, createMaterialColorSets);
                        if (typeof(RvtElementsDotNet.RevitPartsInstance).IsInstanceOfType(revitElement))
                        {
                            RvtElementsDotNet.RevitPartsInstance revitPartsInstance = (RvtElementsDotNet.RevitPartsInstance)revitElement;
                            DocumentDotNet.RevitParts revitParts;
                            // The parts lookup must succeed and the definition must not have been
                            // scanned yet; otherwise the instance adds nothing beyond its own
                            // colors.
                            if ((revitParts = revitContents.get_Parts(revitPartsInstance.PartsID)) != null && !scannedPartsIds.Contains(revitParts.ID))
                            {
                                // The explicit enumerator with a finally block disposes the
                                // enumerator just as a foreach loop would, even if a geometry cast
                                // throws.
                                IEnumerator enumerator = revitParts.Geometries.GetEnumerator();
                                try
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        RebroLinkForRevit.Geometries.RevitGeometry current = (RebroLinkForRevit.Geometries.RevitGeometry)enumerator.Current;
                                        this.RvtSave_AddElements_AddMaterialColorsFromGeometry(current, createMaterialColorSets);
                                    }
                                }
                                finally
                                {
                                    if (enumerator is IDisposable disposable)
                                        disposable.Dispose();
                                }
                                // The ID is marked only after a full scan. If a cast throws
                                // partway through, the definition is not recorded as scanned.
                                scannedPartsIds.Add(revitParts.ID);
                            }
                        }
                    }
                }
            }
            // Copies the set into a list. The order follows the set's enumeration, not the order
            // in which colors were found.
            List<uint> createMaterialColors = new List<uint>();
            foreach (uint color in createMaterialColorSets)
                createMaterialColors.Add(color);
            return createMaterialColors;
        }
        /// <summary>
        /// Returns a new list with no entries, so the levels step receives nothing and adds zero to
        /// the progress total.
        /// </summary>
        private List<Tuple<int, int>> RvtSave_AddElements_GetCreateLevels()
        {
            List<Tuple<int, int>> createLevels = new List<Tuple<int, int>>();
            return createLevels;
        }
        /// <summary>
        /// Runs one export pass over the given pairs. It builds the parameter, material, level and
        /// shape lists, sets the progress total, trims work already done when resuming, and then
        /// calls the steps in order, returning the first result that isn't OK.
        /// </summary>
        private TaskMgrResult RvtSave_AddElements(
          BimRvProjectDatabase projectDatabase,
          IList<Tuple<int, int>> exportElements)
        {
            List<BimRvExportFile.CreateProjectParameterItem> createProjectParameterItems = this.RvtSave_AddElements_GetCreateProjectParameterItems(exportElements);
            List<uint> createMaterialColors = this.RvtSave_AddElements_GetCreateMaterialColors(exportElements);
            List<Tuple<int, int>> createLevels = this.RvtSave_AddElements_GetCreateLevels();
            List<BimRvExportFile.CreateBrepGeometryTaskArg> createBrepGeometryTaskArgs = new List<BimRvExportFile.CreateBrepGeometryTaskArg>();
            // A task argument is created only for pairs that still resolve to an element, so the
            // shape count can be lower than the number of input pairs.
            foreach (Tuple<int, int> exportElement in exportElements)
            {
                DocumentDotNet.RevitContents revitContents;
                if ((revitContents = this.revitFile.get_Contents(exportElement.Item1)) != null)
                {
                    DocumentDotNet.RevitElement revitElement;
                    if ((revitElement = revitContents.Elements[exportElement.Item2]) != null)
                        createBrepGeometryTaskArgs.Add(new BimRvExportFile.CreateBrepGeometryTaskArg(revitContents.ContentsID, revitElement.ID));
                }
            }
            // Progress section 1 covers every planned item. For example, 5 parameters, 3 colors,
            // 40 shapes and 0 levels give a total of 48.
            TaskMgrProcess.SetProgressSection(1, createProjectParameterItems.Count + createMaterialColors.Count + createBrepGeometryTaskArgs.Count + createLevels.Count);
            // On resume, the lists are trimmed in place and progress is advanced by the number
            // skipped, so the total set above still ends at 100%.
            if (this.exportDictionary.IsPauseLoaded)
            {
                TaskMgrResult continueResult = this.RvtSave_AddElements_GetContinue(createProjectParameterItems, createMaterialColors, createLevels, createBrepGeometryTaskArgs);
                if (continueResult != TaskMgrResult.OK)
                    return continueResult;
            }
            // GUID parameter registration runs before any other step, and no result from it is
            // checked here.
            this.RvtSave_AddElements_RegisterGUIDParameter(projectDatabase, exportElements);
            // Parameters, materials and levels are created before the direct shapes. Any failure
            // or cancellation is passed back unchanged, and the later steps are not run.
            TaskMgrResult parametersResult = this.RvtSave_AddElements_Parameters(projectDatabase, createProjectParameterItems);
            if (parametersResult != TaskMgrResult.OK)
                return parametersResult;
            TaskMgrResult materialsResult = this.RvtSave_AddElements_Materials(projectDatabase, createMaterialColors);
            if (materialsResult != TaskMgrResult.OK)
                return materialsResult;
            TaskMgrResult levelsResult = this.RvtSave_AddElements_Levels(projectDatabase, createLevels);
            if (levelsResult != TaskMgrResult.OK)
                return levelsResult;
            return this.RvtSave_AddElements_DirectShapes(projectDatabase, createBrepGeometryTaskArgs);
        }
        /// <summary>
        /// Removes from each caller's list, in place, every entry the loaded export dictionary
        /// already contains, and counts the removals. It then reports that count as the progress
        /// value and returns the task manager's answer.
        /// </summary>
        private TaskMgrResult RvtSave_AddElements_GetContinue(
          List<BimRvExportFile.CreateProjectParameterItem> createProjectParameterItems,
          List<uint> createMaterialColors,
          List<Tuple<int, int>> createLevels,
          List<BimRvExportFile.CreateBrepGeometryTaskArg> createBrepGeometryTaskArgs)
        {
            int skippedCount = 0;
            for (int index = 0; index < createProjectParameterItems.Count; ++index)
            {
                // A parameter item is judged only by its first key; other keys in the same item
                // are not checked.
                if (this.exportDictionary.ContainsParameter(createProjectParameterItems[index].ParameterKeys[0]))
                {
                    // After RemoveAt, the following entry shifts down into this index. For
                    // example, removing index 2 moves index 3 to 2, and the decrement makes the
                    // loop test index 2 again.
                    createProjectParameterItems.RemoveAt(index);
                    ++skippedCount;
                    --index;
                }
            }
            for (int index = 0; index < createMaterialColors.Count; ++index)
            {
                if (this.exportDictionary.ContainsMaterial(createMaterialColors[index]))
                {
                    createMaterialColors.RemoveAt(index);
                    ++skippedCount;
                    --index;
                }
            }
            for (int index = 0; index < createLevels.Count; ++index)
            {
                if (this.exportDictionary.ContainsLevel(createLevels[index]))
                {
                    createLevels.RemoveAt(index);
                    ++skippedCount;
                    --index;
                }
            }
            for (int index = 0; index < createBrepGeometryTaskArgs.Count; ++index)
            {
                if (this.exportDictionary.ContainsElement(createBrepGeometryTaskArgs[index].ElementID))
                {
                    createBrepGeometryTaskArgs.RemoveAt(index);
                    ++skippedCount;
                    --index;
                }
            }
            // The skipped count becomes the progress position. A result other than OK makes
            // RvtSave_AddElements return it before creating anything.
            return TaskMgrProcess.SetProgressValue(skippedCount);
        }
        /// <summary>
        /// Lists every element of every contents as a (contents ID, element ID) pair. The set drops
        /// duplicate pairs, and the output order follows the set's enumeration.
        /// </summary>
        private IList<Tuple<int, int>> GetExportElements()
        {
            HashSet<Tuple<int, int>> tupleSet = new HashSet<Tuple<int, int>>();
            foreach (DocumentDotNet.RevitContents revitContents in this.revitFile.Values)
            {
                foreach (DocumentDotNet.RevitElement element in revitContents.Elements)
                    tupleSet.Add(Tuple.Create<int, int>(revitContents.ContentsID, element.ID));
            }
            List<Tuple<int, int>> exportElements = new List<Tuple<int, int>>();
            foreach (Tuple<int, int> tuple in tupleSet)
                exportElements.Add(tuple);
            return exportElements;
        }
        /// <summary>
        /// Turns one task argument into a geometry item whose native node array is filled for the
        /// given project database. Returns null when the contents or the element no longer
        /// resolves. exTag must be a BimRvProjectDatabase, or the cast throws InvalidCastException.
        /// </summary>
        private unsafe BimRvExportFile.CreateBrepGeometryItem CreateBrepGeometryQueue(
          BimRvExportFile.CreateBrepGeometryTaskArg taskArg,
          object exTag)
        {
            DocumentDotNet.RevitContents contents;
            if ((contents = this.revitFile.get_Contents(taskArg.ContentID)) == null)
                return null;
            DocumentDotNet.RevitElement element;
            if ((element = contents.Elements[taskArg.ElementID]) == null)
                return null;
            string message = "BimRvFamilyDatabase::CreateBrepGeometryQueue ID=#" + element.RebroEntityID;
            // The external ID is added only when nonzero. For example, entity 12 with external 34
            // logs "ID=#12:34".
            if (element.RebroExternalID != 0U)
                message = message + ":" + element.RebroExternalID;
            ExportLogger.WriteLine(message + " [" + element.ElementClassName + "]");
            // The log section wraps only the geometry step, so messages written while adding
            // geometry are grouped under this element's line.
            ExportLogger.EnterSection();
            BimRvProjectDatabase projectDatabase = (BimRvProjectDatabase)exTag;
            BimRvExportFile.CreateBrepGeometryItem brepGeometryItem = new BimRvExportFile.CreateBrepGeometryItem(taskArg.ContentID, taskArg.ElementID);
            this.CreateBrepGeometryQueue_AddGeometry(contents, element, projectDatabase, brepGeometryItem.GeometryNodePtrArray);
            ExportLogger.LeaveSection();
            return brepGeometryItem;
        }
        /// <summary>
        /// Describes one project parameter to create. The key and category lists are returned as
        /// live lists, and the builder above fills them after construction.
        /// </summary>
        public class CreateProjectParameterItem
        {
            private List<string> parameterKeys;
            private List<BuiltInCategory> categories;
            public string Name;
            public string OriginalName;
            public string Description;
            public ParameterType ParameterType;
            public BuiltInParameterGroup ParameterGroup;
            public CreateProjectParameterItem(
              string name,
              string originalName,
              string description,
              ParameterType parameterType,
              BuiltInParameterGroup parameterGroup)
            {
                this.parameterKeys = new List<string>();
                this.categories = new List<BuiltInCategory>();
                this.Name = name;
                this.OriginalName = originalName;
                this.Description = description;
                this.ParameterType = parameterType;
                this.ParameterGroup = parameterGroup;
            }
            public List<string> ParameterKeys
            {
                get
                {
                    return this.parameterKeys;
                }
            }
            public List<BuiltInCategory> Categories
            {
                get
                {
                    return this.categories;
                }
            }
        }
        /// <summary>
        /// Orders parameter items by the order value of the first of their keys that appears in the
        /// dictionary, so the sorted list follows the source file's parameter order.
        /// </summary>
        public class CreateProjectParameterItemComparer : IComparer<CreateProjectParameterItem>
        {
            private Dictionary<string, int> parameterOrders;
            public CreateProjectParameterItemComparer(Dictionary<string, int> parameterOrders)
            {
                this.parameterOrders = parameterOrders;
            }
            public virtual int Compare(
              BimRvExportFile.CreateProjectParameterItem x,
              BimRvExportFile.CreateProjectParameterItem y)
            {
                // TryGetValue writes 0 to the out variable on a miss, so an item none of whose
                // keys are found keeps order 0.
                int xOrder = 0;
                foreach (string parameterKey in x.ParameterKeys)
                {
                    if (this.parameterOrders.TryGetValue(parameterKey, out xOrder))
                        break;
                }
                int yOrder = 0;
                foreach (string parameterKey in y.ParameterKeys)
                {
                    if (this.parameterOrders.TryGetValue(parameterKey, out yOrder))
                        break;
                }
                // A negative result sorts x first. For example, orders 3 and 7 give -4.
                return xOrder - yOrder;
            }
        }
        /// <summary>
        /// Identifies one element to export as a shape, by its contents ID and element ID.
        /// </summary>
        public class CreateBrepGeometryTaskArg
        {
            public int ContentID;
            public int ElementID;
            public CreateBrepGeometryTaskArg(int contentID, int elementID)
            {
                this.ContentID = contentID;
                this.ElementID = elementID;
            }
        }
        public partial class CreateBrepGeometryItem : BimRvExportFile.CreateBrepGeometryTaskArg, IDisposable
        {
            /// <summary>
            /// Native node array filled by CreateBrepGeometryQueue_AddGeometry; a null pointer
            /// means there is nothing to release.
            /// </summary>
            public unsafe NativeGeometryNode* GeometryNodePtrArray;

            /// <summary>
            /// Returns early when no array was set. Otherwise it passes a value read from the
            /// array's first eight bytes to Module1.nj and then frees the array's memory block.
            /// </summary>
            private unsafe void ReleaseGeometryNodes()
            {
                NativeGeometryNode* geometryNodePtrArray = this.GeometryNodePtrArray;
                if (geometryNodePtrArray == null)
                    return;
                Module1.nj(*(long*)geometryNodePtrArray - 16L);
                Module1.delete((void*)geometryNodePtrArray, 8UL);
            }

            /// <summary>
            /// The native nodes are released only on the disposing path; a call with false releases
            /// nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.ReleaseGeometryNodes();
                }
            }

            /// <summary>
            /// Each item returned by CreateBrepGeometryQueue has to be disposed for its native
            /// nodes to be released.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
