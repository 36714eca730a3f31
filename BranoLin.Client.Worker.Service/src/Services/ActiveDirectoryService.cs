/*
 * Manages user accounts in an Active Directory directory, using one entry for an active container
 * and an optional one for an inactive container, both opened with the credentials from a
 * provisioning configuration. Users are located by their mail attribute, with the value escaped
 * before it is placed in the search filter. Users can be listed, upserted, deleted, or moved
 * between the two containers. UpsertUser first looks in the active container, then tries to bring
 * the user back from the inactive one, and only creates a new user if both fail. Every operation
 * that touches the inactive container logs and skips when that container is not configured.
 * Dispose releases both directory entries.
 */
using System.DirectoryServices;
using System.Text;
using BranoLin.Client.Worker.Service.Domain;
using BranoLin.Client.Worker.Service.Helpers;
using BranoLin.Client.Worker.Service.Db.Entities;

namespace BranoLin.Client.Worker.Service.Services
{
    public class ActiveDirectoryService : IDisposable
    {
        private readonly Guid _configId;
        private readonly DirectoryEntry _activeEntry;
        /// <summary>
        /// Null when the configuration yields no inactive path; every inactive-container operation
        /// checks this first.
        /// </summary>
        private readonly DirectoryEntry? _inactiveEntry;
        private readonly ILogger _logger;

        public ActiveDirectoryService(AdProvisioningConfigurationEntity adProvisioningConfig, ILogger logger)
        {
            _configId = adProvisioningConfig.Id;
            (string activeLdapPath, string? inactiveLdapPath) =
                ActiveDirectoryEntryHelper.GetLdapPathsFromConfiguration(adProvisioningConfig);
            // The active and inactive entries share the same username and password from the
            // configuration's connection settings.
            _activeEntry = new DirectoryEntry(
                activeLdapPath,
                adProvisioningConfig.ConnectionSettings.Username,
                adProvisioningConfig.ConnectionSettings.Password
            );

            if (!string.IsNullOrEmpty(inactiveLdapPath))
            {
                _inactiveEntry = new DirectoryEntry(
                    inactiveLdapPath,
                    adProvisioningConfig.ConnectionSettings.Username,
                    adProvisioningConfig.ConnectionSettings.Password
                );
            }

            _logger = logger;
        }

        /// <summary>
        /// This is an iterator, so the missing-entry check and the search run only when the result
        /// is enumerated, and the searcher and results are disposed when enumeration ends.
        /// </summary>
        public IEnumerable<string> ListUsers(bool listFromInactiveEntry = false)
        {
            if (listFromInactiveEntry && _inactiveEntry == null)
            {
                _logger.LogInformation("Inactive OU entry is missing in configuration: {ConfigId}. Skip user listing from inactive OU.", _configId);
                yield break;
            }

            using DirectorySearcher searcher = new(listFromInactiveEntry ? _inactiveEntry : _activeEntry);
            // Only the mail attribute is loaded; a user without mail, or with a null first mail
            // value, is skipped and never yielded.
            searcher.Filter = "(objectClass=user)";
            searcher.PropertiesToLoad.Add("mail");
            using SearchResultCollection results = searcher.FindAll();
            foreach (SearchResult result in results)
            {
                if (result.Properties.Contains("mail"))
                {
                    // Only the first value of a multi-valued mail attribute is returned.
                    string? email = result.Properties["mail"][0]?.ToString();
                    if (email != null) yield return email;
                }
            }
        }

        public void DeleteUser(string email, bool deleteFromInactiveEntry = false)
        {
            if (deleteFromInactiveEntry && _inactiveEntry == null)
            {
                _logger.LogInformation("Inactive OU entry is missing in configuration: {ConfigId}. Skip user deletion from inactive OU.", _configId);
                return;
            }

            using DirectorySearcher searcher = new(deleteFromInactiveEntry ? _inactiveEntry : _activeEntry);
            // The first match is taken; if several users share the address, only one is deleted
            // per call.
            searcher.Filter = $"(mail={EscapeLdapFilterValue(email)})";
            var result = searcher.FindOne();
            if (result != null)
            {
                using (DirectoryEntry user = result.GetDirectoryEntry())
                {
                    // DeleteTree removes the user entry together with any child entries.
                    user.DeleteTree();
                    user.CommitChanges();
                    _logger.LogInformation("User with email: {Email} deleted successfully.", email);
                }
            }
            else
            {
                _logger.LogWarning("User with email: {Email} not found.", email);
            }
        }

