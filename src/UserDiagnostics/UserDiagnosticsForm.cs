/*
 * A Windows Forms window whose list is filled only by the catalog's two events, which Show wires
 * up before binding. The form becomes visible before the lookup starts, and the catalog is
 * released in a finally block even when the lookup throws.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace L2Logon.UserDiagnostics
{
  /// <summary>
  /// User Authentication Tool. Show(accountName) binds to the global catalog, searches it for the
  /// account and lists every status line and every group found, each group marked with what
  /// UserGroupMapper says of it.
  /// </summary>
  public class UserDiagnosticsForm : Form
  {
    private readonly UserGroupMapper _groupMapper = new UserGroupMapper();

    private IContainer components = null;
    private Label labelAccount;
    private ListBox listResults;

    public UserDiagnosticsForm()
    {
      InitializeComponent();
    }

    public void Show(string accountName)
    {
      labelAccount.Text = "Account: " + accountName;
      Show();

      L2GlobalCatalog catalog = new L2GlobalCatalog();
      // The handlers are attached before Bind and FindGroupsForUser, so any status or group event
      // raised by either call reaches the list.
      catalog.DirectoryStatusEvent += CatalogDirectoryStatusEvent;
      catalog.DirectoryGroupFoundEvent += CatalogDirectoryGroupFoundEvent;
      try
      {
        catalog.Bind();
        catalog.FindGroupsForUser(accountName);
      }
      finally
      {
        // Unbind runs even when Bind or the search throws; that exception still propagates to
        // whoever called Show.
        catalog.Unbind();
      }
    }

    private void CatalogDirectoryStatusEvent(object sender, string data)
    {
      listResults.Items.Add(data);
    }

    private void CatalogDirectoryGroupFoundEvent(object sender, string group)
    {
      // For a group "Traders" that only IsL2UserGroup accepts, this adds the line "Group Traders -
      // L2 group: Yes, L2 user: No".
      listResults.Items.Add(string.Format("Group {0} - L2 group: {1}, L2 user: {2}", group,
        _groupMapper.IsL2UserGroup(group) ? "Yes" : "No", _groupMapper.IsL2User(group) ? "Yes" : "No"));
    }

    #region Designer

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
      labelAccount = new Label();
      listResults = new ListBox();
      SuspendLayout();
      // 
      // labelAccount
      // 
      labelAccount.Dock = DockStyle.Top;
      labelAccount.Name = "labelAccount";
      labelAccount.Size = new Size(584, 20);
      labelAccount.TabIndex = 0;
      labelAccount.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // listResults
      // 
      listResults.Dock = DockStyle.Fill;
      listResults.HorizontalScrollbar = true;
      listResults.Name = "listResults";
      listResults.TabIndex = 1;
      // 
      // UserDiagnosticsForm
      // 
      ClientSize = new Size(584, 301);
      Controls.Add(listResults);
      Controls.Add(labelAccount);
      Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
      Name = "UserDiagnosticsForm";
      StartPosition = FormStartPosition.CenterScreen;
      Text = "User Authentication Tool";
      ResumeLayout(false);
    }

    #endregion
  }
}
