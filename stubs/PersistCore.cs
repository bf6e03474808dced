// Stand-in for the controller's persistence core (Ixvera.ctlrsvc.Persist.Core): a tree of resources, each
// with an id, attributes and ordered children, read from one XML file when it exists and written back to
// it by the scheduler while something changed and at termination. Element and attribute names are the
// labels that the enum adaptors give; values pass through the type adaptors on their way to and from the file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Ixvera.IFace.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.ctlrsvc.Persist.Core
{
    public enum AccessType
    {
        ACCESS_SHARED,
        PERSIST_ATTRIB_READ_WRITE,
        PERSIST_ATTRIB_READ_ONLY
    }

    public enum BackupType
    {
        BACKUP_NONE,
        PERSIST_ATTRIB_NORMAL
    }

    public enum ResourceCoreNotifyType
    {
        RESOURCE_ADDED,
        RESOURCE_REMOVED
    }

    public class ResourceProperties
    {
        public BackupType Backup { get; set; }
        public bool Temporary { get; set; }
        public AccessType Access { get; set; }
        public bool DynamicList { get; set; }
    }

    public class AttributeProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool Notification { get; set; }
        public bool Temporary { get; set; }
    }

    public class AttributeItem
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public AttributeProperties Properties { get; set; }
    }

    public interface ITypeAdaptor
    {
        bool IsIntegerKind();
        bool IsValidValue(string val);
        int ToInteger(string val);
        string FromClient(string val);
        string FromClient(int attribute, string val);
        string ToClient(string val);
        string ToClient(int attribute, string val);
        string GetDefault(string hint = "");
    }

    public interface ITypeAdaptors
    {
        ITypeAdaptor this[int attribute] { get; }
    }

    public interface IEnumAdaptor
    {
        bool IsValidIdentifier(int id);
        bool TryGetValue(string enumString, out int val);
        string GetLabelValue(int val);
    }

    public interface IPersistCoreCallbacks
    {
        void ResourceChanged(IPersistDomNode node, ResourceCoreNotifyType resourceNotifyType, IPersistDomNode resourceChanged);
        void AttributeChanged(IPersistDomNode persistDomNode, IPersistDomNode ParentResource, string strval, int intval, bool isIntegerKind, bool deprecated);
        void NodeCleanup(IPersistDomNode persistDomNode);
    }

    public interface IResourceFactory
    {
        void AddDynamicListTemplate(int resource);
    }

    /// <summary>
    /// A resource, or an attribute of one. Each ref bool says whether the call succeeded or found.
    /// </summary>
    public interface IPersistDomNode
    {
        string Name { get; }
        bool HasChildResource(int resource);
        IPersistDomNode CreateChildResource(int resource, ResourceProperties properties, ref bool wasSuccessful);
        IPersistDomNode GetChildResource(int resource, ref bool found);
        void AddChild(IPersistDomNode child);
        IPersistDomNode GetFirstChildResource(ref bool found);
        IPersistDomNode GetNextChildResource(IPersistDomNode child, ref bool found);
        IPersistDomNode GetChildResourceByAttributeValue(int attribute, string value, ref bool found, bool childrenOnly);
        bool RemoveChildResource(IPersistDomNode child);
        void RemoveAllChildResources();
        void CreateAttribute(AttributeItem item);
        bool HasAttribute(int attribute);
        bool DeleteAttribute(int attribute);
        IPersistDomNode GetAttribute(int attribute, ref bool found);
        string GetAttributeValue();
        void SetAttributeValue(string value);
    }

    public interface IPersistCore
    {
        IPersistDomNode getRoot();

        /// <summary>
        /// A new resource, not yet in the tree.
        /// </summary>
        IPersistDomNode CreateResource(int resource, ResourceProperties properties, ref bool wasSuccessful);
        void SaveOnTerminate(IActiveObject activeObject);
        IResourceFactory getResourceFactory();
    }

    public class PersistCore : IPersistCore, IResourceFactory
    {
        private readonly string mFileName;
        private readonly IPersistCoreCallbacks mCallbacks;
        private readonly ITypeAdaptors mTypeAdaptors;
        private readonly IEnumAdaptor mResources;
        private readonly IEnumAdaptor mAttributes;
        private readonly HashSet<int> mDynamicLists = new HashSet<int>();
        private readonly PersistDomNode mRoot;
        private bool mChanged;

        public PersistCore(string fileName, IPersistCoreCallbacks callbacks, ITypeAdaptors typeAdaptors,
            IEnumAdaptor resources, IEnumAdaptor attributes)
        {
            mFileName = fileName;
            mCallbacks = callbacks;
            mTypeAdaptors = typeAdaptors;
            mResources = resources;
            mAttributes = attributes;
            // Resource 0 is the root of a new file.
            mRoot = File.Exists(fileName) ? Load(XDocument.Load(fileName).Root) : NewResource(0);
        }

        public IPersistDomNode getRoot()
        {
            return mRoot;
        }

        public IResourceFactory getResourceFactory()
        {
            return this;
        }

        public void AddDynamicListTemplate(int resource)
        {
            mDynamicLists.Add(resource);
        }

        internal bool IsDynamicList(int resource)
        {
            return mDynamicLists.Contains(resource);
        }

        public IPersistDomNode CreateResource(int resource, ResourceProperties properties, ref bool wasSuccessful)
        {
            wasSuccessful = mResources.IsValidIdentifier(resource);
            return wasSuccessful ? NewResource(resource) : null;
        }

        public void SaveOnTerminate(IActiveObject activeObject)
        {
            lock (activeObject)
            {
                Save();
            }
        }

        internal void SaveIfChanged()
        {
            if (mChanged)
            {
                Save();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(mFileName)));
            new XDocument(ToXml(mRoot)).Save(mFileName);
            mChanged = false;
        }

        private XElement ToXml(PersistDomNode node)
        {
            return new XElement(node.Name,
                node.mAttributes.Select(a => new XAttribute(a.Name, mTypeAdaptors[a.mId].FromClient(a.mId, a.mValue))),
                node.mChildren.Select(ToXml));
        }

        private PersistDomNode Load(XElement element)
        {
            int resource;
            mResources.TryGetValue(element.Name.LocalName, out resource);
            PersistDomNode node = NewResource(resource);
            foreach (XAttribute attribute in element.Attributes())
            {
                int id;
                if (mAttributes.TryGetValue(attribute.Name.LocalName, out id))
                {
                    node.mAttributes.Add(NewAttribute(new AttributeItem() { Id = id, Value = mTypeAdaptors[id].ToClient(id, attribute.Value) }, node));
                }
            }
            node.mChildren.AddRange(element.Elements().Select(Load));
            return node;
        }

        private PersistDomNode NewResource(int resource)
        {
            return new PersistDomNode(this, resource, mResources.GetLabelValue(resource), null);
        }

        internal PersistDomNode NewAttribute(AttributeItem item, PersistDomNode parent)
        {
            return new PersistDomNode(this, item.Id, mAttributes.GetLabelValue(item.Id), parent)
            {
                mValue = item.Value,
                mNotification = item.Properties != null && item.Properties.Notification
            };
        }

        internal void Changed()
        {
            mChanged = true;
        }

        internal void ResourceChanged(PersistDomNode node, ResourceCoreNotifyType type, PersistDomNode child)
        {
            mChanged = true;
            mCallbacks.ResourceChanged(node, type, child);
            if (type == ResourceCoreNotifyType.RESOURCE_REMOVED)
            {
                mCallbacks.NodeCleanup(child);
            }
        }

        internal void AttributeChanged(PersistDomNode attribute)
        {
            mChanged = true;
            if (attribute.mNotification)
            {
                ITypeAdaptor adaptor = mTypeAdaptors[attribute.mId];
                int intValue = adaptor.IsIntegerKind() ? adaptor.ToInteger(attribute.mValue) : 0;
                mCallbacks.AttributeChanged(attribute, attribute.mParent, attribute.mValue, intValue, adaptor.IsIntegerKind(), false);
            }
        }
    }

    internal class PersistDomNode : IPersistDomNode
    {
        private readonly PersistCore mCore;
        internal readonly int mId;
        internal readonly PersistDomNode mParent;
        internal readonly List<PersistDomNode> mChildren = new List<PersistDomNode>();
        internal readonly List<PersistDomNode> mAttributes = new List<PersistDomNode>();
        internal string mValue;
        internal bool mNotification;

        internal PersistDomNode(PersistCore core, int id, string name, PersistDomNode parent)
        {
            mCore = core;
            mId = id;
            Name = name;
            mParent = parent;
        }

        public string Name { get; }

        public bool HasChildResource(int resource)
        {
            return mChildren.Any(c => c.mId == resource);
        }

        public IPersistDomNode CreateChildResource(int resource, ResourceProperties properties, ref bool wasSuccessful)
        {
            IPersistDomNode child = mCore.CreateResource(resource, properties, ref wasSuccessful);
            if (wasSuccessful)
            {
                Append((PersistDomNode)child);
            }
            return child;
        }

        public IPersistDomNode GetChildResource(int resource, ref bool found)
        {
            return Found(mChildren.FirstOrDefault(c => c.mId == resource), ref found);
        }

        /// <summary>
        /// Appends to a resource registered as a dynamic list.
        /// </summary>
        public void AddChild(IPersistDomNode child)
        {
            Dus.Assert(mCore.IsDynamicList(mId), string.Format("[{0}] is no dynamic list", Name));
            Append((PersistDomNode)child);
        }

        private void Append(PersistDomNode child)
        {
            mChildren.Add(child);
            mCore.ResourceChanged(this, ResourceCoreNotifyType.RESOURCE_ADDED, child);
        }

        public IPersistDomNode GetFirstChildResource(ref bool found)
        {
            return Found(mChildren.FirstOrDefault(), ref found);
        }

        public IPersistDomNode GetNextChildResource(IPersistDomNode child, ref bool found)
        {
            int next = mChildren.IndexOf((PersistDomNode)child) + 1;
            return Found(next > 0 && next < mChildren.Count ? mChildren[next] : null, ref found);
        }

        /// <summary>
        /// The first child whose attribute holds the value.
        /// </summary>
        public IPersistDomNode GetChildResourceByAttributeValue(int attribute, string value, ref bool found, bool childrenOnly)
        {
            return Found(mChildren.FirstOrDefault(c => c.FindAttribute(attribute)?.mValue == value), ref found);
        }

        public bool RemoveChildResource(IPersistDomNode child)
        {
            bool removed = mChildren.Remove((PersistDomNode)child);
            if (removed)
            {
                mCore.ResourceChanged(this, ResourceCoreNotifyType.RESOURCE_REMOVED, (PersistDomNode)child);
            }
            return removed;
        }

        public void RemoveAllChildResources()
        {
            foreach (PersistDomNode child in mChildren.ToList())
            {
                RemoveChildResource(child);
            }
        }

        public void CreateAttribute(AttributeItem item)
        {
            mAttributes.Add(mCore.NewAttribute(item, this));
            mCore.Changed();
        }

        public bool HasAttribute(int attribute)
        {
            return FindAttribute(attribute) != null;
        }

        public bool DeleteAttribute(int attribute)
        {
            mCore.Changed();
            return mAttributes.Remove(FindAttribute(attribute));
        }

        public IPersistDomNode GetAttribute(int attribute, ref bool found)
        {
            return Found(FindAttribute(attribute), ref found);
        }

        public string GetAttributeValue()
        {
            return mValue;
        }

        public void SetAttributeValue(string value)
        {
            mValue = value;
            mCore.AttributeChanged(this);
        }

        private PersistDomNode FindAttribute(int attribute)
        {
            return mAttributes.FirstOrDefault(a => a.mId == attribute);
        }

        private static PersistDomNode Found(PersistDomNode node, ref bool found)
        {
            found = node != null;
            return node;
        }
    }

    /// <summary>
    /// While started, saves the core on its active object each second when something changed.
    /// </summary>
    public class PersistScheduler
    {
        private const int cSaveIntervalMs = 1000;
        private readonly PersistCore mCore;
        private readonly IActiveObject mActiveObject;
        private Timer mTimer;

        public PersistScheduler(IPersistCore core, IActiveObject activeObject)
        {
            mCore = (PersistCore)core;
            mActiveObject = activeObject;
        }

        public void Start()
        {
            mTimer = new Timer(state => mActiveObject.Schedule(mCore.SaveIfChanged), null, cSaveIntervalMs, cSaveIntervalMs);
        }

        public void Stop()
        {
            mTimer?.Dispose();
            mTimer = null;
        }
    }
}
