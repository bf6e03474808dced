/*
 * Keeps the XSLT script configuration in a file through a persistence core. It declares the
 * attribute and resource ids and gives each attribute a value adaptor. The constructor builds the
 * PersistCore with those adaptors and with this object as its callback target, registers the
 * script list template, makes sure the root carries a version, and creates a PersistScheduler that
 * Start and Stop drive. PersistNode binds one DOM node to its Storage, so callers read and write
 * typed attributes by id alone; missing attributes are created on first write. Core change
 * callbacks arrive here and are forwarded to a subscriber list, which is guarded by locking the
 * active object.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;

using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Types;

using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server.XsltStore
{
    /// <summary>
    /// Passes itself as the callbacks object to PersistCore, so core notifications land in
    /// ResourceChanged, AttributeChanged and NodeCleanup and are forwarded from there to
    /// subscribers.
    /// </summary>
    public class Storage : IPersistCoreCallbacks
    {
        /// <summary>
        /// The numeric values are the attribute ids the core stores. Every member needs an entry in
        /// mAttributeValueConvertors, or VerifyTypeAdaptors asserts. No member has value 2, so the
        /// TypeAdaptors indexer rejects the id 2.
        /// </summary>
        public enum Attributes
        {
            ATTR_VERSION                = 0,
            ATTR_XSLT_SCRIPT_ID         = 1,
            ATTR_XSLT_SCRIPT_ENABLED    = 3,
        }

        /// <summary>
        /// Ids handed to the core when resources are created. RES_LIST_XSLT_SCRIPTS is also
        /// registered as a dynamic list template in InitializeResourceFactory.
        /// </summary>
        public enum Resources
        {
            RES_ROOT                    = 0,
            RES_LIST_XSLT_SCRIPTS       = 1,
            RES_XSLT_SCRIPT             = 2,
        }

        /// <summary>
        /// Getters go through Storage so the adaptor kind checks apply. Has and Delete go straight
        /// to the node by integer id. Setters update an existing attribute through Storage, and
        /// otherwise create it with the properties CreateAttributeItem picks for that id.
        /// </summary>
        public class PersistNode
        {
            protected Storage            mStorage;
            protected IPersistDomNode    mNode;

            public PersistNode(Storage storage, IPersistDomNode node)
            {
                mStorage = storage;
                mNode = node;
            }

            public int GetIntAttribute(Storage.Attributes attribute)
            {
                return mStorage.GetIntAttribute(mNode, attribute);
            }

            public string GetStringAttribute(Storage.Attributes attribute)
            {
                return mStorage.GetStringAttribute(mNode, attribute);
            }

            public TEnum GetEnumAttribute<TEnum>(Storage.Attributes attribute) where TEnum : struct 
            {
                return mStorage.GetEnumAttribute<TEnum>(mNode, attribute);   
            }

            /// <summary>
            /// Reads the value as RemBoolEnum, and only REM_TRUE yields true; every other member
            /// yields false.
            /// </summary>
            public bool GetBoolAttribute(Storage.Attributes attribute)
            {
                return mStorage.GetEnumAttribute<RemBoolEnum>(mNode, attribute) == RemBoolEnum.REM_TRUE;
            }

            public bool HasAttribute(Storage.Attributes attribute)
            {
                return mNode.HasAttribute((int) attribute);
            }

            public bool DeleteAttribute(Storage.Attributes attribute)
            {
                return mNode.DeleteAttribute((int) attribute);
            }

            public void SetAttribute(Storage.Attributes attribute, int value)
            {
                // The update path asserts that the attribute is integer kind. The creation path
                // does no kind check, and only the id decides access and backup.
                if (mNode.HasAttribute((int)attribute))
                {
                    mStorage.SetAttribute(mNode, attribute, value);
                }
                else
                {
                    // A missing attribute is created from the decimal text of the value. For
                    // example, 5 is stored as "5".
                    mNode.CreateAttribute(mStorage.CreateAttributeItem(attribute, value.ToString()));   
                }
            }

            public void SetAttribute(Storage.Attributes attribute, string value)
            {
                if (mNode.HasAttribute((int) attribute))
                {
                    mStorage.SetAttribute(mNode, attribute, value);
                }
                else
                {
                    mNode.CreateAttribute(mStorage.CreateAttributeItem(attribute, value));
                }
            }

            /// <summary>
            /// The enum is stored as its integer value. Convert.ToInt32 turns the member into an
            /// int, and that int's decimal string is written on both paths.
            /// </summary>
            public void SetAttribute<TEnum>(Storage.Attributes attribute, TEnum value) where TEnum : struct
            {
                if (mNode.HasAttribute((int)attribute))
                {
                    mStorage.SetAttribute<TEnum>(mNode, attribute, value);
                }
                else
                {
                    mNode.CreateAttribute(mStorage.CreateAttributeItem(attribute, System.Convert.ToInt32(value).ToString()));   
                }
            }
        }

        /// <summary>
        /// Written as the root version of a file that has none, and compared when an existing file
        /// is opened.
        /// </summary>
        private const string mStorageVersion = "1";

        /// <summary>
        /// Besides going to the scheduler and to SaveOnTerminate, this object is also the lock that
        /// guards mSubscribers.
        /// </summary>
        private readonly IActiveObject                  mActiveObject;
        private IPersistCore                            mCore;
        private PersistScheduler                        mScheduler;
        private readonly TypeAdaptors                   mTypeAdaptors;
        private List<IPersistCoreCallbacks>             mSubscribers;
        /// <summary>
        /// Every resource made through createResource gets these properties: shared access, no
        /// backup, not temporary, not a dynamic list.
        /// </summary>
        private readonly ResourceProperties             mDefaultResourceProperties;

        /// <summary>
        /// Opens the store on fileName; the file is read when it exists and written back by the
        /// scheduler once Start runs.
        /// </summary>
        public Storage(IActiveObject activeObject, string fileName)
        {
            mActiveObject = activeObject;
            mSubscribers = new List<IPersistCoreCallbacks>();
            mDefaultResourceProperties = new ResourceProperties()
            {
                Backup = BackupType.BACKUP_NONE,
                Temporary = false,
                Access = AccessType.ACCESS_SHARED,
                DynamicList = false
            };
            // Must run before the TypeAdaptors wrapper is built, so that every Attributes member
            // already has an adaptor before the core can look one up.
            VerifyTypeAdaptors();
            mTypeAdaptors = new TypeAdaptors(mAttributeValueConvertors);
            // The core gets this object for callbacks, the type adaptors, and the int/label
            // mappers for resource and attribute ids.
            mCore = new PersistCore(fileName, this, mTypeAdaptors, new ResourceAdaptorWrapper(), new AttributeAdaptorWrapper());
            InitializeResourceFactory();
            // Runs after the core exists, so that the root node can be read and stamped with a
            // version if it has none.
            VerifyVersion();
            // The scheduler is only created here. It does nothing until Start is called.
            mScheduler = new PersistScheduler(mCore, mActiveObject);
        }

        public void Start()
        {
            mScheduler.Start();
        }

        /// <summary>
        /// Stops the scheduler, does one final save through SaveOnTerminate, and then empties the
        /// subscriber list so that later core callbacks reach no one.
        /// </summary>
        public void Stop()
        {
            mScheduler.Stop();
            Dus.Trace2("# Last saving of XSLT configuration file");
            mCore.SaveOnTerminate(mActiveObject);
            lock (mActiveObject)
            {
                mSubscribers.Clear();
            }
        }

        /// <summary>
        /// List.Add accepts duplicates, so a handler subscribed twice is called twice for each
        /// notification. Unsubscribe removes only one occurrence.
        /// </summary>
        public void Subscribe(IPersistCoreCallbacks handler)
        {
            lock (mActiveObject)
            {
                mSubscribers.Add(handler);
            }
        }

        public void Unsubscribe(IPersistCoreCallbacks handler)
        {
            lock (mActiveObject)
            {
                mSubscribers.Remove(handler);
            }
        }




        /// <summary>
        /// Returns the core's root node, which is where VerifyVersion keeps ATTR_VERSION.
        /// </summary>
        public IPersistDomNode getRoot()
        {
            return mCore.getRoot();
        }

        /// <summary>
        /// Creates a resource with the shared default properties. A failed creation trips the
        /// assertion, and the core's return value is passed back as it is.
        /// </summary>
        public IPersistDomNode createResource(Storage.Resources name)
        {
            bool wasSuccessful = false;
            var result = mCore.CreateResource((int)name, mDefaultResourceProperties, ref wasSuccessful);
            Dus.Assert(wasSuccessful, string.Format("Unable to create [{0}]", name));
            return result;
        }

        /// <summary>
        /// The id alone decides the properties. ATTR_VERSION and ATTR_XSLT_SCRIPT_ID become
        /// read-only, ATTR_XSLT_SCRIPT_ENABLED becomes read-write, and any other id reaches
        /// Dus.Fatal.
        /// </summary>
        public AttributeItem CreateAttributeItem(Storage.Attributes attribute, string value)
        {
            AttributeItem attributeItem = null;
            switch (attribute)
            {
                case Storage.Attributes.ATTR_VERSION:
                case Storage.Attributes.ATTR_XSLT_SCRIPT_ID:
                    attributeItem = CreateReadOnlyPersistAttribute((int)attribute, value);
                    break;
                case Storage.Attributes.ATTR_XSLT_SCRIPT_ENABLED:
                    attributeItem = CreatePersistAttribute((int)attribute, value);
                    break;

                default:
                    Dus.Fatal("Attribute not supported");
                    break;
            }

            return attributeItem;

        }

        /// <summary>
        /// Read-write attribute with normal backup, no change notification, not temporary.
        /// </summary>
        private AttributeItem CreatePersistAttribute(int id, string value)
        {
            AttributeProperties attributeProperties = new AttributeProperties
            {
                Access              = AccessType.PERSIST_ATTRIB_READ_WRITE,
                Backup              = BackupType.PERSIST_ATTRIB_NORMAL,
                Notification        = false,
                Temporary           = false
            };

            return new AttributeItem
            {
                Id = id,
                Value = value,
                Properties = attributeProperties
            };
        }

        /// <summary>
        /// Same as CreatePersistAttribute except that Notification is true.
        /// </summary>
        private AttributeItem CreatePersistAttributeWithNotification(int id, string value)
        {
            AttributeProperties attributeProperties = new AttributeProperties
            {
                Access = AccessType.PERSIST_ATTRIB_READ_WRITE,
                Backup = BackupType.PERSIST_ATTRIB_NORMAL,
                Notification = true,
                Temporary = false
            };

            return new AttributeItem
            {
                Id = id,
                Value = value,
                Properties = attributeProperties
            };
        }

        /// <summary>
        /// Read-only attribute with normal backup, no notification, not temporary.
        /// </summary>
        private AttributeItem CreateReadOnlyPersistAttribute(int id, string value)
        {
            AttributeProperties attributeProperties = new AttributeProperties
            {
                Access = AccessType.PERSIST_ATTRIB_READ_ONLY,
                Backup = BackupType.PERSIST_ATTRIB_NORMAL,
                Notification = false,
                Temporary = false
            };

            return new AttributeItem
            {
                Id = id,
                Value = value,
                Properties = attributeProperties
            };
        }

        /// <summary>
        /// Needs the attribute to exist already, because GetNodeAttribute asserts on a missing one.
        /// In the current table only ATTR_XSLT_SCRIPT_ENABLED, through EnumBoolAdaptor, passes the
        /// integer-kind check.
        /// </summary>
        public void SetAttribute(IPersistDomNode node, Storage.Attributes attribute, int value)
        {
            Dus.Assert(mTypeAdaptors[(int)attribute].IsIntegerKind(), string.Format("Attempt to set non integer attribute [{0}] to integer value {1}", attribute.ToString(), value));
            GetNodeAttribute(node, attribute).SetAttributeValue(value.ToString());
        }

        /// <summary>
        /// The reverse check: only string-kind attributes, here ATTR_VERSION and
        /// ATTR_XSLT_SCRIPT_ID, may be set from a string.
        /// </summary>
        public void SetAttribute(IPersistDomNode node, Storage.Attributes attribute, string value)
        {
            Dus.Assert(!mTypeAdaptors[(int)attribute].IsIntegerKind(), string.Format("Attempt to set integer attribute [{0}] to string value {1}", attribute.ToString(), value));
            GetNodeAttribute(node, attribute).SetAttributeValue(value);
        }

        public void SetAttribute<TEnum>(IPersistDomNode node, Storage.Attributes attribute, TEnum value) where TEnum : struct
        {
            // The enum goes through the int overload, so the same integer-kind assertion applies
            // to it.
            int intValue = System.Convert.ToInt32(value);
            SetAttribute(node, attribute, intValue);
        }

        /// <summary>
        /// The adaptor turns the stored text into an int. For EnumAdaptor that is Int32.Parse, so
        /// the stored text has to be numeric.
        /// </summary>
        public int GetIntAttribute(IPersistDomNode node, Storage.Attributes attribute)
        {
            ITypeAdaptor adaptor = mTypeAdaptors[(int)attribute];
            Dus.Assert(adaptor.IsIntegerKind(), string.Format("Attempt to get non integer attribute [{0}] as integer", attribute.ToString()));
            return adaptor.ToInteger(GetNodeAttribute(node, attribute).GetAttributeValue());
            
        }

        /// <summary>
        /// Does no kind check and returns the stored text of any attribute unchanged.
        /// </summary>
        public string GetStringAttribute(IPersistDomNode node, Storage.Attributes attribute)
        {
            return GetNodeAttribute(node, attribute).GetAttributeValue();
        }

        public TEnum GetEnumAttribute<TEnum>(IPersistDomNode node, Storage.Attributes attribute) where TEnum : struct
        {
            Dus.Assert(mTypeAdaptors[(int)attribute].IsIntegerKind(), string.Format("Attempt to get non enum attribute [{0}] as enum", attribute.ToString()));
            string strVal = GetNodeAttribute(node, attribute).GetAttributeValue();
            TEnum val = default(TEnum);
            // Enum.TryParse accepts a member name or a numeric string, and it also succeeds for a
            // number that no member has. On failure val stays default(TEnum).
            Dus.Assert(Enum.TryParse(strVal, out val), string.Format("Unable to get enum label for value [{0}] with attribute [{1}]", strVal, attribute.ToString()));
            return val;
        }

        /// <summary>
        /// Attributes are themselves IPersistDomNode objects fetched by id. The assertion message
        /// names the owning node.
        /// </summary>
        private IPersistDomNode GetNodeAttribute(IPersistDomNode node, Storage.Attributes attribute)
        {
            bool wasSuccessful = false;
            IPersistDomNode attributeNode = node.GetAttribute((int)attribute, ref wasSuccessful);
            Dus.Assert(wasSuccessful, string.Format("Attribute [{0}] missing from {1}", attribute.ToString(), node.Name));
            return attributeNode;
        }

        private void VerifyVersion()
        {
            Dus.Trace2(string.Format(""));

            IPersistDomNode rootNode = mCore.getRoot();
            // A root without a version counts as a new file, and gets a read-only ATTR_VERSION of
            // "1" through CreateAttributeItem.
            if (!rootNode.HasAttribute((int)Attributes.ATTR_VERSION))
            {
                rootNode.CreateAttribute(CreateAttributeItem(Attributes.ATTR_VERSION, mStorageVersion));
                Dus.Trace2(string.Format("Must be a new file"));
            }
            else if (GetStringAttribute(rootNode, Attributes.ATTR_VERSION) != mStorageVersion)
            {

            }
        }

        /// <summary>
        /// Static check over every member of Attributes. Adding a member without a matching entry
        /// in mAttributeValueConvertors trips the assertion here, during construction.
        /// </summary>
        private static void VerifyTypeAdaptors()
        {
            foreach (Attributes attribute in Enum.GetValues(typeof(Attributes)))
            {
                ITypeAdaptor adapter;
                Dus.Assert(mAttributeValueConvertors.TryGetValue(attribute, out adapter), string.Format("ITypeAdaptor missing for attribute [{0}]", attribute.ToString()));
            }
        }
        
        /// <summary>
        /// A single static table shared by all Storage instances. TypeAdaptors keeps a reference to
        /// this same dictionary object, not a copy.
        /// </summary>
        public static IDictionary<Attributes, ITypeAdaptor> mAttributeValueConvertors = new Dictionary<Attributes, ITypeAdaptor>()
        {
            { Attributes.ATTR_VERSION,                  new StringAdaptor() },
            { Attributes.ATTR_XSLT_SCRIPT_ID,           new StringAdaptor() },
            { Attributes.ATTR_XSLT_SCRIPT_ENABLED,      new EnumBoolAdaptor() },
            
        };

        /// <summary>
        /// The int-indexed view of the adaptor table used by Storage and handed to PersistCore. The
        /// indexer asserts that the int is a defined Attributes value before casting and looking it
        /// up.
        /// </summary>
        public class TypeAdaptors : ITypeAdaptors
        {
            private IDictionary<Attributes, ITypeAdaptor> mAttributeValueConvertors;
            public TypeAdaptors(IDictionary<Attributes, ITypeAdaptor> attributeValueConvertors)
            {
                mAttributeValueConvertors = attributeValueConvertors;
            }

            public ITypeAdaptor this[int attribute]
            {
                get
                {
                    Dus.Assert(Enum.IsDefined(typeof(Attributes), attribute), string.Format("Unknown attribute [{0}]", attribute));
                    return mAttributeValueConvertors[(Attributes)attribute];
                }
            }
        }

        /// <summary>
        /// Integer kind. A value is valid when UInt32.TryParse accepts it, so "-1" and "" are
        /// rejected. FromClient and ToClient check the text and then return it unchanged.
        /// </summary>
        private class UInt32Adaptor : ITypeAdaptor
        {
            public bool IsIntegerKind()
            {
                return true;
            }

            public bool IsValidValue(string val)
            {
                UInt32 result;
                return UInt32.TryParse(val, out result);
            }

            public int ToInteger(string strInteger)
            {
                // The cast to int is unchecked by default, so a value above 2147483647 comes back
                // negative. For example, "4294967295" returns -1.
                return (int)UInt32.Parse(strInteger);
            }

            public string FromClient(string val)
            {
                UInt32 retVal = 0;
                if (!UInt32.TryParse(val, out retVal))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", GetType().Name, (string.IsNullOrEmpty(val)) ? "NULL" : val));
                }

                return val;
            }

            public string FromClient(int attribute, string val)
            {
                UInt32 retVal = 0;
                if (!UInt32.TryParse(val, out retVal))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", GetType().Name, (string.IsNullOrEmpty(val)) ? "NULL" : val, ((Storage.Attributes)attribute).ToString()));
                }

                return val;
            }

            public string ToClient(string val)
            {
                UInt32 retVal = 0;
                if (!UInt32.TryParse(val, out retVal))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", GetType().Name, (string.IsNullOrEmpty(val)) ? "NULL" : val));
                }

                return val;
            }

            public string ToClient(int attribute, string val)
            {
                UInt32 retVal = 0;
                if (!UInt32.TryParse(val, out retVal))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", GetType().Name, (string.IsNullOrEmpty(val)) ? "NULL" : val, ((Storage.Attributes)attribute).ToString()));
                }

                return val;
            }

            public string GetDefault(string hint = "")
            {
                return "0";
            }
        }

        /// <summary>
        /// String kind. Any non-null string is valid, including the empty string. The conversions
        /// pass the text through unchanged, and the default is empty.
        /// </summary>
        private class StringAdaptor : ITypeAdaptor
        {
            public bool IsIntegerKind()
            {
                return false;
            }

            public bool IsValidValue(string val)
            {
                return val != null;
            }

            /// <summary>
            /// A string attribute has no integer form, so this always reports through Dus.Fatal.
            /// </summary>
            public int ToInteger(string val)
            {
                Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", GetType().Name, "NULL"));
                return 0;
            }

            public string FromClient(string val)
            {
                if (val == null)
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", GetType().Name, "NULL"));
                }

                return val;
            }

            public string FromClient(int attribute, string val)
            {
                if (val == null)
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", GetType().Name, "NULL", ((Storage.Attributes)attribute).ToString()));

                }

                return val;
            }

            public string ToClient(string val)
            {
                if (val == null)
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", GetType().Name, "NULL"));
                }

                return val;
            }

            public string ToClient(int attribute, string val)
            {
                if (val == null)
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", GetType().Name, "NULL", ((Storage.Attributes)attribute).ToString()));
                }

                return val;
            }

            public string GetDefault(string hint = "")
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lets the core work with attribute ids as plain ints. It casts them to and from
        /// Attributes and delegates to one shared EnumAdaptor&lt;Attributes&gt;.
        /// </summary>
        private class AttributeAdaptorWrapper : IEnumAdaptor
        {
            public bool IsValidIdentifier(int id)
            {
                return mAdaptor.IsValidIdentifier(id);
            }
            public bool TryGetValue(string enumString, out int val)
            {
                Attributes aVal;
                bool success = mAdaptor.TryGetValue(enumString, out aVal);
                // On failure val takes the adaptor's default value, cast to int, and the method
                // returns false.
                val = (int)aVal;
                return success;
            }
            public string GetLabelValue(int val)
            {
                return mAdaptor.GetLabelValue((Attributes)val);
            }

            private static readonly EnumAdaptor<Attributes> mAdaptor = new EnumAdaptor<Attributes>();
        }

        /// <summary>
        /// The same int bridge as AttributeAdaptorWrapper, but over Resources.
        /// </summary>
        private class ResourceAdaptorWrapper : IEnumAdaptor
        {
            public bool IsValidIdentifier(int id)
            {
                return mAdaptor.IsValidIdentifier(id);
            }
            public bool TryGetValue(string enumString, out int val)
            {
                Resources aVal;
                bool success = mAdaptor.TryGetValue(enumString, out aVal);
                val = (int)aVal;
                return success;
            }
            public string GetLabelValue(int val)
            {
                return mAdaptor.GetLabelValue((Resources)val);
            }

            private static readonly EnumAdaptor<Resources> mAdaptor = new EnumAdaptor<Resources>();
        }

        /// <summary>
        /// Builds three static tables once per TEnum. They map integer text to the member and its
        /// label, the label to the member and its integer text, and the member to its label.
        /// FromClient turns integer text into a label and ToClient turns a label into integer text.
        /// For example, with Attributes, FromClient("3") gives "ATTR_XSLT_SCRIPT_ENABLED", and
        /// ToClient of that label gives "3".
        /// </summary>
        private class EnumAdaptor<TEnum> : ITypeAdaptor where TEnum : struct 
        {
            /// <summary>
            /// ToDictionary throws on a duplicate key, so the enum's members need distinct integer
            /// values, or the type fails to initialise.
            /// </summary>
            protected static readonly IDictionary<string, Tuple<TEnum, string>> mEnumIntValueAsKey = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(
                    t => System.Convert.ToInt32(t).ToString(),
                    t => new Tuple<TEnum, string>(t, t.ToString()));

            private static readonly IDictionary<string, Tuple<TEnum, string>> mEnumLabelValueAsKey = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(
                    t => t.ToString(),
                    t => new Tuple<TEnum, string>(t, System.Convert.ToInt32(t).ToString()));

            private static readonly IDictionary<TEnum, string> mEnumValueAsKey = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(
                    t => t,
                    t => t.ToString());

            /// <summary>
            /// The first entry of the member table, or default(TEnum) when the enum has no members.
            /// TryGetValue falls back to it on a miss, and GetDefault returns its label.
            /// </summary>
            private static readonly TEnum mDefault = (mEnumValueAsKey.Count > 0) ? mEnumValueAsKey.First().Key : default(TEnum);

            private static readonly string EnumIdentifier = "EnumAdaptor<" + mDefault.GetType().Name + ">";

            public EnumAdaptor()
            {
                // The struct constraint also admits types that are not enums, so the constructor
                // checks IsEnum at run time.
                if (!mDefault.GetType().IsEnum)
                {
                    Dus.Fatal(string.Format("invalid type entered: " + mDefault.GetType().FullName));
                }
            }

            public bool TryGetValue(string enumString, out TEnum val)
            {
                Tuple<TEnum, string> tuple;
                // Matches by label only, using the dictionary's default case-sensitive string
                // comparison. Integer text such as "3" does not match.
                bool success = mEnumLabelValueAsKey.TryGetValue(enumString, out tuple);
                val = success ? tuple.Item1 : mDefault;
                return success;
            }

            public string GetLabelValue(TEnum val)
            {
                string retVal;
                if (!mEnumValueAsKey.TryGetValue(val, out retVal))
                {
                    Dus.Fatal(string.Format(EnumIdentifier, val.ToString()));
                }

                return retVal;
            }

            public bool IsValidIdentifier(int id)
            {
                // Matches by integer value, through its decimal string. For example, 3 is valid
                // for Attributes and 2 is not.
                return mEnumIntValueAsKey.ContainsKey(id.ToString());
            }

            public bool IsIntegerKind()
            {
                return true;
            }

            public bool IsValidValue(string val)
            {
                // Accepts only the label form. Numeric text is not a valid value here, even though
                // ToInteger expects it.
                return ((val != null) && mEnumLabelValueAsKey.ContainsKey(val));
            }

            public int ToInteger(string strInteger)
            {
                return Int32.Parse(strInteger);
            }

            public string FromClient(string val)
            {
                Tuple<TEnum, string> tuple;
                if (!mEnumIntValueAsKey.TryGetValue(val, out tuple))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", EnumIdentifier, val));
                }

                return tuple.Item2;
            }

            public string FromClient(int attribute, string val)
            {
                Tuple<TEnum, string> tuple;
                if (!mEnumIntValueAsKey.TryGetValue(val, out tuple))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", EnumIdentifier, val, ((Storage.Attributes)attribute).ToString()));
                }

                return tuple.Item2;
            }

            public string ToClient(string val)
            {
                Tuple<TEnum, string> tuple;
                if (!mEnumLabelValueAsKey.TryGetValue(val, out tuple))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected", EnumIdentifier, val));
                }

                return tuple.Item2;
            }

            public string ToClient(int attribute, string val)
            {
                Tuple<TEnum, string> tuple;
                if (!mEnumLabelValueAsKey.TryGetValue(val, out tuple))
                {
                    Dus.Fatal(string.Format("Type: [{0}], Invalid value: [{1}] detected for identifier: [{2}]", EnumIdentifier, val, ((Storage.Attributes)attribute).ToString()));
                }

                return tuple.Item2;
            }

            /// <summary>
            /// Virtual so that EnumBoolAdaptor can decide the default from a hint.
            /// </summary>
            public virtual string GetDefault(string hint = "")
            {
                return mDefault.ToString();
            }
        }

        private class EnumBoolAdaptor : EnumAdaptor<RemBoolEnum>
        {
            /// <summary>
            /// Item2 of the integer-keyed table is the label, so these two fields hold the names of
            /// REM_FALSE and REM_TRUE, not their numbers.
            /// </summary>
            private static readonly string REM_FALSE = mEnumIntValueAsKey[((int)RemBoolEnum.REM_FALSE).ToString()].Item2;
            private static readonly string REM_TRUE = mEnumIntValueAsKey[((int)RemBoolEnum.REM_TRUE).ToString()].Item2;

            /// <summary>
            /// An empty hint uses the base default. The hint "1" gives the REM_TRUE label, and any
            /// other text gives the REM_FALSE label. It overrides the base method, so a call through
            /// ITypeAdaptor reaches it.
            /// </summary>
            public override string GetDefault(string hint = "")
            {
                string retVal;
                if (string.IsNullOrEmpty(hint))
                {
                    retVal = base.GetDefault();
                }
                else
                {
                    retVal = (hint.Equals("1")) ? REM_TRUE : REM_FALSE;
                }

                return retVal;
            }
        }

        private void InitializeResourceFactory()
        {
            // Registers the script list resource id as a dynamic list template with the core's
            // resource factory. It must run after the core is built.
            mCore.getResourceFactory().AddDynamicListTemplate((int)Storage.Resources.RES_LIST_XSLT_SCRIPTS);
        }

        public void ResourceChanged(IPersistDomNode node, ResourceCoreNotifyType resourceNotifyType, IPersistDomNode resourceChanged)
        {
            // Copies the subscriber list under the lock and calls the handlers outside it. A
            // handler may then Subscribe or Unsubscribe during its call without changing the list
            // being walked, and the change applies from the next notification.
            List<IPersistCoreCallbacks> subscribers;
            lock (mActiveObject)
            {
                subscribers = new List<IPersistCoreCallbacks>(mSubscribers);
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.ResourceChanged(node, resourceNotifyType, resourceChanged);
            }
        }

        public void AttributeChanged(IPersistDomNode persistDomNode, IPersistDomNode ParentResource, string strval, int intval, bool isIntegerKind, bool deprecated)
        {
            // Same copy-then-call pattern as ResourceChanged. Every argument is forwarded to each
            // subscriber unchanged.
            List<IPersistCoreCallbacks> subscribers;
            lock (mActiveObject)
            {
                subscribers = new List<IPersistCoreCallbacks>(mSubscribers);
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.AttributeChanged(persistDomNode, ParentResource, strval, intval, isIntegerKind, deprecated);
            }
        }

        public void NodeCleanup(IPersistDomNode persistDomNode)
        {
            // Same copy-then-call pattern, and the node is forwarded to each subscriber.
            List<IPersistCoreCallbacks> subscribers;
            lock (mActiveObject)
            {
                subscribers = new List<IPersistCoreCallbacks>(mSubscribers);
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.NodeCleanup(persistDomNode);
            }
        }
    }
}
