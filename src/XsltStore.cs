/*
 * Persists the ordered list of stylesheet ids and their enabled flags in the storage tree.
 * XsltStoreClient makes sure the list resource exists under the root, then appends, finds and
 * removes entries and hands out XsltScript wrappers. Each wrapper keeps a reference to the list
 * node, so callers can walk the entries in stored order, from TryGetFirstXsltScript through
 * repeated TryGetNextXsltScript calls.
 */
using Ixvera.Ctlrsvc.JDFProcessor.Server.XsltStore;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server {

    /// <summary>
    /// Wraps one stored script entry. The list node it carries is what lets it find the entry that
    /// follows it.
    /// </summary>
    public class XsltScript : Storage.PersistNode {
        private IPersistDomNode mXsltScripts;

        public XsltScript(IPersistDomNode xsltScript, IPersistDomNode xsltScripts, Storage storage)
            : base(storage, xsltScript) {
            mXsltScripts = xsltScripts;
        }

        public string GetId() {
            return GetStringAttribute(Storage.Attributes.ATTR_XSLT_SCRIPT_ID);
        }

        public bool GetEnabled() {
            return GetBoolAttribute(Storage.Attributes.ATTR_XSLT_SCRIPT_ENABLED);
        }

        public void SetEnabled(bool enabled) {
            // AddXsltScript writes this same attribute as the text 1 or 0.
            SetAttribute(Storage.Attributes.ATTR_XSLT_SCRIPT_ENABLED, enabled);
        }

        /// <summary>
        /// The next entry is looked up among the list node's children relative to this entry's
        /// node. At the end of the list the method returns false with a null result.
        /// </summary>
        public bool TryGetNextXsltScript(out XsltScript nextXsltScript) {
            bool found = false;
            nextXsltScript = null;
            IPersistDomNode nextXsltScriptResource = mXsltScripts.GetNextChildResource(mNode, ref found);
            if (found) {
                nextXsltScript = new XsltScript(nextXsltScriptResource, mXsltScripts, mStorage);
            }

            return found;
        }

    }

    /// <summary>
    /// Persistent, ordered list of stylesheet ids with enabled flags, stored under the root's
    /// RES_LIST_XSLT_SCRIPTS resource.
    /// </summary>
    public class XsltStoreClient {
        readonly IActiveObject mSessionAO;
        Inner<Storage> mStorage;
        IPersistDomNode mXsltScriptList;
        /// <summary>
        /// Used only when the list resource has to be created: no backup, not temporary, shared
        /// access, and a dynamic list.
        /// </summary>
        ResourceProperties mDynamicListProperties = new ResourceProperties() {
            Backup = BackupType.BACKUP_NONE,
            Temporary = false,
            Access = AccessType.ACCESS_SHARED,
            DynamicList = true
        };

        public XsltStoreClient(IActiveObject activeObject, Inner<Storage> storage) {
            mSessionAO = activeObject;
            mStorage = storage;
            // Runs in the constructor so that every later method can rely on mXsltScriptList.
            VerifyRootXsltList();
        }

        private void VerifyRootXsltList() {
            bool found = true;
            // Creates the list resource on first use and reuses an existing one. In either case
            // the assertions check that creation and the lookup reported success.
            if (!mStorage.Value.getRoot().HasChildResource((int)Storage.Resources.RES_LIST_XSLT_SCRIPTS)) {
                mStorage.Value.getRoot().CreateChildResource((int)Storage.Resources.RES_LIST_XSLT_SCRIPTS, mDynamicListProperties, ref found);
                Dus.Assert(found, "Unable to create RES_LIST_XSLT_SCRIPTS");
            }
            mXsltScriptList = mStorage.Value.getRoot().GetChildResource((int)Storage.Resources.RES_LIST_XSLT_SCRIPTS, ref found);
            Dus.Assert(found, "Missing: RES_LIST_XSLT_SCRIPTS detected");
        }

        public void AddXsltScript(string id, bool enabled) {
            IPersistDomNode xsltScriptResource = mStorage.Value.createResource(Storage.Resources.RES_XSLT_SCRIPT);
            xsltScriptResource.CreateAttribute(mStorage.Value.CreateAttributeItem(Storage.Attributes.ATTR_XSLT_SCRIPT_ID, id));
            // The enabled flag is stored as text, with true as 1 and false as 0. AddChild puts
            // each new entry at the end, so insertion order is the order later walks see.
            xsltScriptResource.CreateAttribute(mStorage.Value.CreateAttributeItem(Storage.Attributes.ATTR_XSLT_SCRIPT_ENABLED, (enabled ? 1 : 0).ToString()));
            mXsltScriptList.AddChild(xsltScriptResource);
            Dus.Trace2("XSLT script ([" + id + "]) added (to bottom); enabled = [" + enabled + "]");
        }

        public bool RemoveXsltScript(string id) {
            bool removed = false;
            IPersistDomNode xsltScriptResource;
            // The script id attribute is matched against the id. When ids are duplicated, only
            // the one resource returned by the lookup is removed.
            if (TryGetXsltScriptResource((int)Storage.Attributes.ATTR_XSLT_SCRIPT_ID, id, out xsltScriptResource)) {
                mXsltScriptList.RemoveChildResource(xsltScriptResource);
                removed = true;
                Dus.Trace2("XSLT script removed: [" + id + "]");
            }
            else {
                Dus.Trace2("XSLT script not found: [" + id + "]");
            }
            return removed;
        }

        public void Clear() {
            // Removes every script entry but keeps the list resource itself.
            mXsltScriptList.RemoveAllChildResources();
        }

        public bool TryGetFirstXsltScript(out XsltScript xsltScript) {
            xsltScript = null;
            bool res = false;
            // res is set by the call. On an empty list the method returns false with a null
            // script.
            IPersistDomNode xsltScriptResource = mXsltScriptList.GetFirstChildResource(ref res);
            if (res) {
                xsltScript = new XsltScript(xsltScriptResource, mXsltScriptList, mStorage.Value);
            }
            return res;
        }

        public bool TryGetXsltScript(string id, out XsltScript xsltScript) {
            xsltScript = null;
            IPersistDomNode xsltScriptResource;
            if (TryGetXsltScriptResource((int)Storage.Attributes.ATTR_XSLT_SCRIPT_ID, id, out xsltScriptResource)) {
                xsltScript = new XsltScript(xsltScriptResource, mXsltScriptList, mStorage.Value);
                return true;
            }

            return false;
        }

        private bool TryGetXsltScriptResource(int attr, string value, out IPersistDomNode xsltScript) {
            bool res = false;
            // Shared by TryGetXsltScript and RemoveXsltScript. res reports whether the lookup
            // found a child whose attribute matches value.
            xsltScript = mXsltScriptList.GetChildResourceByAttributeValue(attr, value, ref res, true);
            return res;
        }
    }
}
