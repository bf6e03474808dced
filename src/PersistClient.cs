/*
 * Reads and writes JDF processor settings kept on a persist server and passes changes on to a
 * Logging object. The constructor opens a client session, which every later read and write uses,
 * and subscribes to attribute changes on the JMF input channel if that channel exists. The
 * list-based GetSetting and SetSetting route each key by its prefix. Change callbacks reach the
 * logger only after SubscribeNotification has stored it; until then mLogger is null and they are
 * skipped.
 */
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.JDFJMFLogger;
using System;
using System.Collections.Generic;
using Ixvera.ctlrsvc.Persist.Types;
namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public partial class PersistClient : Ixvera.IFace.Jdfprocessori.ISettings, Ixvera.IFace.Persisti.INotifyAttribute
    {
        private readonly string mResJdfProcessor;

        public PersistClient()
        {
            // Base resource path that the setting keys below are built on.
            mResJdfProcessor = "rem:/RES_CTLRSVC_SETTINGS/RES_JDFPROCESSOR";

            IPersist persist = PersistConnector.Connect();
            mPersistServerSession = persist.RegisterClient("JdfProcessorServer");
            var isFound = false;
            mLogger = null;
            // Selects the input channel whose channel type is JMF; if none is found, nothing is
            // subscribed and AttributeChanged is never called.
            IResource jmfChannel = mPersistServerSession.GetResourceByPath("rem:/RES_LIST_INPUT_CHANNELS/RES_INPUT_CHANNEL[@ATTR_CHANNEL_TYPE=CHANNEL_JMF]", ref isFound);
            if (isFound)
            {
                jmfChannel.SubscribeAttributeChanged(this);
            }
        }
        #region INotifyAttribute Members

        public void AttributeChanged(NotifyAttributeData data)
        {
            try
            {
                // Reads the comm status from the changed attribute's parent resource, whichever
                // attribute actually changed.
                int status = data.ParentResource.GetIntAttribute((int)InputChannelAttribute.ATTR_COMM_STATUS);

                // Only the up-and-running status is forwarded to logging; every other status is
                // ignored.
                if ((int)CommStatusEnum.COMM_UP_AND_RUNNING == status)
                {
                    Logging.JMFLoggingStatusChanged(status);
                }
            }
            catch (Exception ex)
            {
                // The exception is traced and swallowed, so it does not propagate out of the
                // notification call.
                Dus.Trace1($"Exception {ex.ToString()}, when try to get resource", Dus.cDusDomain);
            }
        }

        #endregion

        #region ISettings Members

        private IServerSession mPersistServerSession;
        private Logging mLogger;

        public void SubscribeNotification(Logging logger)
        {
            mLogger = logger;
        }

        internal bool GetJdfTransformationEnabled()
        {
            // The key becomes
            // "rem:/RES_CTLRSVC_SETTINGS/RES_JDFPROCESSOR/ATTR_JDF_TRANSFORMATION_ENABLED".
            return this.ConvertRemBoolStringToBool(this.GetSetting(string.Format("{0}/ATTR_JDF_TRANSFORMATION_ENABLED", this.mResJdfProcessor)).Value);
        }

        internal bool GetJdfLoggingEnabled()
        {
            return this.ConvertRemBoolStringToBool(this.GetSetting(string.Format("{0}/ATTR_JDF_LOGGING_ENABLED", this.mResJdfProcessor)).Value);
        }

        private bool ConvertRemBoolStringToBool(string value)
        {
            // Upper-cases the stored text and compares it with the enum member name, so "rem_true"
            // and "REM_TRUE" both give true and any other text gives false.
            return value.ToUpper() == RemBoolEnum.REM_TRUE.ToString();
        }

        private Ixvera.IFace.Jdfprocessori.SettingItem GetSetting(string key)
        {
            var isFound = false;
            // Reads the raw string, without conversion, so the caller gets the stored text as it
            // is.
            string value = mPersistServerSession.GetStringAttributeByPathUnconverted(key, ref isFound);
            if (isFound)
            {
                Ixvera.IFace.Jdfprocessori.SettingItem item = new Ixvera.IFace.Jdfprocessori.SettingItem();
                item.Key = key;
                try
                {
                    item.Value = value;
                    return item;
                }
                catch (Exception ex)
                {
                    Dus.FatalException(ex, Dus.cDusDomain);
                    return null;
                }
            }
            else
            {
                // A missing key is logged as fatal and null is returned, so the list-based
                // GetSetting can add a null entry.
                Dus.Fatal($"Key[{key}] not found on persist", Dus.cDusDomain);
                return null;
            }
        }

        private void SetSetting(Ixvera.IFace.Jdfprocessori.SettingItem item)
        {
            if (mPersistServerSession.SetStringAttributeByPathUnconverted(item.Key, item.Value))
            {
                // Callbacks depend on an exact, case-sensitive match with the full key built from
                // mResJdfProcessor.
                if (item.Key == (mResJdfProcessor + "/ATTR_JDF_LOGGING_ENABLED"))
                {
                    try
                    {
                        mLogger?.JDFLoggingStatusChanged(item.Value);
                    }
                    catch(Exception ex)
                    {
                        Dus.Trace2(string.Format("Exception {0}, when try call back", ex.ToString()), Dus.cDusDomain);
                    }
                }
                if (item.Key == (mResJdfProcessor + "/ATTR_JDF_TRANSFORMATION_ENABLED"))
                {
                    try
                    {
                        // The logging flag is read back from persist, so a transformation change
                        // is reported only while logging is enabled.
                        if(GetJdfLoggingEnabled())
                            mLogger?.JDFTransformationStatusChanged(item.Value);
                    }
                    catch(Exception ex)
                    {
                        Dus.Trace2(string.Format("Exception {0}, when try call back", ex.ToString()), Dus.cDusDomain);
                    }
                }
            }
            else
            {
                Dus.Fatal(string.Format("Key[{0}] not found on persist", item.Key), Dus.cDusDomain);
            }
        }

        public List<Ixvera.IFace.Jdfprocessori.SettingItem> GetSetting(List<string> keys)
        {
            List<Ixvera.IFace.Jdfprocessori.SettingItem> result = new List<Ixvera.IFace.Jdfprocessori.SettingItem>();

            foreach (string key in keys)
            {
                // Prefixes are matched case-sensitively. Keys with an unknown prefix are traced
                // and skipped, so the result can be shorter than keys.
                if (key.StartsWith("method"))
                {
                    result.Add(GetFunction(key));
                }
                else if (key.StartsWith("rem"))
                {
                    result.Add(GetSetting(key));
                }
                else
                {
                    Dus.Trace2(string.Format("Don't know how to get setting [{0}]", key), Dus.cDusDomain);
                }
            }

            return result;
        }

        public void SetSetting(List<Ixvera.IFace.Jdfprocessori.SettingItem> items)
        {
            foreach (Ixvera.IFace.Jdfprocessori.SettingItem item in items)
            {
                // Items are written one at a time in list order, so a callback for one item sees
                // the values written by the items before it.
                if (item.Key.StartsWith("method"))
                {
                    SetFunction(item);
                }
                else if (item.Key.StartsWith("rem"))
                {
                    SetSetting(item);
                }
                else
                {
                    Dus.Trace2(string.Format("Don't know how to set setting [{0}]", item.Key), Dus.cDusDomain);
                }
            }
        }
    }

    #endregion
}
