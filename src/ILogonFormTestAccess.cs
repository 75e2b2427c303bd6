using System.Windows.Forms;
using L2.CommonControls;

namespace L2Logon
{
    /// <summary>
    /// The controls of LogonForm that tests drive.
    /// </summary>
    public interface ILogonFormTestAccess
    {
        TextBox UsrName { get; }
        TextBox Password { get; }
        GraphicsButton LoginButton { get; }
        ComboBox L2InstanceSelection { get; }
        ComboBox URLSelection { get; }
        LogonForm ThisForm { get; }
    }
}
