using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    /// <summary>
    /// The "method" keys of the settings; the module knows no such function.
    /// </summary>
    public partial class PersistClient
    {
        private Ixvera.IFace.Jdfprocessori.SettingItem GetFunction(string key)
        {
            Dus.Trace2(string.Format("Don't know how to get function [{0}]", key), Dus.cDusDomain);
            return new Ixvera.IFace.Jdfprocessori.SettingItem() { Key = key };
        }

        private void SetFunction(Ixvera.IFace.Jdfprocessori.SettingItem item)
        {
            Dus.Trace2(string.Format("Don't know how to set function [{0}]", item.Key), Dus.cDusDomain);
        }
    }
}
