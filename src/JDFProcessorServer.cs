/*
 * Hosts the JDF processor as a lifecycle module. Each lifecycle override and each
 * client-registration call schedules its work on the shared active object mSessionAO, then blocks
 * the caller until that work reports completion. Init builds the shared components (persist
 * client, storage, XSLT store, script manager, cache, file manager, logger and one management
 * session for transformations), and the registration methods pass them to each new session.
 * RecoverInternal reconciles the scripts on disk with the persistent store. Start and InfraStop
 * start and stop the storage, and Disconnect drops the persist client.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.AO;
using Ixvera.Proglibs.AO;
using Ixvera.IFace.Pri2;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.Ctlrsvc.JDFProcessor.Server.XsltStore;
using System.IO;
using System.Threading.Tasks;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class JDFProcessorServer : Ixvera.IFace.Pri2.Module, IJdfProcessorServer
    {
        #region variables
        /// <summary>
        /// Every field read or written in this class is touched only inside delegates scheduled on
        /// this object, including the assignments made in Init.
        /// </summary>
        readonly IActiveObject mSessionAO = ActiveObjectFactory.CreateActiveObject();
        /// <summary>
        /// The Inner-wrapped components are null until Init runs, so Init must come before Start,
        /// RecoverInternal and InfraStop, which dereference them.
        /// </summary>
        private Inner<Storage> mStorage;
        private Inner<XsltStoreClient> mXsltPersistentStore;
        private Inner<XslCache> mXslCache;
        private Inner<ScriptManager> mScriptManager;
        /// <summary>
        /// Created once in Init and passed to every transformation session, unlike the new session
        /// built for each RegisterManagementClient call.
        /// </summary>
        private Inner<ManagementSession> mManagementSessionForTransformation;
        private Inner<PersistClient> mPersistClient;
        private FileManagerClient mFileManager;
        private JDFLogging mJDFLogger;

        #endregion variables
        #region JDF Proc Server interface functions

        /// <summary>
        /// Returns the handle to the interface for the management client
        /// </summary>
        /// <returns>IJdfProcessorManagementSession interface handle</returns>
        public IJdfProcessorManagementSession RegisterManagementClient(string name)
        {
            // Result blocks the calling thread until the scheduled delegate calls SetResult. Each
            // call builds a new session for the given name, and all of them share the components
            // created in Init.
            TaskCompletionSource<IJdfProcessorManagementSession> completion = new TaskCompletionSource<IJdfProcessorManagementSession>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Management Client name = [" + name + "]");
                completion.SetResult(new ManagementSession(mSessionAO, name, mPersistClient, mXsltPersistentStore, mScriptManager, mJDFLogger, mXslCache));
            });
            return completion.Task.Result;
        }

        /// <summary>
        /// Returns the handle to the interface for the transformation client
        /// </summary>
        /// <returns>IJdfProcessorTransformationSession interface handle</returns>
        public IJdfProcessorTransformationSession RegisterTransformationClient(string name)
        {
            TaskCompletionSource<IJdfProcessorTransformationSession> completion = new TaskCompletionSource<IJdfProcessorTransformationSession>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Transformation Client name = [" + name + "]");
                // Every transformation session gets the same shared management session and the
                // temp working folder that RecoverInternal empties.
                completion.SetResult(new TransformationSession(mSessionAO, name, mXsltPersistentStore, mFileManager, mManagementSessionForTransformation, GetTransformationWorkingPath(), mJDFLogger) );
            });
            return completion.Task.Result;
        }

        /// <summary>
        /// Obtain the settings information
        /// </summary>
        /// <returns>ISettings interface handle</returns>
        public ISettings GetSettingsServer(string name)
        {
            TaskCompletionSource<ISettings> completion = new TaskCompletionSource<ISettings>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("REQ received from " + name);
                // mPersistClient is null before Init and after Disconnect. Every caller receives
                // the same persist client instance rather than a per-client object.
                Dus.Assert(mPersistClient != null, "failed, mPersistClient was null. Connecting too early?");
                completion.SetResult(mPersistClient.Value);
            });
            return completion.Task.Result;
        }

        /// <summary>
        /// Obtain the xslt logging handle.
        /// </summary>
        /// <returns>xslt logging handle</returns>
        public IJdfProcessorLoggingSession RegisterLoggingClient(string name)
        {
            TaskCompletionSource<IJdfProcessorLoggingSession> completion = new TaskCompletionSource<IJdfProcessorLoggingSession>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Logging Client name = [" + name + "]");
                completion.SetResult(new LoggingSession(mSessionAO, name, mPersistClient, mXsltPersistentStore, mJDFLogger));
            });
            return completion.Task.Result;
        }

        #endregion JDF Proc Server interface functions

        #region Pri Controls

        /// <summary>
        /// Each lifecycle override calls its Confirm method, or base.InfraStop, only after its
        /// scheduled delegate has finished.
        /// </summary>
        protected override void Register()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Register JdfProcessorServer");
                // Makes this instance reachable through the connector. Terminate undoes this with
                // UnregisterServer.
                JdfProcessorServerConnector.RegisterServer(this);
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmRegister();
        }

        protected override void Init()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                // Order matters: the store client needs mStorage, and the transformation
                // management session needs the persist client, store, script manager and logger
                // already created.
                mPersistClient = mSessionAO.CreateInner(new PersistClient());
                mStorage = mSessionAO.CreateInner(new Storage(mSessionAO, GetPersistentStorePath()));
                mXsltPersistentStore = mSessionAO.CreateInner(new XsltStoreClient(mSessionAO, mStorage));
                mScriptManager = mSessionAO.CreateInner(new ScriptManager(GetScriptsPath()));
                mXslCache = mSessionAO.CreateInner(new XslCache());
                mFileManager = new FileManagerClient(mSessionAO);
                // Logging enablement is read from the persist client here, so the persist client
                // has to exist before the logger.
                mJDFLogger = new JDFLogging(mPersistClient.Value.GetJdfLoggingEnabled());
                mJDFLogger.WriteStringWith1SeparatorToLog("Initialize JDF logger");
                mManagementSessionForTransformation = mSessionAO.CreateInner(new ManagementSession(mSessionAO, "JdfProcessorTransformationSession", mPersistClient, mXsltPersistentStore, mScriptManager, mJDFLogger, mXslCache));
                // Runs last, after the logger and every other component exist.
                mPersistClient.Value.SubscribeNotification( mJDFLogger.GetLogger() );
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmInit();
        }
        protected override void Connect()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Connect JDFProcessor Module");
                // The null-conditional call is skipped if Init has not created the file manager.
                mFileManager?.Connect();
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmConnect();
        }

        protected override void RecoverInternal()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("RecoverInternal JDFProcessor Module");
                // Uses a fresh ScriptManager over the same scripts folder rather than the
                // mScriptManager inner.
                ScriptManager scriptManager = new ScriptManager(GetScriptsPath());
                string[] scriptsInFolder = scriptManager.RetrieveScriptsFromDisk();
                // Two-way reconciliation. Example: disk holds scripts a and b, and the store holds
                // b and c. a is deleted from disk because the store lacks it, and c is removed
                // from the store because its path is not among the disk entries, so b is left in
                // both.
                if (scriptsInFolder != null && scriptsInFolder.Length > 0)
                {
                    List<string> listOfScriptsInFolder = new List<string>(scriptsInFolder);
                    foreach (string script in listOfScriptsInFolder)
                    {
                        // The script id is the file name without extension, the same key passed to
                        // the store lookup.
                        string scriptId = Path.GetFileNameWithoutExtension(script);
                        XsltScript scriptInStore;
                        if (!mXsltPersistentStore.Value.TryGetXsltScript(scriptId, out scriptInStore))
                        {
                            scriptManager.DeleteScript(scriptId);
                            Dus.Trace2("Remove " + scriptId + " from disk");
                        }
                    }
                    // Ids are collected first and removed after the walk, so the store is not
                    // changed while TryGetNextXsltScript is iterating it.
                    List<string> removeFromStore = new List<string>();
                    XsltScript xsltScriptInStore;
                    if (mXsltPersistentStore.Value.TryGetFirstXsltScript(out xsltScriptInStore))
                    {
                        do
                        {
                            string id = xsltScriptInStore.GetId();
                            // Matching is by full path, so this depends on GetScriptPath producing
                            // paths in the same form that RetrieveScriptsFromDisk lists them.
                            if (!listOfScriptsInFolder.Contains(scriptManager.GetScriptPath(id)))
                            {
                                removeFromStore.Add(id);
                            }
                        } while (xsltScriptInStore.TryGetNextXsltScript(out xsltScriptInStore));
                    }
                    foreach (string id in removeFromStore)
                    {
                        mXsltPersistentStore.Value.RemoveXsltScript(id);
                        Dus.Trace2("Remove " + id + " from store");
                    }
                }
                else
                {
                    // A null or empty disk listing means no store entry can have a file, so the
                    // whole store is cleared.
                    mXsltPersistentStore.Value.Clear();
                }
                // Temporary transformation files are removed on every recovery, whichever branch
                // ran.
                TransformationSession.CleanFolder(GetTransformationWorkingPath());
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmRecoverInternal();
        }
        protected override void Start()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Start JDFProcessor Module");
                // Requires Init to have created mStorage. InfraStop stops the same storage.
                mStorage.Value.Start();
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmStart();
        }

        protected override void Disconnect()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Disconnect JDFProcessor Module");
                // Cleared on the active object, so settings requests queued after this one hit the
                // assert in GetSettingsServer.
                mPersistClient = null;
                mFileManager.Disconnect();
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmDisconnect();
        }

        protected override void InfraStop()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("InfraStop JDFProcessor Module");
                mStorage.Value.Stop();
                completion.SetResult(true);
            });
            completion.Task.Wait();
            // Chains to the base implementation instead of a Confirm call, and only once storage
            // has stopped on the active object.
            base.InfraStop();
        }

        protected override void Stop()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Stop JDFProcessor Module");
                // The delegate only traces, but confirmation still waits for it to run on the
                // active object.
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmStop();
        }

        protected override void Terminate()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            mSessionAO.Schedule(() =>
            {
                Dus.Trace2("Terminate JDFProcessor Module");
                JdfProcessorServerConnector.UnregisterServer();
                completion.SetResult(true);
            });
            completion.Task.Wait();
            ConfirmTerminate();
        }

        #endregion Pri Controls

        #region private helper functions 

        /// get environment variable value if it's set.
        /// if not then set it to default value
        /// return the value
        string GetIxveraRoot()
        {
            // Null and empty values both fall back to the default root. Example: with OCEROOT
            // unset, GetScriptsPath returns C:\Ixvera\Repro\XSLT\scripts.
            string ixveraRootStr = Environment.GetEnvironmentVariable("OCEROOT");
            if (String.IsNullOrEmpty(ixveraRootStr))
            {
                // if empty, set to default 
                ixveraRootStr = @"C:\Ixvera\Repro"; 
            }
            return ixveraRootStr;
        }

        /// <summary>
        /// The root is read again on each call, so a change to OCEROOT between calls changes every
        /// derived path.
        /// </summary>
        string GetPersistentStorePath()
        {
            return Path.Combine(GetIxveraRoot(), @"bin\xslt_config.xml");
        }

        string GetScriptsPath()
        {
            return Path.Combine(GetIxveraRoot(), @"XSLT\scripts");
        }

        string GetTransformationWorkingPath()
        {
            return Path.Combine(GetIxveraRoot(), @"XSLT\temp");
        }

        #endregion private helper functions
    }
}
