using System;
using System.Collections.Generic;
using System.Configuration;
using L2.GeneralFunctionLibrary.Logger;

namespace L2Logon.UserDiagnostics
{
  public class UserGroupMapper
  {
    private readonly List<string> _l2Groups;

    public UserGroupMapper()
    {
      _l2Groups = new List<string>();
      
      // A missing key yields a null entry rather than an exception. The catch only covers
      // configuration that cannot be read at all.
      try
      {
        _l2Groups.Add(ConfigurationManager.AppSettings["L2Logon_LDAP_Group"]);
        _l2Groups.Add(ConfigurationManager.AppSettings["L2Logon_LDAP_Admin_Group"]);
        _l2Groups.Add(ConfigurationManager.AppSettings["L2Logon_LDAP_Group_Dev"]);
        _l2Groups.Add(ConfigurationManager.AppSettings["L2Logon_LDAP_Admin_Group_Dev"]);
      }
      catch
      {
        Logger.LogCritical("Failed to load L2 user groups from application configuration");
      }
    }

    /// <summary>
    /// Prefix match: true when the group starts with any of the four configured names. The
    /// comparison is case-sensitive and culture-sensitive. A name missing from
    /// configuration matches nothing.
    /// </summary>
    public Boolean IsL2UserGroup(string group)
    {
      foreach ( var g in _l2Groups )
      {
        if ( g != null && group.StartsWith(g) ) return true;
      }
      return false;
    }
    /// <summary>
    /// Only the two non-admin group names count here, and they are read from configuration on every
    /// call rather than from the cached list.
    /// </summary>
    public Boolean IsL2User(string group)
    {
      string l2Group = ConfigurationManager.AppSettings["L2Logon_LDAP_Group"];
      string l2GroupDev = ConfigurationManager.AppSettings["L2Logon_LDAP_Group_Dev"];
      return (l2Group != null && group.StartsWith(l2Group)) ||
        (l2GroupDev != null && group.StartsWith(l2GroupDev));
    }
  }
}
