/*
 * Looks up the current user's directory roles through a global catalog in the current forest, and
 * reports progress as text events rather than as return values or exceptions. Bind must succeed
 * before FindGroupsForUser is called. FindGroupsForUser reads its filter and attribute names from
 * application settings, looks up one entry and raises a group event for each role value. Unbind
 * releases the catalog, and Bind calls it first when a catalog is already held.
 */
using System;
using System.Configuration;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace L2Logon.UserDiagnostics
{
  public delegate void DirectoryGroupFound(object sender,string data);
  public delegate void DirectoryStatusChange(object sender,string data);

  public class L2GlobalCatalog
  {
    /// <summary>
    /// Null while unbound or after a failed Bind; FindGroupsForUser refuses to search while it is
    /// null.
    /// </summary>
    private GlobalCatalog _gc = null;
    public event DirectoryStatusChange DirectoryStatusEvent;
    public event DirectoryGroupFound DirectoryGroupFoundEvent;

    /// <summary>
    /// Returns the current Windows account name, or an empty string when no identity comes back.
    /// </summary>
    public string UserPrinciple()
    {
      WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
      if ( currentIdentity!= null )
        return currentIdentity.Name;
      return "";
    }

    public Boolean Bind()
    {
      try
      {
        if ( _gc != null )
          Unbind();

        using ( Domain domain = Domain.GetCurrentDomain() )
        using ( Forest forest = domain.Forest )
        {
          RaiseStatusEvent("Binding to Global Catalog using user credentials " + UserPrinciple() + " in forrest " + forest.Name);

          DirectoryContext context = new DirectoryContext(DirectoryContextType.Forest, forest.Name);
          _gc = GlobalCatalog.FindOne(context);

          if ( _gc != null )
          {
            RaiseStatusEvent("Bound to Global Catalog " + _gc.Name);
          }
          else
          {
            RaiseStatusEvent("Cannot find Global Catalog for domain " + domain);
          }
        }
      }
      catch ( Exception e )
      {
        RaiseStatusEvent("Failed to bind to a GC : " + e.ToString());
        _gc = null;
      }
      // True exactly when a catalog was found; failures reach callers only through the status
      // event.
      return (_gc == null) == false;
    }

    public void Unbind()
    {
      if ( _gc != null )
      {
        RaiseStatusEvent("Unbinding from Global Catalog " + _gc.Name);
        _gc.Dispose();
        _gc = null;
      }
    }

    public Boolean FindGroupsForUser(string accountName)
    {
      try
      {
        if ( _gc == null )
        {
          RaiseStatusEvent("Not bound to a catalog, ensure Bind() is called");
          return false;
        }

        RaiseStatusEvent("Locating details for principle " + accountName);

        string l2SearchFilter = ConfigurationManager.AppSettings["L2Logon_UserSearchFilter"];
        string l2RolesAttribute = ConfigurationManager.AppSettings["L2Logon_RolesAttribute"];
        string l2UserAttribute = ConfigurationManager.AppSettings["L2Logon_L2UserAttribute"];

        if ( string.IsNullOrEmpty(l2SearchFilter) || string.IsNullOrEmpty(l2RolesAttribute) || string.IsNullOrEmpty(l2UserAttribute) )
        {
          RaiseStatusEvent("Cannot search for users - check application configuration");
          return false;
        }


        using ( DirectorySearcher directorySearcher = _gc.GetDirectorySearcher() )
        {
          // The account name is appended directly to the configured filter, so the filter setting
          // must end exactly where the name belongs.
          directorySearcher.Filter = l2SearchFilter + accountName;
          SearchResult rs = directorySearcher.FindOne();

          if ( rs == null )
          {
            RaiseStatusEvent("Failed to find user " + accountName);
            // A missing user still returns true; false is kept for an unbound catalog or missing
            // settings.
            return true;
          }

          // The mapped account is only reported, using its first value, and a missing mapping does
          // not stop the role search.
          ResultPropertyValueCollection l2User = rs.Properties[l2UserAttribute];
          if ( l2User == null || l2User.Count == 0 )
          {
            RaiseStatusEvent("Failed to find L2 user mapping for principle " + accountName);
          }
          else
          {
            RaiseStatusEvent("Found user mapping. Domain user " + accountName + " uses L2 account " + l2User[0].ToString());
          }

          ResultPropertyValueCollection resultPropertyValueCollection = rs.Properties[l2RolesAttribute];

          if ( resultPropertyValueCollection == null || resultPropertyValueCollection.Count == 0 )
          {
            RaiseStatusEvent("Failed to user groups for principle " + accountName);
            return true;
          }

          // Raises one group event per role value, in the order the directory returns them.
          foreach ( var role in resultPropertyValueCollection )
          {
            RaiseGroupFoundEvent(role.ToString());
          }
        }
      }
      catch ( Exception e )
      {
        // Search errors are reported but still yield true.
        RaiseStatusEvent("Error searching for user roles : " + e);
      }
      return true;
    }

    private void RaiseStatusEvent(string data)
    {
      // Events without subscribers are silently dropped.
      if ( DirectoryStatusEvent != null )
      {
        DirectoryStatusEvent(this,data);
      }
    }

    private void RaiseGroupFoundEvent(string data)
    {
      if ( DirectoryGroupFoundEvent != null )
      {
        DirectoryGroupFoundEvent(this,data);
      }

    }
  }
}
