/*
 * Reads and writes custom password, expiration, settings and recovery attributes on Active
 * Directory computer objects, and extends the directory schema so that computer objects can hold
 * them. The read methods and the setters find the object through GetRootLdapConnection, which runs
 * a DirectorySearcher against the current domain. Each setter commits its change through the
 * entry's GetDirectoryEntry and then searches again to return the stored state. The schema methods
 * work over an LDAP connection on port 636: they add attributeSchema entries, refresh the schema
 * cache with ReloadSchema, and add the new names to the computer class's mayContain, so the
 * attribute must exist before the class can refer to it. ProcessRecordSelf then grants Principal
 * Self access to those attributes below an organizational unit, which works only once the
 * attributes are listed on the computer class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using Newtonsoft.Json;
namespace Tulpep.Boardgent.Utils
{
    public class ActiveDirectoryUtils
    {
        /// <summary>
        /// These static names are shared by every instance and stay empty until the caller assigns
        /// them. The schema and ACL methods use them as attribute common names, while the read and
        /// write methods use the names held in Constants.
        /// </summary>
        public static string AttributeBiosPwd = string.Empty;
        public static string AttributeBiosExp = string.Empty;
        public static string AttributeSettings = string.Empty;
        public static string AttributeWindowsPwd = string.Empty;
        public static string AttributeWindowsExp = string.Empty;
        public static string OUName = string.Empty;       
        /// <summary>
        /// Receives the error raised by SetBiosPasswordHistory and the messages from HasLdaps.
        /// </summary>
        private Logging _logging;
        public ActiveDirectoryUtils(Logging logging)
        {
            _logging = logging;
        }
        #region Data search      
        /// <summary>
        /// Returns null when no computer matched, and an object with every field null when the
        /// common name holds more than one value. Otherwise the first value of each loaded
        /// attribute is copied as a string, and a missing attribute gives null. With deletedObjs
        /// set, the search covers tombstoned objects; see GetRootLdapConnection.
        /// </summary>
        public Computer GetComputerInfo(string computerName, bool deletedObjs = false)
        {
            var pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName, deletedObjs: deletedObjs);
            if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
            {
                // This all-null object differs from the null return: a match was found, but its
                // name is ambiguous.
                if (pc.Properties[Constants.CommonNameName].Count > 1)
                    return new Computer()
                    {
                        ComputerName = null,
                        Password = null,
                        PasswordExpires = null,
                        Settings = null
                    };
                // Each field reads a separate attribute, so a computer can come back with a name
                // but a null password or expiration.
                return new Computer()
                {
                    ComputerName = pc.Properties[Constants.CommonNameName][0].ToString(),
                    Password = (pc.Properties[Constants.PasswordAttributeName].Count > 0 ? pc.Properties[Constants.PasswordAttributeName][0].ToString() : null),
                    PasswordExpires = (pc.Properties[Constants.TimestampAttributeName].Count > 0 ? pc.Properties[Constants.TimestampAttributeName][0].ToString() : null),
                    Settings = (pc.Properties[Constants.SettingsAttributeName].Count > 0 ? pc.Properties[Constants.SettingsAttributeName][0].ToString() : null)
                };
            }
            // Reached when the search found nothing or when the entry had no common name value.
            return null;
        }
        /// <summary>
        /// Searches for the computer object, not for a user object, and reads the user password and
        /// user timestamp attributes stored on it. It follows the same null and all-null rules as
        /// GetComputerInfo.
        /// </summary>
        public User GetUserInfo(string computerName, bool deletedObjs = false)
        {
            var pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName, deletedObjs: deletedObjs);
            if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
            {
                if (pc.Properties[Constants.CommonNameName].Count > 1)
                    return new User()
                    {
                        ComputerName = null,
                        Password = null,
                        PasswordExpires = null,
                    };
                return new User()
                {
                    ComputerName = pc.Properties[Constants.CommonNameName][0].ToString(),
                    Password = (pc.Properties[Constants.UserPasswordAttributeName].Count > 0 ? pc.Properties[Constants.UserPasswordAttributeName][0].ToString() : null),
                    PasswordExpires = (pc.Properties[Constants.UserTimestampAttributeName].Count > 0 ? pc.Properties[Constants.UserTimestampAttributeName][0].ToString() : null),
                };
            }
            return null;
        }
        /// <summary>
        /// One search fills both results, so the User and the Computer describe the same directory
        /// entry. This is the only reader that fills the BitLocker recovery GUID and password,
        /// which come from the RecoveryGuid and RecoveryPassword properties that
        /// GetRootLdapConnection loads.
        /// </summary>
        public Tuple<User, Computer> GetUserAndComputerInfo(string computerName, bool deletedObjs = false)
        {
            var pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName, deletedObjs: deletedObjs);
            if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
            {
                // When the name is ambiguous, both members of the tuple are all-null objects. The
                // tuple itself is null only when nothing matched.
                if (pc.Properties[Constants.CommonNameName].Count > 1)
                    return Tuple.Create(new User()
                    {
                        ComputerName = null,
                        Password = null,
                        PasswordExpires = null,
                    }, new Computer()
                    {
                        ComputerName = null,
                        Password = null,
                        PasswordExpires = null,
                        Settings = null,
                        BitlockerGuid = null,
                        BitlockerPassword = null
                    });
                // The user's name is the computer's common name, because both values come from the
                // same computer entry.
                User user = new User()
                {
                    ComputerName = pc.Properties[Constants.CommonNameName][0].ToString(),
                };
                user.Password = (pc.Properties[Constants.UserPasswordAttributeName].Count > 0 ? pc.Properties[Constants.UserPasswordAttributeName][0].ToString() : null);
                user.PasswordExpires = (pc.Properties[Constants.UserTimestampAttributeName].Count > 0 ? pc.Properties[Constants.UserTimestampAttributeName][0].ToString() : null);
                // The computer's fields are filled in the same way as in GetComputerInfo, plus the
                // two recovery fields.
                Computer computer = new Computer()
                {
                    ComputerName = pc.Properties[Constants.CommonNameName][0].ToString(),
                    Password = (pc.Properties[Constants.PasswordAttributeName].Count > 0 ? pc.Properties[Constants.PasswordAttributeName][0].ToString() : null),
                    PasswordExpires = (pc.Properties[Constants.TimestampAttributeName].Count > 0 ? pc.Properties[Constants.TimestampAttributeName][0].ToString() : null),
                    Settings = (pc.Properties[Constants.SettingsAttributeName].Count > 0 ? pc.Properties[Constants.SettingsAttributeName][0].ToString() : null),
                    BitlockerGuid = (pc.Properties[Constants.RecoveryGuid].Count > 0 ? pc.Properties[Constants.RecoveryGuid][0].ToString() : null),
                    BitlockerPassword = (pc.Properties[Constants.RecoveryPassword].Count > 0 ? pc.Properties[Constants.RecoveryPassword][0].ToString() : null),
                };
                return Tuple.Create(user, computer);
            }
            // A null tuple means that no matching computer with a common name was found.
            return null;
        }
        #endregion

        #region Data modification
        /// <summary>
        /// Finds the computer, stores expirationDate as an integer in the timestamp attribute,
        /// commits, and returns a fresh read through GetComputerInfo. Returns null when the
        /// computer is not found or has no common name.
        /// </summary>
        public Computer SetExpirationDate(string computerName, int expirationDate)
        {
            // The null-conditional call gives a null entry when the search misses. A using block
            // accepts null, so the entry is disposed only when it exists.
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName)?.GetDirectoryEntry())
            {
                if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
                {
                    // Assigning Value replaces whatever the attribute held before; the change
                    // reaches the directory only at CommitChanges.
                    pc.Properties[Constants.TimestampAttributeName].Value = expirationDate;
                    pc.CommitChanges();
                    // Reads the object again by name, so the result shows the stored values rather
                    // than the values that were just assigned.
                    return GetComputerInfo(computerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Works the same way as SetExpirationDate, but writes the user timestamp attribute and
        /// returns the result of GetUserInfo.
        /// </summary>
        public User SetUserExpirationDate(string computerName, int expirationDate)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName)?.GetDirectoryEntry())
            {
                if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
                {
                    pc.Properties[Constants.UserTimestampAttributeName].Value = expirationDate;
                    pc.CommitChanges();
                    return GetUserInfo(computerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Overwrites the settings attribute with the given string and returns the re-read
        /// computer. A null or missing entry gives null.
        /// </summary>
        public Computer SetSettings(string computerName, string settings)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName)?.GetDirectoryEntry())
            {
                if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
                {
                    pc.Properties[Constants.SettingsAttributeName].Value = settings;
                    pc.CommitChanges();
                    return GetComputerInfo(computerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Writes password, expiration and settings in one commit. Unlike the name-based setters,
        /// it checks only that the entry exists, not that it has a common name.
        /// </summary>
        public Computer SetPassword(Computer computer)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computer.ComputerName)?.GetDirectoryEntry())
            {
                // If the search misses, nothing is written and the method returns null.
                if (pc != null)
                {
                    pc.Properties[Constants.PasswordAttributeName].Value = computer.Password;
                    // PasswordExpires is a date string. DateTimeHelper.StringtoUnix converts it to
                    // a Unix time, which is stored as an int.
                    pc.Properties[Constants.TimestampAttributeName].Value = (int)DateTimeHelper.StringtoUnix(computer.PasswordExpires);
                    pc.Properties[Constants.SettingsAttributeName].Value = computer.Settings;
                    pc.CommitChanges();
                    return GetComputerInfo(computer.ComputerName);
                }
            }
            return null;
        }
        /// <summary>
        /// The user overload writes the user password and user timestamp on the same computer
        /// object in one commit, then returns the result of GetUserInfo.
        /// </summary>
        public User SetPassword(User user)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, user.ComputerName)?.GetDirectoryEntry())
            {
                if (pc != null)
                {
                    pc.Properties[Constants.UserPasswordAttributeName].Value = user.Password;
                    pc.Properties[Constants.UserTimestampAttributeName].Value = (int)DateTimeHelper.StringtoUnix(user.PasswordExpires);
                    pc.CommitChanges();
                    return GetUserInfo(user.ComputerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Changes only the password attribute; the expiration and settings already stored stay as
        /// they are.
        /// </summary>
        public Computer SetBiosPassword(Computer computer)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computer.ComputerName)?.GetDirectoryEntry())
            {
                if (pc != null)
                {
                    pc.Properties[Constants.PasswordAttributeName].Value = computer.Password;
                    pc.CommitChanges();
                    return GetComputerInfo(computer.ComputerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Writes the recovery GUID and recovery password together in one commit. The return value
        /// comes from GetComputerInfo, which does not fill the two recovery fields;
        /// GetUserAndComputerInfo reads them.
        /// </summary>
        public Computer SetBiclockerPassword(Computer computer)
        {
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computer.ComputerName)?.GetDirectoryEntry())
            {
                if (pc != null)
                {
                    pc.Properties[Constants.RecoveryGuid].Value = computer.BitlockerGuid;
                    pc.Properties[Constants.RecoveryPassword].Value = computer.BitlockerPassword;
                    pc.CommitChanges();
                    return GetComputerInfo(computer.ComputerName);
                }
            }
            return null;
        }
        /// <summary>
        /// Stores the whole list as one JSON string in a single attribute. The attribute named by
        /// the caller wins, and the name from Constants is used only when attributeName is null or
        /// empty.
        /// </summary>
        public Computer SetBiosPasswordHistory(string computerName, string attributeName, List<string> passwords)
        {
            // Fails early, with a logged error and a null result, only when neither the argument
            // nor the configured constant names an attribute.
            if (string.IsNullOrEmpty(attributeName) && string.IsNullOrEmpty(Constants.BiosPasswordHistoryAttributeName))
            {
                _logging.Error("No attribute configured to save BIOS password history");
                return null;
            }
            using (DirectoryEntry pc = GetRootLdapConnection(Enums.SearchType.Computer, computerName)?.GetDirectoryEntry())
            {
                if (pc != null && pc.Properties[Constants.CommonNameName].Count > 0)
                {
                    // For example, the list ["a","b"] is stored as the text ["a","b"] in JSON
                    // form. The new text replaces any earlier history value.
                    pc.Properties[string.IsNullOrEmpty(attributeName) ? Constants.BiosPasswordHistoryAttributeName : attributeName].Value = JsonConvert.SerializeObject(passwords);
                    pc.CommitChanges();
                    return GetComputerInfo(computerName);
                }
            }
            return null;
        }
        #endregion

        #region Schema modification operations
        /// <summary>
        /// Reads the rootDSE of the server that conn reaches and returns the distinguished name of
        /// the schema naming context. The schema methods place new attributeSchema entries under
        /// this name, and they find the computer class there.
        /// </summary>
        public string GetSchemaName(LdapConnection conn)
        {
            var attributes = new string[] { "rootDomainNamingContext", "configurationNamingContext", "schemaNamingContext", "dnsHostName" };
            SearchRequest searchRequest = new SearchRequest();
            searchRequest.Attributes.AddRange(attributes);
            // A base-scope search with no distinguished name reads the rootDSE entry, which is
            // where the naming-context attributes are published.
            searchRequest.Scope = System.DirectoryServices.Protocols.SearchScope.Base;
            // With this control in StandardString form, the naming-context value comes back as
            // segments joined by semicolons, with the plain distinguished name after the first
            // segment.
            ExtendedDNControl extendedDNControl = new ExtendedDNControl(ExtendedDNFlag.StandardString);
            searchRequest.Controls.Add(extendedDNControl);
            SearchResponse searchResponse = (SearchResponse)conn.SendRequest(searchRequest);
            // For example, "<GUID=...>;CN=Schema,CN=Configuration,DC=corp,DC=local" yields
            // "CN=Schema,CN=Configuration,DC=corp,DC=local". The code reads only the first entry
            // and its first value.
            return (searchResponse.Entries[0].Attributes["schemaNamingContext"].GetValues(typeof(string))[0] as string).Split(';')[1];
        }
        /// <summary>
        /// Creates the settings attribute in the schema, and only if it is new, adds it to the
        /// computer class. The number argument becomes part of the attributeId, so different
        /// numbers give different identifiers.
        /// </summary>
        public void ProcessRecordAddSettings(int number)
        {
            using (LdapConnection conn = GetLdapConnection())
            {
                // Refreshes the schema cache before any lookup, so the rest of the method works
                // against the current schema.
                ReloadSchema(conn);
                string schema = GetSchemaName(conn);

                bool settingsExists = false;
                AddRequest recordSettings = new AddRequest();
                // The attribute's common name and both display names all come from the static
                // AttributeSettings field, so that field must be set first.
                recordSettings.DistinguishedName = $"cn={AttributeSettings},{schema}";
                recordSettings.Attributes.Add(new DirectoryAttribute("ldapDisplayName", AttributeSettings));
                recordSettings.Attributes.Add(new DirectoryAttribute("adminDisplayName", AttributeSettings));
                recordSettings.Attributes.Add(new DirectoryAttribute("objectClass", "attributeSchema"));
                // For example, number 7 produces an identifier ending in ".7.6.3". The trailing
                // 6.1 to 6.5 values tell apart the five attributes that these methods create.
                recordSettings.Attributes.Add(new DirectoryAttribute("attributeId", $"1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.{number}.6.3"));
                recordSettings.Attributes.Add(new DirectoryAttribute("attributeSyntax", "2.5.5.5"));
                recordSettings.Attributes.Add(new DirectoryAttribute("omSyntax", "19"));
                recordSettings.Attributes.Add(new DirectoryAttribute("isSingleValued", "TRUE"));
                recordSettings.Attributes.Add(new DirectoryAttribute("systemOnly", "FALSE"));
                recordSettings.Attributes.Add(new DirectoryAttribute("isMemberOfPartialAttributeSet", "FALSE"));
                recordSettings.Attributes.Add(new DirectoryAttribute("searchFlags", "0"));
                recordSettings.Attributes.Add(new DirectoryAttribute("showInAdvancedViewOnly", "FALSE"));
                // An entry that already exists is treated as done, and its class link is left
                // untouched. Any other directory error propagates to the caller.
                try
                {
                    conn.SendRequest(recordSettings);
                }
                catch (DirectoryOperationException ex)
                {
                    if (ex.Response.ResultCode == ResultCode.EntryAlreadyExists)
                    {
                        settingsExists = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                // The class is updated only after a fresh add, which makes a repeat call a no-op
                // for the class.
                if (!settingsExists)
                {
                    // The new attribute must be in the schema cache before mayContain can refer to
                    // it. Without this refresh, the modify can fail because the attribute is not
                    // yet known.
                    ReloadSchema(conn);
                    ModifyRequest modifyComputerClass = new ModifyRequest();
                    modifyComputerClass.DistinguishedName = $"cn=computer,{schema}";
                    DirectoryAttributeModification mayContainModification = new DirectoryAttributeModification();
                    mayContainModification.Name = "mayContain";
                    mayContainModification.Operation = DirectoryAttributeOperation.Add;
                    // mayContain makes the attribute optional on computer objects, so existing
                    // computers stay valid without a value.
                    mayContainModification.Add(AttributeSettings);
                    modifyComputerClass.Modifications.Add(mayContainModification);
                    try
                    {
                        conn.SendRequest(modifyComputerClass);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // An already-present value is ignored here as well, which lets the method
                        // be run again.
                        if (ex.Response.ResultCode != ResultCode.EntryAlreadyExists)
                        {
                            throw;
                        }
                    }
                    // A final refresh makes the changed computer class visible to later
                    // operations, such as the lookup in ProcessRecordSelf.
                    ReloadSchema(conn);
                }
            }
        }
        /// <summary>
        /// Creates the BIOS expiration and BIOS password attributes, then adds to the computer
        /// class only those that were newly created. The expiration attribute uses a different
        /// syntax pair from the password attribute.
        /// </summary>
        public void ProcessRecordAddBios(int number)
        {
            using (LdapConnection conn = GetLdapConnection())
            {
                string schema = GetSchemaName(conn);
                // These two flags record separately which adds hit an existing entry, so a partial
                // earlier run is completed rather than repeated.
                bool expirationExists = false, passwordExists = false;
                AddRequest exRecord = new AddRequest();
                exRecord.DistinguishedName = $"cn={AttributeBiosExp},{schema}";
                exRecord.Attributes.Add(new DirectoryAttribute("ldapDisplayName", AttributeBiosExp));
                exRecord.Attributes.Add(new DirectoryAttribute("adminDisplayName", AttributeBiosExp));
                exRecord.Attributes.Add(new DirectoryAttribute("objectClass", "attributeSchema"));
                exRecord.Attributes.Add(new DirectoryAttribute("attributeId", $"1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.{number}.6.1"));
                exRecord.Attributes.Add(new DirectoryAttribute("attributeSyntax", "2.5.5.16"));
                exRecord.Attributes.Add(new DirectoryAttribute("omSyntax", "65"));
                exRecord.Attributes.Add(new DirectoryAttribute("isSingleValued", "TRUE"));
                exRecord.Attributes.Add(new DirectoryAttribute("systemOnly", "FALSE"));
                exRecord.Attributes.Add(new DirectoryAttribute("isMemberOfPartialAttributeSet", "FALSE"));
                exRecord.Attributes.Add(new DirectoryAttribute("searchFlags", "0"));
                exRecord.Attributes.Add(new DirectoryAttribute("showInAdvancedViewOnly", "FALSE"));
                try
                {
                    conn.SendRequest(exRecord);
                }
                catch (DirectoryOperationException ex)
                {
                    if (ex.Response.ResultCode == ResultCode.EntryAlreadyExists)
                    {
                        expirationExists = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                // The password attribute is built with the same fields as the settings attribute,
                // with suffix 6.2.
                AddRequest pwdRecord = new AddRequest();
                pwdRecord.DistinguishedName = $"cn={AttributeBiosPwd},{schema}";
                pwdRecord.Attributes.Add(new DirectoryAttribute("ldapDisplayName", AttributeBiosPwd));
                pwdRecord.Attributes.Add(new DirectoryAttribute("adminDisplayName", AttributeBiosPwd));
                pwdRecord.Attributes.Add(new DirectoryAttribute("objectClass", "attributeSchema"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("attributeId", $"1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.{number}.6.2"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("attributeSyntax", "2.5.5.5"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("omSyntax", "19"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("isSingleValued", "TRUE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("systemOnly", "FALSE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("isMemberOfPartialAttributeSet", "FALSE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("searchFlags", "0"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("showInAdvancedViewOnly", "FALSE"));
                try
                {
                    conn.SendRequest(pwdRecord);
                }
                catch (DirectoryOperationException ex)
                {
                    if (ex.Response.ResultCode == ResultCode.EntryAlreadyExists)
                    {
                        passwordExists = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                // The class is modified only if at least one attribute is new. If both already
                // exist, neither the schema cache nor the class is touched.
                if (!expirationExists || !passwordExists)
                {
                    ReloadSchema(conn);
                    ModifyRequest modifyComputerClass = new ModifyRequest();
                    modifyComputerClass.DistinguishedName = $"cn=computer,{schema}";
                    DirectoryAttributeModification mayContainModification = new DirectoryAttributeModification();
                    mayContainModification.Name = "mayContain";
                    mayContainModification.Operation = DirectoryAttributeOperation.Add;
                    // Only the new names are added to mayContain. If a name were already listed,
                    // the add would fail on that value.
                    if (!expirationExists)
                    {
                        mayContainModification.Add(AttributeBiosExp);
                    }
                    if (!passwordExists)
                    {
                        mayContainModification.Add(AttributeBiosPwd);
                    }
                    modifyComputerClass.Modifications.Add(mayContainModification);
                    // Unlike the settings method, a failure here is not caught and passes to the
                    // caller.
                    conn.SendRequest(modifyComputerClass);
                    ReloadSchema(conn);
                }
            }
        }
        /// <summary>
        /// This method follows the same steps as ProcessRecordAddBios for the Windows password
        /// attribute (suffix 6.4) and the Windows expiration attribute (suffix 6.5). It adds the
        /// password attribute first.
        /// </summary>
        public void ProcessRecordAddWindows(int number)
        {
            using (LdapConnection conn = GetLdapConnection())
            {
                string schema = GetSchemaName(conn);
                bool passwordExists = false, expirationExists = false;
                AddRequest pwdRecord = new AddRequest();
                pwdRecord.DistinguishedName = $"cn={AttributeWindowsPwd},{schema}";
                pwdRecord.Attributes.Add(new DirectoryAttribute("ldapDisplayName", AttributeWindowsPwd));
                pwdRecord.Attributes.Add(new DirectoryAttribute("adminDisplayName", AttributeWindowsPwd));
                pwdRecord.Attributes.Add(new DirectoryAttribute("objectClass", "attributeSchema"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("attributeId", $"1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.{number}.6.4"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("attributeSyntax", "2.5.5.5"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("omSyntax", "19"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("isSingleValued", "TRUE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("systemOnly", "FALSE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("isMemberOfPartialAttributeSet", "FALSE"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("searchFlags", "0"));
                pwdRecord.Attributes.Add(new DirectoryAttribute("showInAdvancedViewOnly", "FALSE"));
                try
                {
                    conn.SendRequest(pwdRecord);
                }
                catch (DirectoryOperationException ex)
                {
                    if (ex.Response.ResultCode == ResultCode.EntryAlreadyExists)
                    {
                        passwordExists = true;
                    }
                    else
                    {
                        throw;
                    }
                }

                // The expiration attribute uses the same syntax pair as the BIOS expiration
                // attribute.
                AddRequest exRecord = new AddRequest();
                exRecord.DistinguishedName = $"cn={AttributeWindowsExp},{schema}";
                exRecord.Attributes.Add(new DirectoryAttribute("ldapDisplayName", AttributeWindowsExp));
                exRecord.Attributes.Add(new DirectoryAttribute("adminDisplayName", AttributeWindowsExp));
                exRecord.Attributes.Add(new DirectoryAttribute("objectClass", "attributeSchema"));
                exRecord.Attributes.Add(new DirectoryAttribute("attributeId", $"1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.{number}.6.5"));
                exRecord.Attributes.Add(new DirectoryAttribute("attributeSyntax", "2.5.5.16"));
                exRecord.Attributes.Add(new DirectoryAttribute("omSyntax", "65"));
                exRecord.Attributes.Add(new DirectoryAttribute("isSingleValued", "TRUE"));
                exRecord.Attributes.Add(new DirectoryAttribute("systemOnly", "FALSE"));
                exRecord.Attributes.Add(new DirectoryAttribute("isMemberOfPartialAttributeSet", "FALSE"));
                exRecord.Attributes.Add(new DirectoryAttribute("searchFlags", "0"));
                exRecord.Attributes.Add(new DirectoryAttribute("showInAdvancedViewOnly", "FALSE"));
                try
                {
                    conn.SendRequest(exRecord);
                }
                catch (DirectoryOperationException ex)
                {
                    if (ex.Response.ResultCode == ResultCode.EntryAlreadyExists)
                    {
                        expirationExists = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                // Either new attribute is enough to trigger one modify that lists just the new
                // names.
                if (!passwordExists || !expirationExists)
                {
                    ReloadSchema(conn);
                    ModifyRequest modifyComputerClass = new ModifyRequest();
                    modifyComputerClass.DistinguishedName = $"cn=computer,{schema}";
                    DirectoryAttributeModification mayContainModification = new DirectoryAttributeModification();
                    mayContainModification.Name = "mayContain";
                    mayContainModification.Operation = DirectoryAttributeOperation.Add;
                    if (!passwordExists)
                    {
                        mayContainModification.Add(AttributeWindowsPwd);
                    }
                    if (!expirationExists)
                    {
                        mayContainModification.Add(AttributeWindowsExp);
                    }
                    modifyComputerClass.Modifications.Add(mayContainModification);
                    conn.SendRequest(modifyComputerClass);
                    ReloadSchema(conn);
                }
            }
        }
        /// <summary>
        /// Grants Principal Self read and write on each custom attribute of computer objects
        /// below the unit named in OUName; attributes not found on the computer class are skipped
        /// silently.
        /// </summary>
        public void ProcessRecordSelf()
        {
            // The access rules are written through the DirectoryEntry of the organizational unit,
            // and conn is opened and disposed around that work.
            using (LdapConnection conn = GetLdapConnection())
            {
                // Searches for the OU by its ou value, using the Group search type. A miss leaves
                // unit null and leads to the exception at the end of the method.
                using (DirectoryEntry unit = GetRootLdapConnection(Enums.SearchType.Group, OUName)?.GetDirectoryEntry())
                {
                    if (unit != null)
                    {
                        // S-1-5-10 is the well-known SID for Principal Self, the object that the
                        // access check is made against.
                        var principalSelf = new SecurityIdentifier("S-1-5-10");
                        // The schema is read from the forest of the machine's DNS domain, which is
                        // not necessarily the server that conn targets.
                        DirectoryContext context = new DirectoryContext(DirectoryContextType.Forest, IPGlobalProperties.GetIPGlobalProperties().DomainName);
                        Guid? aclid_AttBiosExp = null, aclid_AttBiosPwd = null, aclid_AttSettings = null, aclid_AttWinPwd = null, aclid_AttWinExp = null, aclid_computer = null;
                        using (var schema = ActiveDirectorySchema.GetSchema(context))
                        {
                            var computerClass = schema.FindClass("computer");
                            aclid_computer = computerClass?.SchemaGuid;
                            if (aclid_computer != null)
                            {
                                // GetAllProperties returns both mandatory and optional attributes.
                                // An attribute added only to mayContain is therefore found here,
                                // but only after the class change from the ProcessRecordAdd
                                // methods.
                                var aclProperties = computerClass.GetAllProperties().Cast<ActiveDirectorySchemaProperty>().OrderBy(x => x.Name).ToList();
                                aclid_AttBiosExp = aclProperties.FirstOrDefault(x => x.CommonName.Equals(AttributeBiosExp))?.SchemaGuid;
                                aclid_AttBiosPwd = aclProperties.FirstOrDefault(x => x.CommonName.Equals(AttributeBiosPwd))?.SchemaGuid;
                                aclid_AttSettings = aclProperties.FirstOrDefault(x => x.CommonName.Equals(AttributeSettings))?.SchemaGuid;
                                aclid_AttWinPwd = aclProperties.FirstOrDefault(x => x.CommonName.Equals(AttributeWindowsPwd))?.SchemaGuid;
                                aclid_AttWinExp = aclProperties.FirstOrDefault(x => x.CommonName.Equals(AttributeWindowsExp))?.SchemaGuid;
                            }
                        }
                        // If the computer class is not found, no rule is added and nothing is
                        // committed, yet the method still returns normally.
                        if (aclid_computer != null)
                        {
                            if (aclid_AttBiosExp != null)
                            {
                                // Each rule grants read and write of one attribute. Inheritance is
                                // set to All, and the rule applies only to descendant objects of
                                // the computer class, so each computer may use the attribute on
                                // its own object.
                                var rule = new ActiveDirectoryAccessRule(principalSelf, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow, aclid_AttBiosExp.Value, ActiveDirectorySecurityInheritance.All, aclid_computer.Value);
                                unit.ObjectSecurity.AddAccessRule(rule);
                            }
                            if (aclid_AttBiosPwd != null)
                            {
                                var rule = new ActiveDirectoryAccessRule(principalSelf, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow, aclid_AttBiosPwd.Value, ActiveDirectorySecurityInheritance.All, aclid_computer.Value);
                                unit.ObjectSecurity.AddAccessRule(rule);
                            }
                            if (aclid_AttSettings != null)
                            {
                                var rule = new ActiveDirectoryAccessRule(principalSelf, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow, aclid_AttSettings.Value, ActiveDirectorySecurityInheritance.All, aclid_computer.Value);
                                unit.ObjectSecurity.AddAccessRule(rule);
                            }
                            if (aclid_AttWinPwd != null)
                            {
                                var rule = new ActiveDirectoryAccessRule(principalSelf, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow, aclid_AttWinPwd.Value, ActiveDirectorySecurityInheritance.All, aclid_computer.Value);
                                unit.ObjectSecurity.AddAccessRule(rule);
                            }
                            if (aclid_AttWinExp != null)
                            {
                                var rule = new ActiveDirectoryAccessRule(principalSelf, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow, aclid_AttWinExp.Value, ActiveDirectorySecurityInheritance.All, aclid_computer.Value);
                                unit.ObjectSecurity.AddAccessRule(rule);
                            }
                            // A single commit writes every rule added above to the OU's security
                            // descriptor.
                            unit.CommitChanges();
                        }
                        return;
                    }
                    // Thrown only when the OU search found nothing.
                    throw new Exception("OU invalida, no encontrada");
                }
            }
        }
        #endregion

        #region LDAP connection
        /// <summary>
        /// Reports whether a bind to the domain on port 636, the LDAPS port, succeeds. Any
        /// exception, whether from resolution, TLS or credentials, gives false.
        /// </summary>
        public bool HasLdaps()
        {
            try
            {
                // The connection is used only for the test bind and is disposed straight away.
                using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(IPGlobalProperties.GetIPGlobalProperties().DomainName, 636)))
                {
                    connection.Bind();
                }
                _logging.Info("Successful connection with ldap secure");
                return true;
            }
            catch
            {
                // The exception itself is not logged, only the fact that the connection failed.
                _logging.Info("Can't connect with ldap secure");
                return false;
            }
        }
        /// <summary>
        /// Returns the first entry that matches, or null. The search root is ADPath when one is
        /// given, otherwise the machine's DNS domain. The search type chooses the filter; a type
        /// not listed in the switch leaves the filter empty.
        /// </summary>
        public SearchResult GetRootLdapConnection(Enums.SearchType search, string objectName, string ADPath = null, bool deletedObjs = false)
        {
            DirectoryEntry myADSearchRoot;
            string myADRootPath = ADPath ?? IPGlobalProperties.GetIPGlobalProperties().DomainName; //Dominio actual.
            // Live searches use secure authentication with sealing. Searches for deleted objects
            // use fast bind instead, together with the tombstone search below.
            myADSearchRoot = new DirectoryEntry
            {
                AuthenticationType = AuthenticationTypes.Secure | (deletedObjs ? AuthenticationTypes.FastBind : AuthenticationTypes.Sealing),
                Path = $"LDAP://{myADRootPath}"
            };
            // An empty domain name, such as on a machine outside a domain, skips the search and
            // returns null.
            if (!string.IsNullOrEmpty(myADRootPath))
            {
                string filter = string.Empty;
                // The name is escaped so that characters such as * or ( match literally instead of
                // changing the filter.
                string safeName = EscapeLdapFilterValue(objectName);
                switch (search)
                {
                    case Enums.SearchType.Group:
                        {
                            filter = string.Format("(&(objectCategory=organizationalUnit)(ou={0}))", safeName);
                            break;
                        }
                    case Enums.SearchType.Computer:
                        {
                            if (deletedObjs)
                            {
                                // Deleted computers are matched by sAMAccountName, which ends in
                                // $. For example, "PC01" becomes the filter (&(isDeleted =
                                // TRUE)(samaccountname =PC01$)).
                                filter = string.Format("(&(isDeleted = TRUE)(samaccountname ={0}$))", safeName);
                            }
                            else
                            {
                                filter = string.Format("(&(objectCategory=computer)(name={0}))", safeName);
                            }
                            break;
                        }
                    case Enums.SearchType.ClassName:
                        {
                            filter = string.Format("(&(objectCategory=classSchema)(cn={0}))", safeName);
                            break;
                        }
                    case Enums.SearchType.AttributeName:
                        {
                            filter = string.Format("(&(objectCategory=attributeSchema)(cn={0}))", safeName);
                            break;
                        }
                }
                var searcher = new DirectorySearcher(myADSearchRoot, filter);
                // Only these properties are loaded, so callers reading other attributes from the
                // result get empty collections.
                searcher.PropertiesToLoad.Add(Constants.CommonNameName);
                searcher.PropertiesToLoad.Add(Constants.PasswordAttributeName);
                searcher.PropertiesToLoad.Add(Constants.TimestampAttributeName);
                searcher.PropertiesToLoad.Add(Constants.SettingsAttributeName);
                searcher.PropertiesToLoad.Add(Constants.UserPasswordAttributeName);
                searcher.PropertiesToLoad.Add(Constants.UserTimestampAttributeName);
                searcher.PropertiesToLoad.Add(Constants.RecoveryGuid);
                searcher.PropertiesToLoad.Add(Constants.RecoveryPassword);
                // Tombstone lets the search return deleted objects, which is what the isDeleted
                // filter needs.
                if (deletedObjs)
                    searcher.Tombstone = true;
                // The root entry and the searcher are disposed after FindOne. The returned
                // SearchResult keeps its loaded properties, and callers open their own entry with
                // GetDirectoryEntry.
                using (myADSearchRoot)
                using (searcher)
                    return searcher.FindOne();
            }
            return null;
        }
        /// <summary>
        /// Escapes the special characters of LDAP filter values as a backslash followed by two hex
        /// digits. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // The backslash is replaced first, so the backslashes added by the later replacements
            // are not escaped a second time. For example, a*b(c) becomes a\2ab\28c\29.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
        /// <summary>
        /// Lists every computer in the domain except those whose operatingSystem is missing or
        /// contains "server". Returns null when the domain name is empty or the search throws.
        /// </summary>
        public List<SearchResult> GetAllClientComputers()
        {
            string myADRootPath = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrEmpty(myADRootPath))
            {
                List<SearchResult> results = new List<SearchResult>();
                // No PropertiesToLoad are set, so the search loads all attributes, including
                // operatingSystem.
                var searcher = new DirectorySearcher(new DirectoryEntry { AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Sealing, Path = $"LDAP://{myADRootPath}" }, "(objectClass=computer)");
                SearchResultCollection srd = null;
                try
                {
                    // Any search failure is swallowed and reported only as a null result.
                    srd = searcher.FindAll();
                }
                catch
                {
                    return null;
                }
                using (searcher.SearchRoot)
                using (searcher)
                using (srd)
                foreach (SearchResult result in srd)
                {
                    // The test is case-insensitive through ToLower, so both "Windows Server 2019"
                    // and "server" exclude an entry. Entries without an operatingSystem value are
                    // excluded too.
                    if (result.Properties["operatingsystem"].Count == 0 || result.Properties["operatingsystem"][0].ToString().ToLower().Contains("server"))
                    {
                        continue;
                    }
                    results.Add(result);
                }
                return results;
            }
            return null;
        }
        /// <summary>
        /// Returns a new, unbound connection to the domain on port 636. The caller owns it and
        /// disposes it; here the schema methods wrap it in using.
        /// </summary>
        public LdapConnection GetLdapConnection()
        {
            return new LdapConnection(new LdapDirectoryIdentifier(IPGlobalProperties.GetIPGlobalProperties().DomainName, 636));
        }
        /// <summary>
        /// Asks the server to refresh its schema cache, so that schema objects just added can be
        /// used in the following requests on the same connection.
        /// </summary>
        public void ReloadSchema(LdapConnection conn)
        {
            ModifyRequest request = new ModifyRequest();
            // A modify request with no distinguished name targets the rootDSE, where
            // schemaUpdateNow set to 1 triggers the refresh.
            DirectoryAttributeModification modification = new DirectoryAttributeModification() { Name = "SchemaUpdateNow", Operation = DirectoryAttributeOperation.Add };
            modification.Add("1");
            request.Modifications.Add(modification);
            conn.SendRequest(request);
        }
        #endregion

        #region Utilities      
        /// <summary>
        /// Compares a locally stored timestamp string with a directory timestamp, to the second. An
        /// empty local value is always treated as valid.
        /// </summary>
        public bool IsADInformationValid(string localTimestamp, DateTime timestamp)
        {
            // No local timestamp yet, so there is nothing to contradict the directory value.
            if (string.IsNullOrEmpty(localTimestamp))
                return true;
            var localTimestampDate = DateTimeHelper.StringtoDateTime(localTimestamp);
            // Formatting the server time to seconds and parsing it back drops the fractions. For
            // example, 10:00:00.7 compares equal to a local "2024-01-01 10:00:00", while 10:00:01
            // does not.
            var serverTimestampDate = DateTimeHelper.StringtoDateTime(timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            return localTimestampDate.CompareTo(serverTimestampDate) == 0;
        }
        #endregion
    }
}