        /// <summary>
        /// Always searches the active container, so a user found there is updated in place and no
        /// move is attempted.
        /// </summary>
        public void UpsertUser(AccountUserFieldDto account)
        {
            using DirectorySearcher searcher = new(_activeEntry);
            searcher.Filter = $"(mail={EscapeLdapFilterValue(account.Email)})";
            var result = searcher.FindOne();
            if (result != null)
            {
                using DirectoryEntry user = result.GetDirectoryEntry();
                UpdateUser(user, account);
                _logger.LogInformation("Updated user with email: {Email}", account.Email);
            }
            else
            {
                // A user moved back from the inactive container is not passed to UpdateUser, so it
                // keeps its existing attributes and password.
                bool moveExistingUserSucceeded = MoveUserToActiveOu(account.Email);
                if (!moveExistingUserSucceeded)
                {
                    // A new user's CN is the full email address.
                    using (DirectoryEntry newUser = _activeEntry.Children.Add($"CN={account.Email}", "user"))
                    {
                        UpdateUser(newUser, account);
                        _logger.LogInformation("Created user with email: {Email}", account.Email);
                    }
                }
            }
        }

        private void UpdateUser(DirectoryEntry user, AccountUserFieldDto account)
        {
            // The account name is the text before the first '@'; an address without '@' uses the
            // whole string.
            user.Properties["samaccountname"].Value = account.Email.Split('@')[0];
            user.Properties["userPrincipalName"].Value = account.Email;
            user.Properties["displayName"].Value = account.Name;
            // Missing first or last name values fall back to the literal "Guid".
            user.Properties["givenName"].Value = account.GetUserFieldValue(AccountFieldTypes.Firstname)??"Guid";
            user.Properties["sn"].Value = account.GetUserFieldValue(AccountFieldTypes.Lastname)??"Guid";
            user.Properties["mail"].Value = account.Email;
            user.Properties["userAccountControl"].Value = 512;
            // The first commit writes the entry, so SetPassword acts on an object that already
            // exists in the directory.
            user.CommitChanges();
            user.Invoke("SetPassword", new object[] { account.Password });
            user.CommitChanges();
            // The flags are re-read after the password commit and bit 0x2 is cleared; for example,
            // a stored value of 514 becomes 512, while 512 stays 512.
            int userAccountControl = (int)user.Properties["userAccountControl"].Value!;
            user.Properties["userAccountControl"].Value =
                userAccountControl & ~0x2;
            user.CommitChanges();
        }

        /// <summary>
        /// The search runs in the active container only, so a user already in the inactive
        /// container is logged as not found.
        /// </summary>
        public void MoveUserToInactiveOu(string email)
        {
            if (_inactiveEntry == null)
            {
                _logger.LogInformation("Inactive OU entry is missing in configuration: {ConfigId}. Skip user move to inactive OU.", _configId);
                return;
            }

            using DirectorySearcher searcher = new(_activeEntry);
            searcher.Filter = $"(mail={EscapeLdapFilterValue(email)})";
            SearchResult? result = searcher.FindOne();
            if (result != null)
            {
                using (DirectoryEntry user = result.GetDirectoryEntry())
                {
                    user.MoveTo(_inactiveEntry);
                    user.CommitChanges();
                    _logger.LogInformation("User with email '{Email}' moved to inactive OU successfully.", email);
                }
            }
            else
            {
                _logger.LogWarning("User with email '{Email}' not found.", email);
            }
        }

        /// <summary>
        /// Returns true only when a user was found in the inactive container and moved; a missing
        /// container or user returns false, and an exception from MoveTo propagates to the caller.
        /// </summary>
        public bool MoveUserToActiveOu(string email)
        {
            if (_inactiveEntry == null)
            {
                _logger.LogInformation("Inactive OU entry is missing in configuration: {ConfigId}. Skip user move to active OU.", _configId);
                return false;
            }

            using DirectorySearcher searcher = new(_inactiveEntry);
            searcher.Filter = $"(mail={EscapeLdapFilterValue(email)})";
            SearchResult? result = searcher.FindOne();
            if (result == null)
            {
                _logger.LogInformation("User with email '{Email}' not found in inactive OU.", email);
                return false;
            }
            DirectoryEntry user = result.GetDirectoryEntry();
            try
            {
                user.MoveTo(_activeEntry);
                user.CommitChanges();
                _logger.LogInformation("User with email '{Email}' moved to active OU successfully.", email);
                return true;
            }
            finally
            {
                // The finally block disposes the user entry on both success and exception.
                user?.Dispose();
            }
        }

        /// <summary>
        /// Only the two long-lived entries are disposed here; searchers and user entries are
        /// disposed within each call.
        /// </summary>
        public void Dispose()
        {
            _activeEntry.Dispose();
            _inactiveEntry?.Dispose();
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with backslash-hex codes so they
        /// match literally; "a*b" becomes "a\2ab". Null or empty input gives an empty string,
        /// producing the filter "(mail=)".
        /// </summary>
        private static string EscapeLdapFilterValue(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var escaped = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(character); break;
                }
            }

            return escaped.ToString();
        }
    }
}
