// Stand-in for the controller's persistence type package (Ixvera.ctlrsvc.Persist.Types): the enums
// that the module's settings and stores use.
namespace Ixvera.ctlrsvc.Persist.Types
{
    public enum RemBoolEnum
    {
        REM_FALSE = 0,
        REM_TRUE = 1
    }

    public enum InputChannelAttribute
    {
        ATTR_CHANNEL_TYPE = 0,
        ATTR_COMM_STATUS = 1
    }

    public enum CommStatusEnum
    {
        COMM_DOWN = 0,
        COMM_UP_AND_RUNNING = 1
    }
}
