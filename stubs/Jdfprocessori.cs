// Stand-in for the module's client interface package (Ixvera.IFace.Jdfprocessori): the interfaces that
// the module implements for its clients, and an in-process connector in place of the connection
// between the module and its clients.
using System.Collections.Generic;

namespace Ixvera.IFace.Jdfprocessori
{
    public enum ValidationResult
    {
        Succeeded,
        InvalidScript,
        AlreadyExistingScript
    }

    public enum MoveMethod
    {
        MOVE_UP,
        MOVE_DOWN,
        MOVE_TO_TOP,
        MOVE_TO_BOTTOM
    }

    public class Script
    {
        public string ScriptId { get; set; }
        public bool Enabled { get; set; }
        public double ScriptSize { get; set; }
        public double ScriptTime { get; set; }
    }

    public class SettingItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public interface IExportTransformationScriptsReplyHandler
    {
        void Succeeded(string path);
        void Failed();
    }

    public interface ICreateJmfJdfLogfileReplyHandler
    {
        void Succeeded(string path);
        void Failed();
    }

    public interface ITransformationDoneNotification
    {
        void TransformationDone();
    }

    public interface IJdfProcessorManagementSession
    {
        ValidationResult AddTransformationScript(string scriptFilename);
        string GetScriptPath(string scriptName);
        void DeleteTransformationScript(List<string> scriptIds);
        void EnableTransformationScript(List<string> scriptIds, bool enabled);
        List<string> GetTransformationScriptURIList();
        List<Script> GetTransformationScriptList();
        List<Script> GetEnabledTransformationScriptList();
        void MoveTransformationScript(string scriptId, MoveMethod method);
        void ExportTransformationScripts(string filepath, IExportTransformationScriptsReplyHandler replyHandler);
        string RetrieveScriptPath(string scriptName);
        void Unregister();
    }

    public interface IJdfProcessorTransformationSession
    {
        bool IsTransformationEnabled();
        bool TransformTicketAsynchronous(int fileId, string logId, ITransformationDoneNotification onDone);
        void Unregister();
    }

    public interface IJdfProcessorLoggingSession
    {
        bool GetEnabledJdfLogging();
        void CreateJmfJdfLogfile(ICreateJmfJdfLogfileReplyHandler replyHandler, string filepath);
        void Unregister();
    }

    public interface ISettings
    {
        List<SettingItem> GetSetting(List<string> keys);
        void SetSetting(List<SettingItem> items);
    }

    public interface IJdfProcessorServer
    {
        IJdfProcessorManagementSession RegisterManagementClient(string name);
        IJdfProcessorTransformationSession RegisterTransformationClient(string name);
        ISettings GetSettingsServer(string name);
        IJdfProcessorLoggingSession RegisterLoggingClient(string name);
    }

    public static class JdfProcessorServerConnector
    {
        private static IJdfProcessorServer mServer;

        public static void RegisterServer(IJdfProcessorServer server)
        {
            mServer = server;
        }

        public static void UnregisterServer()
        {
            mServer = null;
        }

        /// <summary>
        /// The registered server, or null when none is registered.
        /// </summary>
        public static IJdfProcessorServer Connect()
        {
            return mServer;
        }
    }
}
