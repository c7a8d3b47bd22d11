/*
 * Performs user-account work against Active Directory: credential checks, account creation,
 * enabling, disabling, unlocking, password setting, principal lookup and Win32 logon tokens. Most
 * public methods follow one path: log the call with Debug.WriteLine, reject blank arguments, fill
 * a MethodParameters object with trimmed values, then run the directory work in a lambda passed to
 * ConnectionManager.DirectoryServerHandler. Inside that lambda the code stores the chosen server
 * name or bind path in ServerNameOrAdjustedBindPath, checks that DN targets exist, and binds
 * through DirectoryEntry or PrincipalContext. ImpersonateUser bypasses the handler and calls
 * advapi32 and kernel32 directly through P/Invoke.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;


namespace Evledex.ActiveDirectory
{
  /// <summary>
  /// Holds no instance fields, only constants and static extern declarations, so each method works
  /// solely from its arguments and the shared static helpers.
  /// </summary>
  public class UserAccountMethods
  {
    /// <summary>
    /// Win32 LogonUser arguments: an interactive logon type and the system default logon provider.
    /// </summary>
    internal const int LOGON32_LOGON_INTERACTIVE = 2;
    internal const int LOGON32_PROVIDER_DEFAULT = 0;

    /// <summary>
    /// Returns nonzero on success; SetLastError lets Marshal.GetLastWin32Error report the failure
    /// code afterwards.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true), SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
    private static extern int LogonUser (string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

    /// <summary>
    /// Copies a logon token at the requested impersonation level; also returns nonzero on success.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true), SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
    private static extern int DuplicateToken (IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

    /// <summary>
    /// Ends any impersonation on the calling thread, so the logon below runs under the process
    /// identity.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
    private static extern bool RevertToSelf ();

    /// <summary>
    /// Releases the native token handles obtained by LogonUser and DuplicateToken.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto), SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
    private static extern bool CloseHandle (IntPtr handle);



    /// <summary>
    /// Authenticates a user via ValidateCredentials method
    /// </summary>
    public bool AuthenticateUser (string domainNetBiosName, string samAccountName, SecureString password)
    {
      // Blank arguments are logged as NULL, so the trace line is still written before validation
      // throws.
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} for domain\\samAccountName: {3}\\{4}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (domainNetBiosName) ? "NULL" : domainNetBiosName,
                string.IsNullOrWhiteSpace (samAccountName) ? "NULL" : samAccountName ));

      // Whitespace-only names count as missing; a null password is rejected here because the
      // lambda reads it unconditionally.
      if (string.IsNullOrWhiteSpace (domainNetBiosName) || string.IsNullOrWhiteSpace (samAccountName) || password == null)
      {
        throw new ApplicationException (string.Format ("Parameter(s) not specified.  domainNetBiosName: {0} user: {1} password: {2}",
                                                      domainNetBiosName ?? "NULL",
                                                      samAccountName ?? "NULL",
                                                      password != null ? password.ToString () : "NULL"));
      }


      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        DomainNetbiosName = domainNetBiosName.Trim (),
        SamAccountName = samAccountName.Trim (),
        Password = password
      };

      // The lambda ignores its argument and works on the captured methodParameters, recording the
      // chosen controller in ServerNameOrAdjustedBindPath.
      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
        {
          bool authenticated = false;

          // A controller is picked per call from the domain named by its NetBIOS name, so repeated
          // calls may hit different servers.
          ConnectionManager.AvailableDC availableDC = ConnectionManager.RandomDC (methodParameters.DomainNetbiosName);
          methodParameters.ServerNameOrAdjustedBindPath = availableDC.DNSName;

          // Disposing the context after the check releases the connection, because only the bool
          // result leaves this block.
          using (PrincipalContext principalContext = new PrincipalContext (ContextType.Domain, availableDC.DNSName))
          {
            // ServerBind is needed because the context names one specific controller, while
            // Signing and Sealing protect the credential exchange on the wire.
            authenticated = principalContext.ValidateCredentials (methodParameters.SamAccountName,
                                                                  methodParameters.Password.ReadString (),
                                                                  ContextOptions.Signing | ContextOptions.Sealing | ContextOptions.ServerBind);
          } // PrincipalContext principalContext = new PrincipalContext (ContextType.Domain, availableDC.DnsName)

          return authenticated;
        });
    }


    /// <summary>
    /// Create a new user account object at the specified ou.
    /// </summary>
    /// <returns>New user distinguished name</returns>
    public string CreateUserAccount (string ouDN, string samAccountName)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} OU Path: {3} Account Name: {4}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (ouDN) ? "NULL" : ouDN,
                string.IsNullOrWhiteSpace (samAccountName) ? "NULL" : samAccountName));

      if (string.IsNullOrWhiteSpace (ouDN) || string.IsNullOrWhiteSpace (samAccountName))
      {
        throw new ApplicationException (string.Format ("Parameter(s) not specified.  ouPath: {0} accountName: {1}",
                                                      ouDN ?? "NULL",
                                                      samAccountName ?? "NULL"));
      }


      // Validation runs on the untrimmed input, and IsUserSamAccountNameValid rejects leading or
      // trailing spaces, so a padded name fails here instead of being silently trimmed.
      if (!IsUserSamAccountNameValid (samAccountName))
      {
        throw new InvalidOperationException (string.Format ("samAccountName invalid: {0}",
                                                          samAccountName));
      }


      // The name is lowercased before use, so "JSmith" produces sAMAccountName jsmith and the
      // object CN=jsmith.
      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        OUDN = ouDN.Trim (),
        SamAccountName = samAccountName.Trim ().ToLower ()
      };

      methodParameters.CreatedAccountDN = createUserAccount (methodParameters);

      // Guards against the handler returning an empty DN, so callers of CreateUserAccount always
      // receive a usable DN or an exception.
      if (string.IsNullOrWhiteSpace (methodParameters.CreatedAccountDN))
      {
        throw new ApplicationException ("User DN not returned when creating account");
      } // if (string.IsNullOrWhiteSpace (methodParameters.CreatedAccountDN))

      return methodParameters.CreatedAccountDN;

    } // public string CreateUserAccount (string ouDN, string samAccountName)


    /// <summary>
    /// Returns the new account's DN, taken from the committed entry's path rather than built from
    /// the input strings.
    /// </summary>
    private string createUserAccount (MethodParameters methodParameters)
    {
      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
        {
          // Resolves the OU DN to a bind path in the local partition; the existence check that
          // follows makes a missing OU fail with a clear message before any child is added.
          methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath (methodParameters.OUDN, ADDataAccess.PartitionScope.LocalPartition);

          if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))
          {
            throw new ApplicationException (string.Format ("Path does not exist: {0}",
                                                          methodParameters.ServerNameOrAdjustedBindPath));
          } // if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))

          using (DirectoryEntry ouDirectoryEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))
          {
            // The CN is the same lowercased sAMAccountName, so two accounts with the same name
            // cannot coexist in one OU.
            using (DirectoryEntry userAccountDirectoryEntry = ouDirectoryEntry.Children.Add (string.Concat ("CN=", methodParameters.SamAccountName), "user"))
            {
              // New accounts are created disabled and without a password requirement, so they stay
              // unusable until a password is set and EnableAccount clears the disable bit.
              int userAccountControlValue = (int) (ADDataAccess.UserAccountControlFlags.PasswdNotReqd | ADDataAccess.UserAccountControlFlags.AccountDisable);

              userAccountDirectoryEntry.Properties["sAMAccountName"].Value = methodParameters.SamAccountName;
              userAccountDirectoryEntry.Properties["userAccountControl"].Value = userAccountControlValue;

              // The object is written only at this commit; the Path read next reflects the stored
              // entry.
              userAccountDirectoryEntry.CommitChanges ();

              methodParameters.CreatedAccountDN = ADDataAccess.GetDNFromLdapDN (userAccountDirectoryEntry.Path);
            } // using (DirectoryEntry userAccountDirectoryEntry = ouDirectoryEntry.Children.Add (cnValue, "user"))
          } // using (DirectoryEntry ouDirectoryEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))

          return methodParameters.CreatedAccountDN;

        }); // return ConnectionManager.DirectoryServerHandler

    } //private string createUserAccount (MethodParameters methodParameters)


    /// <summary>
    /// Disables the specified user account - will not modify if it is a critical system object
    /// </summary>
    public bool DisableAccount (string dn)
    {
      // Defaults to refusing critical system objects.
      return DisableAccount (dn, false);
    } // public bool DisableAccount (string dn)


    /// <summary>
    /// Disables the specified user account - will not modify if it is a critical system object
    /// </summary>
    /// <param name="disableCriticalSystemObject">Specifies whether to set account to disabled if critical system object is true.</param> 
    public bool DisableAccount (string dn, bool disableCriticalSystemObject)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} for DN: {3}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (dn) ? "NULL" : dn));

      if (string.IsNullOrWhiteSpace (dn))
      {
        throw new ApplicationException ("Parameter not specified:  dn");
      }


      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        ObjectDN = dn.Trim (),
        DisableCriticalSystemObject = disableCriticalSystemObject
      };

      // The lambda only returns true; every failure inside it is raised as an exception.
      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
        {
          methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath (methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

          if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))
          {
            throw new ApplicationException (string.Format ("Path does not exist: {0}",
                                                          methodParameters.ServerNameOrAdjustedBindPath));
          }

          using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))
          {
            // An object without the isCriticalSystemObject attribute is treated as not critical;
            // only a stored true value combined with a false flag blocks the change.
            if (dirEntry.Properties.Contains ("isCriticalSystemObject"))
            {
              // if we are not trying to disable a critical system object, and it is, kill the operation.
              if (Convert.ToBoolean (dirEntry.Properties["isCriticalSystemObject"][0]) &&
                  !methodParameters.DisableCriticalSystemObject) // BUILT-IN ACCOUNTS, i.e. CN=Administrator,CN=Users,DC=example,DC=com
              {
                throw new InvalidOperationException ("Not disabling object due to it is a critical system object and disableCriticalSystemObject is false");
              }
            } // if (dirEntry.Properties.Contains ("isCriticalSystemObject"))


            // Objects without userAccountControl, such as OUs or groups, are refused instead of
            // gaining a new attribute.
            if (!dirEntry.Properties.Contains ("userAccountControl"))
            {
              throw new InvalidOperationException ("Not disabling object due to it does not contain a userAccountControl attribute.");
            }


            int intCurrentValue = (int) dirEntry.Properties["userAccountControl"].Value;

            // ORing in the disable bit leaves every other flag unchanged, and an already disabled
            // account gets the same value written back, so repeated calls are harmless.
            int intNewValue = intCurrentValue | (int) ADDataAccess.UserAccountControlFlags.AccountDisable;

            Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} DN: {3} UserAccountControl: Current: {4} ({5}) New: {6}",
              DateTime.Now.TimeOfDay.ToString (),
              Thread.CurrentThread.ManagedThreadId.ToString (),
              CustomExtensions.CurrentMethodName (),
              methodParameters.ObjectDN,
              intCurrentValue,
              ((ADDataAccess.UserAccountControlFlags) intCurrentValue).ToString (),
              intNewValue));

            // The new value is logged before the write, so the trace shows the intended change
            // even if CommitChanges throws.
            dirEntry.Properties["userAccountControl"].Value = intNewValue;
            dirEntry.CommitChanges ();

            return true;
          } // using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))

        }); // return ConnectionManager.DirectoryServerHandler

    } // public bool DisableAccount (string dn, bool disableCriticalSystemObject)


    /// <summary>
    /// Mirrors DisableAccount but has no critical-system-object check, so any object with
    /// userAccountControl can be re-enabled.
    /// </summary>
    public bool EnableAccount (string dn)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} for DN: {3}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (dn) ? "NULL" : dn));

      if (string.IsNullOrWhiteSpace (dn))
      {
        throw new ApplicationException ("Parameter not specified:  dn");
      }


      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        ObjectDN = dn.Trim (),
      };

      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
        {
          methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath (methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

          if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))
          {
            throw new ApplicationException (string.Format ("Path does not exist: {0}",
                                                          methodParameters.ServerNameOrAdjustedBindPath));
          }

          using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))
          {
            if (!dirEntry.Properties.Contains ("userAccountControl"))
            {
              throw new InvalidOperationException ("Not disabling object due to it does not contain a userAccountControl attribute.");
            }


            int iCurrentValue = (int) dirEntry.Properties["userAccountControl"].Value;
            // ANDing with the complement clears only the disable bit; if the account was already
            // enabled the value is unchanged.
            dirEntry.Properties["userAccountControl"].Value = iCurrentValue & ~(int) ADDataAccess.UserAccountControlFlags.AccountDisable;

            dirEntry.CommitChanges ();

            return true;
          } // using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))

        }); // return ConnectionManager.DirectoryServerHandler

    } // public bool EnableAccount (string dn)


    /// <summary>
    /// Accepts the domain either as a distinguished name or as a NetBIOS name.
    /// </summary>
    public UserPrincipal GetUserPrincipal (string domain, string samAccountName)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} for domain\\samAccountName: {3}\\{4}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (domain) ? "NULL" : domain,
                string.IsNullOrWhiteSpace (samAccountName) ? "NULL" : samAccountName));

      if (string.IsNullOrWhiteSpace (domain) || string.IsNullOrWhiteSpace (samAccountName))
      {
        throw new ApplicationException (string.Format ("Parameter(s) not specified.  domainNetBiosName: {0} samAccountName: {1}",
                                                      domain ?? "NULL",
                                                      samAccountName ?? "NULL"));
      }


      // The DN match is tried first and the NetBIOS match second, both case-insensitive; when
      // several entries match, the first one in ADDomainInfo wins.
      DomainConfiguration domainConfiguration = ADDataAccess.ADDomainInfo.Where (x => string.Equals (x.DistinguishedName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault ();

      if (domainConfiguration == null)
        domainConfiguration = ADDataAccess.ADDomainInfo.Where (x => string.Equals (x.NetbiosDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault ();

      if (domainConfiguration == null)
      {
        throw new ApplicationException (string.Format ("Domain not found: {0}", domain));
      }


      // Unlike the other methods, samAccountName is not trimmed here, so surrounding whitespace
      // reaches FindByIdentity unchanged.
      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        DomainNetbiosName = domainConfiguration.NetbiosDomainName,
        SamAccountName = samAccountName
      };

      // The PrincipalContext is not disposed, because the returned UserPrincipal still depends
      // on it. Callers get null when no match is found.
      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
      {
        UserPrincipal userPrincipal = null;

        // A random controller of the resolved domain is used; its name is stored so the handler
        // can see which server was contacted.
        ConnectionManager.AvailableDC availableDC = ConnectionManager.RandomDC (methodParameters.DomainNetbiosName);
        methodParameters.ServerNameOrAdjustedBindPath = availableDC.DNSName;

        PrincipalContext principalContext = new PrincipalContext (ContextType.Domain, availableDC.DNSName);
        userPrincipal = UserPrincipal.FindByIdentity (principalContext, methodParameters.SamAccountName);

        return userPrincipal;
      });

    }

    /// <summary>
    /// Uses Delegation as the impersonation level when none is given.
    /// </summary>
    public WindowsIdentity ImpersonateUser (SecureString userName, string domain, SecureString password)
    {
      return ImpersonateUser (userName, domain, password, ADDataAccess.SecurityImpersonationLevel.Delegation);
    } // public WindowsIdentity ImpersonateUser (SecureString userName, string domain, SecureString password)


    /// <summary>
    /// Returns the identity without impersonating; the caller decides when to run code under it,
    /// and any failing step throws a Win32Exception with that step's error code.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
    public WindowsIdentity ImpersonateUser (SecureString userName, string domain, SecureString password, ADDataAccess.SecurityImpersonationLevel impersonationLevel)
    {
      WindowsIdentity identity = null;
      IntPtr userHandle = IntPtr.Zero;
      IntPtr token = IntPtr.Zero;


      try
      {
        // Reverting first means LogonUser runs under the process identity even if the thread is
        // already impersonating.
        if (RevertToSelf ())
        {
          // An interactive logon validates the credentials and yields a primary token in
          // userHandle.
          if (LogonUser (userName.ReadString (),
                            domain,
                            password.ReadString (),
                            LOGON32_LOGON_INTERACTIVE,
                            LOGON32_PROVIDER_DEFAULT,
                            ref userHandle) != 0)
          {
            // The primary token is copied at the caller's impersonation level, and that copy is
            // what the identity wraps.
            if (DuplicateToken (userHandle, (int) impersonationLevel, ref token) != 0)
            {
              // WindowsIdentity keeps its own copy of the token, so closing both handles in the
              // finally block leaves the returned identity usable.
              identity = new WindowsIdentity (token);
            }
            else
            {
              throw new Win32Exception (Marshal.GetLastWin32Error ());
            }
          }
          else
          {
            throw new Win32Exception (Marshal.GetLastWin32Error ());
          }
        }
        else
        {
          throw new Win32Exception (Marshal.GetLastWin32Error ());
        }
      }
      finally
      {
        // Runs on success and on every throw, closing whichever handles were actually obtained.
        if (userHandle != IntPtr.Zero)
        {
          CloseHandle (userHandle);
        }

        if (token != IntPtr.Zero)
        {
          CloseHandle (token);
        }
      }

      return identity;
    } // public WindowsIdentity ImpersonateUser (SecureString userName, string domain, SecureString password, ADDataAccess.SecurityImpersonationLevel impersonationLevel)


    /// <summary>
    /// Checks the basic rules before the regex, so the pattern only runs on names that pass length
    /// and edge checks.
    /// </summary>
    public bool IsUserSamAccountNameValid (string samAccountName)
    {
      // Names must be 1 to 20 characters, must not end with a period, and must not start or end
      // with a space; for example "smith." fails on the period and a 21-character name fails on
      // length.
      bool ret = samAccountName.Length > 0 &&
                 samAccountName.Length <= 20 &&
                 samAccountName.EndsWith (".") == false &&
                 samAccountName.StartsWith (" ") == false &&
                 samAccountName.EndsWith (" ") == false;

      if (ret)
      {
        // The static IsMatch call caches the compiled pattern, so repeated validation does not
        // rebuild it.
        ret = Regex.IsMatch (samAccountName, ADDataAccess.SamAccountNameDoesNotContainInvalidCharactersFilter, RegexOptions.Compiled);
      }

      return ret;
    } // public bool IsUserSamAccountNameValid (string samAccountName)


    /// <summary>
    /// Sets the user password
    /// </summary>
    public bool SetPassword (string userDN, SecureString password)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} User DN: {3}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (userDN) ? "NULL" : userDN));

      // Only the presence of the password is logged, never its content.
      if (string.IsNullOrWhiteSpace (userDN) || password == null)
      {
        throw new ApplicationException (string.Format ("Parameter(s) not specified.  userDN: {0} password: {1}",
                                                      userDN != null ? userDN : "NULL",
                                                      password != null ? "non-empty" : "NULL"));
      }


      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        ObjectDN = userDN.Trim (),
        Password = password
      };

      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
      {
        // The DN is resolved to a local-partition bind path, and that path supplies the server for
        // the PrincipalContext below.
        methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath (methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);
        methodParameters.DomainNetbiosName = ADDataAccess.GetDomainNetBiosName (methodParameters.ObjectDN);

        if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))
        {
          throw new ApplicationException (string.Format ("Path does not exist: {0}",
                                                        methodParameters.ServerNameOrAdjustedBindPath));
        }
        if (methodParameters.Password == null)
        {
          throw new ArgumentNullException ("methodParameters.Password");
        }
        if (methodParameters.Password.ReadString () == null)
        {
          throw new ArgumentNullException ("methodParameters.Password.ReadString()");
        }
        // A whitespace-only password is rejected before any directory connection is opened.
        if (string.IsNullOrWhiteSpace (methodParameters.Password.ReadString ()))
        {
          throw new ArgumentOutOfRangeException ("methodParameters.Password.ReadString() is empty.");
        }


        // The server portion of the bind path becomes the PrincipalContext name, so the password
        // is set on the same server whose existence check just passed.
        string dnsDomainName = ADDataAccess.GetServerFromLdapDN (methodParameters.ServerNameOrAdjustedBindPath);

        using (PrincipalContext principalContext = new PrincipalContext (ContextType.Domain, dnsDomainName))
        {
          // The user is looked up by distinguished name, matching the userDN the caller passed in.
          using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity (principalContext, methodParameters.ObjectDN))
          {

            userPrincipal.SetPassword (methodParameters.Password.ReadString ());


            return true;
          } // using (UserPrincipal user = UserPrincipal.FindByIdentity (principalContext, userDN))
        } // using (PrincipalContext principalContext = new PrincipalContext (ContextType.Domain, dnsDomainName))

      }); // return ConnectionManager.DirectoryServerHandler
    }


    /// <summary>
    /// Generates a password, applies it with SetPassword, and returns it so the caller can hand it
    /// on.
    /// </summary>
    public SecureString SetRandomPassword (string userDN)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} User DN: {3}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (userDN) ? "NULL" : userDN));

      // The password is generated before userDN is checked, so a blank DN still produces one, and
      // the ApplicationException comes from SetPassword.
      SecureString password = ADDataAccess.RandomPasswordGenerator.Generate ();

      // Failures inside SetPassword surface as exceptions; null is returned only when SetPassword
      // itself returns false.
      if (!SetPassword (userDN, password))
      {
        password = null;
      }

      return password;
    }

    /// <summary>
    /// Follows the same path as EnableAccount but clears the Lockout flag instead.
    /// </summary>
    public bool UnlockAccount (string dn)
    {
      Debug.WriteLine (string.Format ("{0}  [ThreadID: {1}]  {2} for DN: {3}",
                DateTime.Now.TimeOfDay.ToString (),
                Thread.CurrentThread.ManagedThreadId.ToString (),
                CustomExtensions.CurrentMethodName (),
                string.IsNullOrWhiteSpace (dn) ? "NULL" : dn));

      if (string.IsNullOrWhiteSpace (dn))
      {
        throw new ApplicationException ("Parameter not specified:  dn");
      }


      MethodParameters methodParameters = new MethodParameters
      {
        ServerNameOrAdjustedBindPath = null,
        ObjectDN = dn.Trim (),
      };

      return ConnectionManager.DirectoryServerHandler (ref methodParameters, x =>
        {
          methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath (methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

          if (!ADDataAccess.ObjectExists (methodParameters.ServerNameOrAdjustedBindPath))
          {
            throw new ApplicationException (string.Format ("Path does not exist: {0}",
                                                          methodParameters.ServerNameOrAdjustedBindPath));
          }

          using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))
          {
            if (!dirEntry.Properties.Contains ("userAccountControl"))
            {
              throw new InvalidOperationException ("Not disabling object due to it does not contain a userAccountControl attribute.");
            }


            int iCurrentValue = (int) dirEntry.Properties["userAccountControl"].Value;
            // Only the Lockout bit is cleared; the disable bit and the other flags keep their
            // current values.
            dirEntry.Properties["userAccountControl"].Value = iCurrentValue & ~(int) ADDataAccess.UserAccountControlFlags.Lockout;

            dirEntry.CommitChanges ();

            return true;
          } // using (DirectoryEntry dirEntry = new DirectoryEntry (methodParameters.ServerNameOrAdjustedBindPath))

        }); // return ConnectionManager.DirectoryServerHandler

    } // public bool UnlockAccount (string dn)

  } // public class UserAccountMethods
} // namespace Evledex.ActiveDirectory
