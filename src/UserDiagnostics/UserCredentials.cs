namespace L2Logon.UserDiagnostics
{
  /// <summary>
  /// The user name and password typed at logon, handed to the role lookup and to DoLoading.
  /// </summary>
  public class UserCredentials
  {
    public UserCredentials(string userName, string password)
    {
      UserName = userName;
      Password = password;
    }

    public string UserName { get; private set; }
    public string Password { get; private set; }
  }
}
