// Stand-in for the controller's settings server and its client package (Ixvera.IFace.Persisti): one tree
// of resources and attributes a process, shared by every client, read from PersistSettings.xml beside
// the program. Changes are kept in memory and told to the subscribers of the resource that holds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Persisti
{
    public class NotifyAttributeData
    {
        public IResource ParentResource { get; set; }
    }

    public interface INotifyAttribute
    {
        void AttributeChanged(NotifyAttributeData data);
    }

    public interface IResource
    {
        void SubscribeAttributeChanged(INotifyAttribute subscriber);
        int GetIntAttribute(int attribute);
    }

    public interface IServerSession
    {
        IResource GetResourceByPath(string path, ref bool isFound);
        string GetStringAttributeByPathUnconverted(string path, ref bool isFound);

        /// <summary>
        /// True when it set an attribute that exists.
        /// </summary>
        bool SetStringAttributeByPathUnconverted(string path, string value);
    }

    public interface IPersist
    {
        IServerSession RegisterClient(string name);
    }

    public static class PersistConnector
    {
        private static readonly PersistServer mServer =
            new PersistServer(Path.Combine(AppContext.BaseDirectory, "PersistSettings.xml"));

        public static IPersist Connect()
        {
            return mServer;
        }
    }

    internal class PersistServer : IPersist, IServerSession
    {
        private const string cPathPrefix = "rem:/";
        private readonly XElement mRoot;

        public PersistServer(string fileName)
        {
            mRoot = XDocument.Load(fileName).Root;
        }

        public IServerSession RegisterClient(string name)
        {
            Dus.Trace2("Client registered: " + name, "PERSIST");
            return this;
        }

        public IResource GetResourceByPath(string path, ref bool isFound)
        {
            lock (mRoot.Document)
            {
                XElement element = FindResource(path);
                isFound = element != null;
                return isFound ? GetResource(element) : null;
            }
        }

        public string GetStringAttributeByPathUnconverted(string path, ref bool isFound)
        {
            lock (mRoot.Document)
            {
                XAttribute attribute = FindAttribute(path);
                isFound = attribute != null;
                return isFound ? attribute.Value : null;
            }
        }

        public bool SetStringAttributeByPathUnconverted(string path, string value)
        {
            PersistResource resource;
            lock (mRoot.Document)
            {
                XAttribute attribute = FindAttribute(path);
                if (attribute == null)
                {
                    return false;
                }
                attribute.Value = value;
                resource = GetResource(attribute.Parent);
            }
            resource.NotifyAttributeChanged();
            return true;
        }

        /// <summary>
        /// "rem:/RES_A/RES_B[@ATTR_C=VALUE]" is looked up as the XPath "RES_A/RES_B[@ATTR_C='VALUE']"
        /// below the root.
        /// </summary>
        private XElement FindResource(string path)
        {
            if (!path.StartsWith(cPathPrefix))
            {
                return null;
            }
            string xpath = Regex.Replace(path.Substring(cPathPrefix.Length), @"=([^\]']+)\]", "='$1']");
            return mRoot.XPathSelectElement(xpath);
        }

        private XAttribute FindAttribute(string path)
        {
            int separator = path.LastIndexOf('/');
            XElement resource = FindResource(path.Substring(0, separator));
            return resource?.Attribute(path.Substring(separator + 1));
        }

        private static PersistResource GetResource(XElement element)
        {
            PersistResource resource = element.Annotation<PersistResource>();
            if (resource == null)
            {
                resource = new PersistResource(element);
                element.AddAnnotation(resource);
            }
            return resource;
        }
    }

    internal class PersistResource : IResource
    {
        private readonly XElement mElement;
        private readonly List<INotifyAttribute> mSubscribers = new List<INotifyAttribute>();

        public PersistResource(XElement element)
        {
            mElement = element;
        }

        public void SubscribeAttributeChanged(INotifyAttribute subscriber)
        {
            lock (mSubscribers)
            {
                mSubscribers.Add(subscriber);
            }
        }

        /// <summary>
        /// The attributes read by id are an input channel's; a label value is read as its CommStatusEnum.
        /// </summary>
        public int GetIntAttribute(int attribute)
        {
            string text;
            lock (mElement.Document)
            {
                text = mElement.Attribute(((InputChannelAttribute)attribute).ToString()).Value;
            }
            int value;
            return int.TryParse(text, out value) ? value : (int)Enum.Parse(typeof(CommStatusEnum), text);
        }

        internal void NotifyAttributeChanged()
        {
            List<INotifyAttribute> subscribers;
            lock (mSubscribers)
            {
                subscribers = new List<INotifyAttribute>(mSubscribers);
            }
            foreach (INotifyAttribute subscriber in subscribers)
            {
                subscriber.AttributeChanged(new NotifyAttributeData() { ParentResource = this });
            }
        }
    }
}
