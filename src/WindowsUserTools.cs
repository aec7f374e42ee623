/*
 * Reads Windows accounts and groups from Active Directory through System.DirectoryServices and its
 * AccountManagement layer. For the user listing and the SID lookup, it falls back to WMI's
 * Win32_UserAccount when the machine is not joined to a domain. Most methods start with
 * Domain.GetComputerDomain, and a missing domain selects the local path or an empty result. Users
 * and groups alike come back as WindowsUser objects. Failures are logged through ErrorLogger and
 * rethrown, except in GetGroupSidsForUser, which logs and returns whatever it has gathered.
 */
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;
using System.Management;
using System.Linq;

namespace Gartetix.GartetixX.Tools
{
    /// <summary>
    /// Holds no fields; each call opens and disposes its own directory contexts and searchers.
    /// </summary>
    public static class WindowsUserTools
    {
        /// <summary>
        /// Returns a List of all SIDS for all AD groups the user is a member of
        /// </summary>
        /// <param name="aUsername">full user name with domain separated with either / or \</param>
        /// <param name="aErrorLogger"></param>
        /// <returns></returns>
        public static List<string> GetGroupSidsForUser(string aUsername, ErrorLogger aErrorLogger = null)
        {
            // Returned as it stands at the end, so an empty list means either no groups or a
            // failure logged through aErrorLogger.
            var lSIDs = new List<string>();
            var lDomain = "";

            try
            {
                // The computer's domain is only the default; a domain prefix in aUsername
                // overrides it below.
                lDomain = Domain.GetComputerDomain().Name;
            }
            catch (Exception e)
            {
                aErrorLogger?.Log(ErrorLogLevel.Error, nameof(WindowsUserTools), "Cannot connect to domain", e);
            }

            if(aUsername.Contains(@"\") || aUsername.Contains(@"/"))
            {
                // Only the first two parts are used: "DOMAIN\account" gives domain "DOMAIN" and
                // user "account", and "A\B\C" gives "A" and "B".
                lDomain = aUsername.Split(new char[] { '\\','/'})[0];
                aUsername = aUsername.Split(new char[] { '\\','/'})[1];
                aErrorLogger?.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), @"Split username to domain and user: " + lDomain + "\\" + aUsername);
            }
            else
            {
                aErrorLogger?.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), "Using domain: " + lDomain + " for user: " + aUsername);
            }

            try
            {
                // If FindByIdentity finds no account, lUser is null, reading SamAccountName
                // throws, and the outer catch logs it and returns the empty list.
                using (var lDomainContext = new PrincipalContext(ContextType.Domain, lDomain))
                using (var lUser = UserPrincipal.FindByIdentity(lDomainContext, aUsername))
                {
                    aErrorLogger?.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), @"Found user in domain, searching now in LDAP by account name: " + lUser.SamAccountName);

