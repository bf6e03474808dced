/*
 * Serves JDF logging requests for one client session on that session's active object. Each public
 * call either runs directly when already executing there or schedules itself there; for the
 * enabled flag, the caller is blocked until the scheduled run has produced the value. The zip
 * request is passed to the shared JDFLogging instance, and its outcome is reported to a reply
 * handler.
 */
using System.Threading.Tasks;
using Ixvera.IFace.AO;
using Ixvera.IFace.Jdfprocessori;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class LoggingSession : IJdfProcessorLoggingSession
    {
        private readonly IActiveObject mSessionAO;
        private Inner<PersistClient> mPersistClient;
        private Inner<string> mClientName;
        private JDFLogging mJDFLogger;
        private Inner<XsltStoreClient> mXsltPersistentStore;


        public LoggingSession(IActiveObject sessionAO, string sessionName, 
            Inner<PersistClient> persistClient, Inner<XsltStoreClient> xsltPersistentStore, 
            JDFLogging JDFLogger)
        {
            mSessionAO = sessionAO;
            mPersistClient = persistClient;
            mClientName = mSessionAO.CreateInner(sessionName);
            mXsltPersistentStore = xsltPersistentStore;
            mJDFLogger = JDFLogger;
        }

        public bool GetEnabledJdfLogging()
        {
            // Called off the active object, the caller waits on Task.Result while the scheduled
            // recursive call runs on the active object, takes the direct branch and completes the
            // task.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            if (mSessionAO.IsScheduled)
            {
                completion.SetResult(mPersistClient.Value.GetJdfLoggingEnabled());
            }
            else
            {
                mSessionAO.Schedule(() =>
                {
                    completion.SetResult(GetEnabledJdfLogging());
                });
            }
            return completion.Task.Result;
        }

        private string CreateJDFLogZip(string filepath, out bool result)
        {            
            // Without a logger the result is false and null is returned; otherwise JDFLogging
            // overwrites result.
            result = mJDFLogger != null;

            return mJDFLogger?.CreateJDFLogZip(filepath, out result);
        }

        public void Unregister()
        {
            if(mSessionAO.IsScheduled)
            {
                Dus.Trace2("Unregister");
                Dispose();
            }
            else
            {
                mSessionAO.Schedule(()=> { Unregister(); });
            }
        }

        public void Dispose()
        {
            
        }

        public void CreateJmfJdfLogfile(ICreateJmfJdfLogfileReplyHandler replyHandler, string filepath)
        {
            if(mSessionAO.IsScheduled)
            {
                bool result = true;

                string archiveName = CreateJDFLogZip(filepath, out result);

                // Success is reported even when the archive name is empty, for instance when there
                // were no log files to zip.
                if(result == true)
                {
                    replyHandler.Succeeded(archiveName);
                }
                else
                {
                    replyHandler.Failed();
                }
            }
            else
            {
                mSessionAO.Schedule(()=> { CreateJmfJdfLogfile(replyHandler, filepath); });
            }
        }
    }

}
