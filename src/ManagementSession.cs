/*
 * Manages the XSLT scripts used to transform JDF: it adds, deletes, enables, reorders, lists and
 * exports them, and supplies compiled transforms. Three collaborators share the state. The
 * persistent store keeps each script id, its enabled flag and the list order. ScriptManager keeps
 * the script files, and XslCache keeps compiled XslCompiledTransform objects. Mutating methods
 * update all three together. The mutating and listing methods check mSessionAO.IsScheduled; when
 * it is false they pass themselves to Schedule and either block on a TaskCompletionSource result
 * or return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Xsl;
using System.Threading.Tasks;

using Ixvera.IFace.AO;
using Ixvera.IFace.Jdfprocessori;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class ManagementSession : IJdfProcessorManagementSession, IDisposable
    {
        #region Members

        /// <summary>
        /// The active object whose Schedule the public methods use to rerun themselves when
        /// IsScheduled is false.
        /// </summary>
        readonly IActiveObject mSessionAO;
        Inner<string> mManagementSessionName;
        Inner<PersistClient> mPersistClient;
        /// <summary>
        /// Store of script entries (id plus enabled flag); its iteration order is the order in
        /// which scripts are listed and moved.
        /// </summary>
        Inner<XsltStoreClient> mXsltPersistentStore;
        Inner<ScriptManager> mScriptManager;
        /// <summary>
        /// Compiled transforms keyed by script id; enabling or adding a script puts it here, and
        /// disabling or deleting removes it.
        /// </summary>
        Inner<XslCache> mXslCache;
        string tempZipPath;
        /// <summary>
        /// Optional logger; every use goes through ?. so a null logger just skips logging.
        /// </summary>
        JDFLogging mJDFLogger;

        #endregion

        /// <summary>
        /// Selects whether GetTransformationScriptList returns every stored script or only those
        /// whose enabled flag is set.
        /// </summary>
        public enum EnabledFilter
        {
            All,
            Enabled
        }

        #region Construction / Destruction

        public ManagementSession(IActiveObject sessionAO,
                                 string sessionName,
                                 Inner<PersistClient> persistClient,
                                 Inner<XsltStoreClient> xsltPersistentStore,
                                 Inner<ScriptManager> scriptManager,
                                 JDFLogging  JDFLogger,
                                 Inner<XslCache> xslCache = null)
        {
            mSessionAO = sessionAO;
            // The name is wrapped through the active object rather than stored as a plain string.
            mManagementSessionName = mSessionAO.CreateInner(sessionName);
            mPersistClient = persistClient;
            mXsltPersistentStore = xsltPersistentStore;
            mScriptManager = scriptManager;
            mXslCache = xslCache;
            mJDFLogger = JDFLogger;
            try
            {
                // GetEnvironmentVariable returns null when the variable is unset, so the c:\temp\
                // fallback below applies only when the lookup throws.
                tempZipPath = Environment.GetEnvironmentVariable("OCETEMP");
            }
            catch (Exception e)
            {
                tempZipPath = @"c:\temp\";
                Proglibs.Dus.Dus.Trace2($"Exception {e.ToString()}, when retrieve environment variable \"OCETEMP\"", "DUS");
            }
        }
 

        /// <summary>
        /// True only if the global transformation flag is on and at least one stored script is
        /// enabled; it reads the store directly without scheduling.
        /// </summary>
        public bool IsTransformationEnabled()
        {
            bool result = false;
            Boolean transformationEnabled;
            transformationEnabled = mPersistClient.Value.GetJdfTransformationEnabled();
            XsltScript xsltScriptItem;
            if (transformationEnabled)
            {
                if (mXsltPersistentStore.Value.TryGetFirstXsltScript(out xsltScriptItem))
                {
                    // With scripts [A disabled, B enabled, C], the loop checks A, sets result on
                    // B, and the !result test ends it before C is visited.
                    do
                    {
                        if (xsltScriptItem.GetEnabled() == true)
                        {
                            result = true;
                        }
                    } while (xsltScriptItem.TryGetNextXsltScript(out xsltScriptItem) && !result);
                }
            }

            return result;
        }

        /// <summary>
        /// Compiles the file into a throwaway XslCache under a fixed key, so success means the XSLT
        /// loads; the compiled result is discarded and the shared cache is left untouched.
        /// </summary>
        private bool ValidateTransformationScript(string scriptFilename)
        {
            var scriptIsValid = false;
            try
            {
                XslCache temporaryXslCacheItem = new XslCache();
                var xslCompiledTransformItem = temporaryXslCacheItem.Add("tempId", scriptFilename);
                if (xslCompiledTransformItem != null)
                {
                    scriptIsValid = true;
                    Proglibs.Dus.Dus.Trace2($"Xslt script {scriptFilename} is valid", "DUS");
                }

            }
            catch (Exception ex)
            {
                Proglibs.Dus.Dus.Trace2($"Invalid XSL document {scriptFilename}. Exception {ex.ToString()}", "DUS");
            }
            return scriptIsValid;
        }
        #endregion

        #region IJdfProcessorManagementSession members
        /// <summary>
        /// Returns Succeeded, AlreadyExistingScript or InvalidScript; InvalidScript is also the
        /// result when the path is bad, the XSLT fails to compile, or SaveScript returns false.
        /// </summary>
        public ValidationResult AddTransformationScript(string scriptFilename)
        {
            // The constructor argument is the task's AsyncState, not a preset result; the result
            // is always set later by SetResult.
            var completion = new TaskCompletionSource<ValidationResult>(ValidationResult.InvalidScript);

            if (mSessionAO.IsScheduled)
            {
                Proglibs.Dus.Dus.Trace2($"Try to add TransformationScript with name {scriptFilename}", "DUS");
                ValidationResult validationResult = ValidationResult.InvalidScript;
                string scriptId = "";
                try
                {
                    // The script id is the file name without extension, for example
                    // C:\scripts\Invert.xsl gives the id Invert, so two files with the same base
                    // name in different folders collide.
                    scriptId = Path.GetFileNameWithoutExtension(scriptFilename);
                    // The returned full path is unused; an exception here for a malformed path
                    // reaches the catch and is reported as an invalid file path.
                    Path.GetFullPath(scriptFilename);
                    if (ValidateTransformationScript(scriptFilename))
                    {
                        XsltScript xsltScriptItem;
                        // Check if script already exist
                        if (!mXsltPersistentStore.Value.TryGetXsltScript(scriptId, out xsltScriptItem))
                        {
                            // Save item to directory
                            if (mScriptManager.Value.SaveScript(scriptFilename))
                            {
                                // New scripts are always stored enabled, so the branch below
                                // always compiles the script into the cache.
                                var scriptEnabled = true;
                                // Add persistent element
                                mXsltPersistentStore.Value.AddXsltScript(scriptId, scriptEnabled);
                                if(scriptEnabled)
                                {
                                    mXslCache.Value.Add(scriptId, scriptFilename);
                                }

                                // The logged path comes from the static
                                // ScriptManager.RetrieveScriptPath for the new id, not from the
                                // caller's filename.
                                mJDFLogger?.WriteScriptInfo(ScriptManager.RetrieveScriptPath(scriptId), scriptId);

                                validationResult = ValidationResult.Succeeded;
                                Proglibs.Dus.Dus.Trace2($"Added TransformationScript with name {scriptFilename}", "DUS");
                            }
                        }
                        else
                        {
                            Proglibs.Dus.Dus.Trace2($"Script already exist {scriptId}", "DUS");
                            validationResult = ValidationResult.AlreadyExistingScript;
                        }
                    }
                    else
                    {
                        Proglibs.Dus.Dus.Trace2($"Script is invalid", "DUS");
                        mJDFLogger?.WriteScriptErrorInfo(scriptId, "Script is invalid");
                    }
                }
                catch (Exception ex)
                {
                    Proglibs.Dus.Dus.Trace2($"Invalid file path for scriptFilename = {ex.ToString()}", "DUS");
                    mJDFLogger?.WriteScriptErrorInfo(scriptId, "Invalid file path " + scriptFilename);
                }
                // On the scheduled path the result is set before returning, so Task.Result below
                // does not block.
                completion.SetResult(validationResult);
            }
            else
            {
                // The scheduled callback reruns this method, which takes the IsScheduled branch
                // and returns its result, and the caller blocks on Wait until that happens.
                mSessionAO.Schedule(() => {
                    completion.SetResult(AddTransformationScript(scriptFilename));
                });
                completion.Task.Wait();
                // The log of enabled scripts runs only on the caller's side after the add
                // finishes, so a call made while already scheduled does not log it.
                mJDFLogger?.LogAddedScript(GetEnabledTransformationScriptList());
            }

            return (completion.Task.Result);
        }

        /// <summary>
        /// Instance path lookup through the ScriptManager held by this session; RetrieveScriptPath
        /// at the end uses the static variant.
        /// </summary>
        public string GetScriptPath(string scriptName)
        {
            return mScriptManager.Value.GetScriptPath(scriptName);

        }
        /// <summary>
        /// When not scheduled, the work is queued and the method returns before any script is
        /// removed.
        /// </summary>
        public void DeleteTransformationScript(List<string> scriptIds)
        {
            if (mSessionAO.IsScheduled)
            {
                Proglibs.Dus.Dus.Trace2($"DeleteTransformationScript {string.Join(", ", scriptIds)}", "DUS");
                foreach (var scriptId in scriptIds)
                {
                    // For each id: the store entry, then the file, then the cached transform. An
                    // exception for one id is traced and the loop goes on with the next.
                    try
                    {
                        mXsltPersistentStore.Value.RemoveXsltScript(scriptId);
                        mScriptManager.Value.DeleteScript(scriptId);
                        mXslCache.Value.Remove(scriptId);
                        // Already on the scheduled path, so GetTransformationScriptList builds the
                        // list directly instead of queuing itself.
                        mJDFLogger?.LogDeletedScript(scriptId, GetTransformationScriptList());
                    }
                    catch (Exception ex)
                    {
                        Proglibs.Dus.Dus.Trace3($"Exception in the script list {ex.ToString()} for id = {scriptId}", "DUS");
                    }
                }

            }
            else
            {
                mSessionAO.Schedule(() => {
                    DeleteTransformationScript(scriptIds);
                });
            }
        }

        /// <summary>
        /// Ids missing from the store are skipped without a trace, and a call from outside the
        /// scheduled context returns before anything changes.
        /// </summary>
        public void EnableTransformationScript(List<string> scriptIds, bool enabled)
        {
            if (mSessionAO.IsScheduled)
            {
                Proglibs.Dus.Dus.Trace2($"EnableTransformationScript {string.Join(", ", scriptIds)}, status = {enabled.ToString()}", "DUS");
                foreach (var scriptId in scriptIds)
                {

                    XsltScript xsltScriptItem;
                    if (mXsltPersistentStore.Value.TryGetXsltScript(scriptId, out xsltScriptItem))
                    {
                        xsltScriptItem.SetEnabled(enabled);
                        // Enabling compiles the script from its stored path into the cache;
                        // disabling only drops the cached transform and keeps the file and store
                        // entry.
                        if (enabled)
                        {
                            mXslCache.Value.Add(xsltScriptItem.GetId(), GetScriptPath(xsltScriptItem.GetId()));
                            Proglibs.Dus.Dus.Trace2($"Enable XSL document {xsltScriptItem.GetId()}.", "DUS");
                            // Each log call receives the full requested id list, once per id found
                            // in the store.
                            mJDFLogger?.LogEnabledScripts(scriptIds, GetTransformationScriptList());
                        }
                        else
                        {
                            mXslCache.Value.Remove(scriptId);
                            mJDFLogger?.LogDisabledScripts(scriptIds, GetTransformationScriptList());
                        }
                    }
                }
            }
            else
            {
                mSessionAO.Schedule(() => {
                    EnableTransformationScript(scriptIds, enabled);
                });
                
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the store holds no scripts; it reads the store
        /// without scheduling.
        /// </summary>
        public List<string> GetTransformationScriptURIList()
        {
            List<string> scriptList = null;
            XsltScript xsltScriptItem;

            if (mXsltPersistentStore.Value.TryGetFirstXsltScript(out xsltScriptItem))
            {
                scriptList = new List<string>();
                do
                {
                    // The URI is built from the script's path, which is absolute.
                    Uri scriptUri = new Uri(GetScriptPath(xsltScriptItem.GetId()));
                    String encodedString = scriptUri.AbsoluteUri;
                    scriptList.Add(encodedString);
                } while (xsltScriptItem.TryGetNextXsltScript(out xsltScriptItem));

            }

            return scriptList;
        }

        public List<IFace.Jdfprocessori.Script> GetTransformationScriptList()
        {
            return GetTransformationScriptList(EnabledFilter.All);
        }

        public List<IFace.Jdfprocessori.Script> GetEnabledTransformationScriptList()
        {
            return GetTransformationScriptList(EnabledFilter.Enabled);
        }

        /// <summary>
        /// Off the scheduled path, the call is queued and the caller blocks on Task.Result until
        /// the scheduled rerun sets the list.
        /// </summary>
        public List<IFace.Jdfprocessori.Script> GetTransformationScriptList(EnabledFilter enabledFilter)
        {
            var completion = new TaskCompletionSource<List<IFace.Jdfprocessori.Script>>();

            if (mSessionAO.IsScheduled)
            {
                List<IFace.Jdfprocessori.Script> scriptList = new List<IFace.Jdfprocessori.Script>();
                XsltScript xsltScriptItem;

                if (mXsltPersistentStore.Value.TryGetFirstXsltScript(out xsltScriptItem))
                {
                    do
                    {
                        // Include only enabled scripts unless all scripts are requested
                        if (enabledFilter == EnabledFilter.All || xsltScriptItem.GetEnabled())
                        {
                            // Only the id and enabled flag come from the store; size and time are
                            // always reported as 0.
                            scriptList.Add(new Ixvera.IFace.Jdfprocessori.Script()
                            {
                                ScriptId=xsltScriptItem.GetId(),
                                Enabled= xsltScriptItem.GetEnabled(),
                                ScriptSize = 0,
                                ScriptTime = 0
                            });
                        }
                    } while (xsltScriptItem.TryGetNextXsltScript(out xsltScriptItem));
                }
                completion.SetResult(scriptList);
            }
            else
            {
                mSessionAO.Schedule(() => {
                    completion.SetResult(GetTransformationScriptList(enabledFilter));
                });
            }

            return (completion.Task.Result);
        }

        /// <summary>
        /// Collects compiled transforms for enabled scripts in store order, compiling any that are
        /// missing from the cache; blocks the caller like GetTransformationScriptList when not
        /// scheduled.
        /// </summary>
        public List<XslCompiledTransform> GetEnabledXslts()
        {
            var completion = new TaskCompletionSource<List<XslCompiledTransform>>();

            if (mSessionAO.IsScheduled)
            {
                List<XslCompiledTransform> xslList = new List<XslCompiledTransform>();
                XsltScript xsltScriptItem;

                if (mXsltPersistentStore.Value.TryGetFirstXsltScript(out xsltScriptItem))
                {
                    do
                    {
                        if (xsltScriptItem.GetEnabled())
                        {
                            var scriptId = xsltScriptItem.GetId();
                            var xsltScript = GetXslCompiledTransform(scriptId);
                            // Add the XslCompiledTransform to the List only if it loads successfully
                            if(xsltScript != null)
                            {
                                xslList.Add(xsltScript);
                                Proglibs.Dus.Dus.Trace2($"Added XSL [{scriptId}]", "DUS");
                            }
                            else
                            {
                                Proglibs.Dus.Dus.Trace2($"XSL [{scriptId}] enabled but not added due to load error",
                                    "DUS");
                            }
                        }
                    } while (xsltScriptItem.TryGetNextXsltScript(out xsltScriptItem));
                }
                completion.SetResult(xslList);
            }
            else
            {
                mSessionAO.Schedule(() => {
                    completion.SetResult(GetEnabledXslts());
                });
            }

            return (completion.Task.Result);
        }

        /// <summary>
        /// Returns the cached transform, or on a miss compiles it from the script path and caches
        /// it; the result is null when the id is not in the store or compiling yields null.
        /// </summary>
        private XslCompiledTransform GetXslCompiledTransform(string scriptId)
        {
            Proglibs.Dus.Dus.Trace2("", "DUS");

            XslCompiledTransform xslTransform = mXslCache.Value.Get(scriptId);
            // Add XslCompiledTransform to dictionary if not found
            if (xslTransform == null)
            {
                Proglibs.Dus.Dus.Trace2("", "DUS");
                XsltScript xsltScript;
                if (mXsltPersistentStore.Value.TryGetXsltScript(scriptId, out xsltScript))
                {
                    Proglibs.Dus.Dus.Trace2("", "DUS");
                    xslTransform = mXslCache.Value.Add(xsltScript.GetId(), GetScriptPath(xsltScript.GetId()));
                }
            }

            return xslTransform;
        }

        /// <summary>
        /// Reorders one script by rebuilding the whole store in the new order; unknown ids and
        /// moves past an end leave the store unchanged but are still logged.
        /// </summary>
        public void MoveTransformationScript(string scriptId, MoveMethod method)
        {
            if (mSessionAO.IsScheduled)
            {
                Proglibs.Dus.Dus.Trace2($"MoveTransformationScript {scriptId}, Move method {method.ToString()}", "DUS");

                try
                {
                    // Called on the scheduled path, so this returns the full list (enabled and
                    // disabled) in store order directly.
                    List<IFace.Jdfprocessori.Script> scriptList = GetTransformationScriptList();
                    var index = scriptList.FindIndex(s => s.ScriptId == scriptId);
                    int lastIndex = scriptList.Count - 1;
                    bool modified = false;


                    if (index != -1)
                    {
                        switch (method)
                        {
                           // MOVE_UP targets the next higher index, toward the end of the list:
                           // with [A,B,C] and B at index 1, the target is 2. The last entry cannot
                           // move up.
                           case MoveMethod.MOVE_UP:

                                if (index < lastIndex)
                                {
                                    scriptList.Move(index, index + 1);
                                    modified = true;
                                }
                                break;

                            // MOVE_DOWN targets the next lower index, toward the start of the
                            // list; an entry already at index 0 is left alone.
                            case MoveMethod.MOVE_DOWN:

                                if (index > 0)
                                {
                                    scriptList.Move(index, index - 1);
                                    modified = true;
                                }
                                break;

                            case MoveMethod.MOVE_TO_TOP:

                                if (index > 0)
                                {
                                    scriptList.Move(index, 0);
                                    modified = true;
                                }
                                break;

                            // The bottom is lastIndex, so with three scripts an entry at index 0
                            // or 1 targets index 2.
                            case MoveMethod.MOVE_TO_BOTTOM:

                                if (index < lastIndex)
                                {
                                    scriptList.Move(index, lastIndex);
                                    modified = true;
                                }
                                break;
                        }
                    }
                    else
                    {
                        Proglibs.Dus.Dus.Trace2($"Script doesn't exist {scriptId}", "DUS");
                    }

                    if (modified)
                    {
                        // The store is cleared and refilled in list order, which is how the new
                        // position is persisted; each script keeps its enabled flag, and the files
                        // and cache are not touched.
                        mXsltPersistentStore.Value.Clear();
                        foreach (var script in scriptList)
                        {
                            mXsltPersistentStore.Value.AddXsltScript(script.ScriptId, script.Enabled);
                        }
                    }
                    // Logged even when nothing moved, with modified telling the logger whether the
                    // order changed.
                    mJDFLogger?.LogMovedScript(scriptId, method, scriptList, modified);
                }
                catch (Exception ex)
                {
                    Proglibs.Dus.Dus.Trace2($"{ex.ToString()}", "DUS");
                }
            }
            else
            {
                mSessionAO.Schedule(() => {
                    MoveTransformationScript(scriptId, method);
                });
            }
        }

        /// <summary>
        /// Queues itself when not scheduled, so the Dispose call runs later on the scheduled path.
        /// </summary>
        public void Unregister()
        { 
            if (mSessionAO.IsScheduled)
            {
                Proglibs.Dus.Dus.Trace2("Unregister", "DUS");
                Dispose();
            }
            else
            {
                mSessionAO.Schedule(() => {
                    Unregister();
                });
            }
        }

        public void Dispose()
        {
           
        }

        /// <summary>
        /// Zips every stored script, enabled or not, through ScriptManager. The reply handler hears
        /// Succeeded with the zip result only when the out flag is true.
        /// </summary>
        public void ExportTransformationScripts(string filepath, IExportTransformationScriptsReplyHandler replyHandler)
        {
            if (mSessionAO.IsScheduled)
            {
                var scripts = GetTransformationScriptList();
                // With no scripts there is nothing to export, and the reply handler hears Failed.
                if (scripts.Count > 0)
                {
                    bool ret = false;
                    var result = mScriptManager.Value.CreateScriptsZip(filepath, scripts, out ret);
                    if (ret)
                        replyHandler.Succeeded(result);
                    else
                        replyHandler.Failed();
                }
                else
                    replyHandler.Failed();
            }
            else
            {
                // The reply comes only through replyHandler, so the caller gets no result from
                // this queued call.
                mSessionAO.Schedule(() => {
                    ExportTransformationScripts(filepath, replyHandler);
                });
            }
        }
        /// <summary>
        /// Delegates to the static ScriptManager lookup, which needs no session state.
        /// </summary>
        public string RetrieveScriptPath(string scriptName)
        {
            return ScriptManager.RetrieveScriptPath(scriptName);
        }
        #endregion
    }
}