                    // The search goes by account name, which is unique in the domain, unlike the
                    // display name; the escaping keeps characters such as '(' or '*' in a name
                    // from changing the filter.
                    using var lSearchRoot = new DirectoryEntry($"LDAP://{lDomain}");
                    // Loading only memberOf keeps the fetched entry small. The filter value goes
                    // through EscapeLdapFilterValue so the name cannot alter the filter's
                    // structure.
                    using var lSearch = new DirectorySearcher(lSearchRoot)
                    {
                        Filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapFilterValue(lUser.SamAccountName)}))",
                        PropertiesToLoad = { "memberOf" }
                    };

                    // FindOne yields the first match or null; a null result throws on the next
                    // line and ends in the outer catch.
                    var lResult = lSearch.FindOne();

                    // memberOf lists distinguished names of groups the account belongs to
                    // directly; the primary group is not among them.
                    aErrorLogger?.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), @"Found " + lResult.Properties["memberOf"].Count + " instances the user is a member of");

                    // Parse all results
                    foreach (string lSecItem in lResult.Properties["memberOf"])
                    {
                        aErrorLogger?.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), @"Getting SID for instance " + lSecItem);

                        using var lItem = new DirectoryEntry($"LDAP://{lDomain}/{lSecItem}");

                        // objectSid is stored as binary; offset 0 parses the whole array, and
                        // Value gives the text form beginning "S-1-".
                        var lItemSid = new SecurityIdentifier((byte[])lItem.Properties["objectSid"][0], 0);

                        lSIDs.Add(lItemSid.Value);
                    }
                }

            }
            catch (Exception e)
            {
                // SIDs added before a failure stay in the list, so a partial result can be
                // returned.
                aErrorLogger?.Log(ErrorLogLevel.Error, nameof(WindowsUserTools), "Problem while doing LDAP requests", e);
            }


            return lSIDs;
        }

        /// <summary>
        /// Escapes the characters that have a special meaning inside an LDAP filter value
        /// </summary>
        private static string EscapeLdapFilterValue(string aValue)
        {
            // Backslash is escaped first so the backslashes added by the later replacements are
            // not escaped again, e.g. "a(b*" becomes "a\28b\2a". A null input returns null because
            // the null-conditional operator skips the whole chain.
            return aValue?.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Tries to return a list of all windowsUsers in the domain 
        /// If no domain is found a list from the CurrentMachine UserSID + Username is returned
        /// </summary>
        /// <returns></returns>
        public static List<WindowsUser> GetAllWindowsUsers()
        {
            List<WindowsUser> lResultList = new List<WindowsUser>();

            try
            {  
                Domain lADDomain = null;
                
                // Try to get Domain Object
                // If current computer client is not joined to Domain then return local user only
                try
                {
                    lADDomain = Domain.GetComputerDomain();
                }
                catch (ActiveDirectoryObjectNotFoundException) // <-- this occurs if currentmachine is not on Domain
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), "System not in Domain.");
                }

                if (lADDomain != null)
                {
                    using (PrincipalContext lDomainContext = new PrincipalContext(ContextType.Domain, lADDomain.Name))
                    using (PrincipalSearcher lUserSearcher = new PrincipalSearcher(new UserPrincipal(lDomainContext)))
                    {

                        WindowsUser lNewWindowsUser = null;

                        foreach (var lLdapEntry in lUserSearcher.FindAll())
                        {
                            // The cast filters out results that are not user principals.
                            var lDomainUser = lLdapEntry as UserPrincipal;
                            if (lDomainUser != null)
                            {
                                lNewWindowsUser = new WindowsUser();
                                lNewWindowsUser.AccountName = lDomainUser.SamAccountName;
                                lNewWindowsUser.WindowsSID = lDomainUser.Sid.ToString();
                                // DisplayName is null when the directory attribute is not set.
                                lNewWindowsUser.DisplayName = lDomainUser.DisplayName;
                                lNewWindowsUser.DomainName = lADDomain.Name;

                                lResultList.Add(lNewWindowsUser);
                            }
                        }
                    }
                    // Disposed after the context and searcher are closed; on an exception inside
                    // the block this line is skipped while the exception is rethrown.
                    lADDomain.Dispose();
                } // <-- if current user is not a domain user the Win32_Useraccount of the OS should be queried
                else
                {
                    // Win32_UserAccount returns user accounts only; Caption is usually in
                    // "DOMAIN\Name" form rather than a person's display name.
                    using ManagementObjectSearcher lLocalUserSearcher = new ManagementObjectSearcher("select * from Win32_UserAccount");
                    // Get runs the WQL query; the collection is disposed at the end of the block.
                    using var lLocalUsers = lLocalUserSearcher.Get();

                    foreach (ManagementObject lUser in lLocalUsers)
                    {
                        WindowsUser lNewWindowsUser = new WindowsUser();
                        lNewWindowsUser.AccountName = lUser["Name"].ToString();
                        lNewWindowsUser.WindowsSID = lUser["SID"].ToString();
                        lNewWindowsUser.DisplayName = lUser["Caption"].ToString();
                        lNewWindowsUser.DomainName = lUser["Domain"].ToString(); //Computer name is returned from Local system

                        lResultList.Add(lNewWindowsUser);
                    }
                }
            }
            catch (Exception)
            {
                // Logs only a message, not the exception; the bare throw then preserves the
                // original stack trace for the caller.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "GetWindowsUsers()", "Error while reading WindowsUsers");
                throw;
            }
            return lResultList;
        }

        /// <summary>
        /// Tries to return a list of all windowsGroups in the domain 
        /// </summary>
        /// <returns></returns>
        public static List<WindowsUser> GetAllWindowsGroups()
        {
            // Unlike GetAllWindowsUsers there is no local fallback, so a machine outside a domain
            // gets an empty list.
            List<WindowsUser> lResultList = new List<WindowsUser>();

            try
            {
                Domain lADDomain = null;
                
                // Try to get Domain Object.
                try
                {
                    lADDomain = Domain.GetComputerDomain();
                }
                catch (ActiveDirectoryObjectNotFoundException) // <-- this occurs if currentmachine is not on Domain
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), "System not in Domain.");
                }

                if (lADDomain != null)
                {
                    using (PrincipalContext lDomainContext = new PrincipalContext(ContextType.Domain, lADDomain.Name))
                    using (PrincipalSearcher lGroupSearcher = new PrincipalSearcher(new GroupPrincipal(lDomainContext)))
                    {
                        WindowsUser lNewWindowsGroup = null;

                        foreach (var l_Group in lGroupSearcher.FindAll())
                        {
                            var lDomainGroup = l_Group as GroupPrincipal;
                            if (lDomainGroup != null)
                            {
                                lNewWindowsGroup = new WindowsUser();
                                lNewWindowsGroup.AccountName = lDomainGroup.SamAccountName;
                                lNewWindowsGroup.WindowsSID = lDomainGroup.Sid.ToString();
                                lNewWindowsGroup.DisplayName = lDomainGroup.DisplayName;
                                lNewWindowsGroup.DomainName = lADDomain.Name;

                                lResultList.Add(lNewWindowsGroup);
                            }
                        }
                    }
                    lADDomain.Dispose();
                }
            }
            catch (Exception)
            {
                // Uses the same tag and text as GetAllWindowsUsers.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "GetWindowsUsers()", "Error while reading WindowsUsers");
                throw;
            }
            return lResultList;
        }

        /// <summary>
        /// This method checks if a certain UserName/UserSID is in any AD group.
        /// It returns the matching group names
        /// Dont use it to much so it won't be time consuming.
        /// </summary>
        /// <param name="aUserName"></param>
        /// <param name="aGroupNames"></param>
        public static List<string> CheckUserIsInGroup(string aUserName, List<string> aGroupNames)
        {
            // Holds the names from aGroupNames the user belongs to, in input order; a name listed
            // twice and matched appears twice.
            List<string> lResultGroups = new List<string>();

            // A null or empty list, or a machine outside a domain, returns the empty list without
            // any directory query.
            if (aGroupNames != null && aGroupNames.Any())
            {
                Domain lADDomain = null;

                // Try to get Domain Object.
                try
                {
                    lADDomain = Domain.GetComputerDomain();
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), "System not in Domain.");
                }

                if (lADDomain != null)
                {
                    try
                    {
                        // One context serves every group check in the loop.
                        using (PrincipalContext lDomainContext = new PrincipalContext(ContextType.Domain, lADDomain.Name))
                        {
                            if (aGroupNames != null)
                            {
                                // Blank and whitespace-only names are skipped instead of being
                                // looked up.
                                foreach (var lGroup in aGroupNames.Where(s => !string.IsNullOrWhiteSpace(s)))
                                {
                                    // The private overload looks up the user again for each group,
                                    // so each name costs two directory lookups plus a membership
                                    // check.
                                    if (CheckUserIsInGroup(aUserName, lGroup, lDomainContext))
                                    {
                                        lResultGroups.Add(lGroup);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, nameof(CheckUserIsInGroup) + "()", $"Error checking if CurrentUser: {aUserName}");

                        throw;
                    }
                    finally
                    {
                        // Runs on success and on failure alike, before the rethrown exception
                        // leaves the method.
                        lADDomain.Dispose();
                    }
                }
            }
            return lResultGroups;
        }
        /// <summary>
        /// Checks for a single group if user is member of it
        /// </summary>
        /// <param name="aUserName"></param>
        /// <param name="aGroupName"></param>
        /// <param name="aDirectoryContext"></param>
        /// <returns></returns>
        private static bool CheckUserIsInGroup(string aUserName, string aGroupName,
            PrincipalContext aDirectoryContext)
        {
            bool lResultUserIsGroupMember = false;

            try
            {
                // Resolves aUserName by any identity form FindByIdentity accepts, such as an
                // account name.
                UserPrincipal lCurrentUser = UserPrincipal.FindByIdentity(aDirectoryContext, aUserName);
                if (lCurrentUser != null)
                {
                    // A group that is not found leaves the result false without logging, while a
                    // missing user is logged as an error.
                    GroupPrincipal lThisGroup = GroupPrincipal.FindByIdentity(aDirectoryContext, aGroupName);
                    if (lThisGroup != null)
                    {
                        if (lCurrentUser.IsMemberOf(lThisGroup))
                        {
                            lResultUserIsGroupMember = true;
                        }
                    }
                }
                else
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, nameof(CheckUserIsInGroup) + "()", "User not found in AD: " + aUserName);
                }
            }
            catch (Exception)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, nameof(CheckUserIsInGroup) + "()", $"Error checking if CurrentUser: {aUserName} is in Group: {aGroupName}");

                throw;
            }

            return lResultUserIsGroupMember;
        }

        /// <summary>
        /// Checks the current Windows identity through its token with IsInRole, with no directory
        /// query; the name is usually given as "DOMAIN\Group".
        /// </summary>
        public static bool CheckUserIsInGroup(string aGroupName)
        {
            bool lResultUserIsGroupMember = false;

            if (!string.IsNullOrWhiteSpace(aGroupName))
            {
                try
                {
                    WindowsIdentity lCurrentUser = WindowsIdentity.GetCurrent();
                    WindowsPrincipal lUserPrinciple = new WindowsPrincipal(lCurrentUser);
                    lResultUserIsGroupMember = lUserPrinciple.IsInRole(aGroupName);
                }
                catch (Exception)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, nameof(CheckUserIsInGroup) + "()", "Error checking if CurrentUser is in Group: " + aGroupName);

                    throw;
                }
            }
            else
            {
                // A blank name is logged as an error and answered with false, not thrown.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, nameof(CheckUserIsInGroup) + "()", "Checking for CurrentUser in Group - GroupName Empty");

                return false;
            }

            return lResultUserIsGroupMember;
        }

        /// <summary>
        /// This method gets the current Domain User SID
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentUserSID()
        {
            WindowsIdentity l_CurrentUser = WindowsIdentity.GetCurrent();

            // UserPrincipal.Current looks up, through AccountManagement, the account the current
            // thread runs as.
            UserPrincipal lCurrentSessionUser = UserPrincipal.Current;

            return lCurrentSessionUser.Sid.ToString();
        }

        /// <summary>
        /// This method tries to get the user properties by his SID
        /// </summary>
        /// <param name="aUserSid"></param>
        /// <returns></returns>
        public static WindowsUser GetUserBySID(string aUserSid)
        {
            // Stays null on the domain path when no account has the SID.
            WindowsUser lResultUser = null;

            Domain lADDomain = null;
            try
            {
                lADDomain = Domain.GetComputerDomain();
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                // <-- this occurs if currentmachine is not on Domain
                // If current computer client is not joined to Domain then return local user only
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, nameof(WindowsUserTools), "System not in Domain.");
            }

            try
            {
                if (lADDomain != null)
                {
                    using (PrincipalContext lDomainContext = new PrincipalContext(ContextType.Domain, lADDomain.Name))
                    {
                        // IdentityType.Sid makes FindByIdentity read aUserSid as a SID string
                        // instead of guessing its form.
                        UserPrincipal l_User = UserPrincipal.FindByIdentity(lDomainContext, IdentityType.Sid, aUserSid);
                        if (l_User != null)
                        {
                            lResultUser = new WindowsUser();

                            lResultUser.AccountName = l_User.SamAccountName;
                            lResultUser.WindowsSID = l_User.Sid.ToString();
                            lResultUser.DisplayName = l_User.DisplayName;
                            lResultUser.DomainName = lADDomain.Name;
                        }
                    }

                    lADDomain.Dispose();
                }
                else
                {
                    // WQL string literals use backslash escapes. Backslashes are doubled before
                    // quotes are escaped, so "a'b" becomes "a\'b" and the added backslash is not
                    // doubled.
                    var lEscapedSid = aUserSid?.Replace("\\", "\\\\").Replace("'", "\\'");
                    using ManagementObjectSearcher lLocalUserSearcher = new ManagementObjectSearcher($"select * from Win32_UserAccount where SID = '{lEscapedSid}'");
                    using var lLocalUsers = lLocalUserSearcher.Get();

                    // Created before the loop, so when no local account matches, a WindowsUser
                    // with all properties null is returned; with several matches the last one
                    // wins.
                    lResultUser = new WindowsUser();

                    foreach (ManagementObject lUser in lLocalUsers)
                    {
                        lResultUser.AccountName = lUser["Name"].ToString();
                        lResultUser.WindowsSID = lUser["SID"].ToString();
                        // This path fills DisplayName from FullName, while GetAllWindowsUsers uses
                        // Caption.
                        lResultUser.DisplayName = lUser["FullName"].ToString();
                        lResultUser.DomainName = lUser["Domain"].ToString(); //Computer name is returned from Local system
                    }
                }
            }
            catch (Exception)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "GetUserBySID()", "Error while looking up WindowsUser by SID: " + aUserSid);

                throw;
            }

            return lResultUser;
        }
    }

    /// <summary>
    /// Carries both users and groups; all four properties are plain strings set by the lookups.
    /// </summary>
    public class WindowsUser
    {
        public string AccountName { get; set; }
        public string WindowsSID { get; set; }
        public string DisplayName { get; set; }
        public string DomainName { get; set; }

        /// <summary>
        /// Read-only alias of AccountName.
        /// </summary>
        public string UserName
        {
            get { return AccountName; }
        }
    }

}
