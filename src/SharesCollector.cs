/*
 * Decorates a ResultObject by adding a "SharedFolders" table that describes the shares on the
 * local machine. getSharedFolders asks WMI for each share's security descriptor and turns its DACL
 * into two lists: the named users, and the users whose masks reach write level. It also looks up
 * the share's folder path and reads that folder's file-system access rules. appendAdminShares then
 * adds names ending in "$" that are not yet present, with empty permission columns. Any exception
 * escaping these steps, including a duplicate key, drops the whole table while keeping the wrapped
 * DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SysVulnCheck
{
    class SharesCollector : ResultObjectDecor
    {
        public SharesCollector(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
        {

        }

        public override DataSet getResultDataSet()
        {
            DataSet ds = base.getResultDataSet();

            printLog();

            try
            {
                DataTable shares = getSharedFolders();
                appendAdminShares(shares);
                ds.Tables.Add(shares);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: SharesCollector: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            return ds;
        }

        DataTable getSharedFolders()
        {
            DataTable tab = new DataTable("SharedFolders");
            tab.Columns.Add("share_name", typeof(string));
            tab.Columns.Add("abs_path", typeof(string));
            tab.Columns.Add("acl", typeof(string));
            tab.Columns.Add("Users", typeof(string));
            tab.Columns.Add("Write_Permissions", typeof(string));

            // The key (share_name, abs_path) lets appendAdminShares skip shares already listed;
            // adding the same pair twice throws ConstraintException.
            tab.PrimaryKey = new DataColumn[] {
                tab.Columns["share_name"],
                tab.Columns["abs_path"]
            };

            string computerName = System.Environment.MachineName;

            ConnectionOptions conOptions = new ConnectionOptions();
            conOptions.Impersonation = ImpersonationLevel.Impersonate;
            conOptions.Authentication = AuthenticationLevel.Packet;
            ManagementScope manScope = new ManagementScope(@"\\" + computerName + @"\root\cimv2", conOptions);
            manScope.Connect();

            // Without a connection the table is returned with no rows, and appendAdminShares still
            // runs on it.
            if (!manScope.IsConnected) return tab;

            ManagementObjectSearcher srch =
                new ManagementObjectSearcher(manScope.Path.ToString(), "SELECT * FROM Win32_LogicalShareSecuritySetting");

            foreach (ManagementObject queryObj in srch.Get())
            {
                var invocationOptions = new InvokeMethodOptions();
                var securityDescriptor = queryObj.InvokeMethod("GetSecurityDescriptor", null, invocationOptions);
                var sd = (ManagementBaseObject)securityDescriptor["Descriptor"];
                // With no descriptor or a null DACL the share's row keeps empty user lists.
                var dacl = (sd?["DACL"] as ManagementBaseObject[]) ?? new ManagementBaseObject[0];
                var shareName = queryObj["Name"] as string;
                string folderPath = string.Empty;
                string caption = string.Empty;

                // read permissions
                string allowedUsers = "";

                // write permissions
                string allowedWriteUsers = "";

                // folder permissions
                string aceList = "";

                List<string> addedUsers = new List<string>();

                // The share name is escaped into the quoted WQL literal. If several Win32_Share
                // rows match, the last Path read wins, and if none match, folderPath stays empty.
                ManagementObjectSearcher pathSearcher =
                                    new ManagementObjectSearcher("SELECT Path FROM Win32_share WHERE Name = " +
                                    "'" + escapeWql(shareName) + "'");

                // get absolute path
                foreach (ManagementBaseObject objRes in pathSearcher.Get())
                {
                    folderPath = (String)objRes["Path"];
                }

                caption = queryObj["Name"] as string;

                foreach (var ace in dacl)
                {
                    var trustee = ace["Trustee"] as ManagementBaseObject;
                    string name = string.Empty;

                    // A missing AccessMask or AceType turns into int.Parse(""), whose
                    // FormatException escapes to getResultDataSet and drops the table.
                    int accessMask = int.Parse(ace["AccessMask"]?.ToString() ?? "");

                    int aceType = int.Parse(ace["AceType"]?.ToString() ?? "");

                    try
                    {
                        // Only the trustee's bare name is translated; a name that cannot be
                        // resolved is logged and skips this ACE entirely.
                        NTAccount ntaccount = new NTAccount(trustee["Name"] as string);
                        SecurityIdentifier sid = (SecurityIdentifier)ntaccount.Translate(typeof(SecurityIdentifier));

                        // S-1-1-0 is the well-known Everyone SID, so that trustee is shown under
                        // that name however it is spelled.
                        if (sid.ToString() == "S-1-1-0")
                        {
                            name = "Everyone";
                        }
                        else
                        {
                            // Other trustees appear as domain, backslash, name, e.g.
                            // "BUILTIN\Administrators".
                            name = (trustee["Domain"] as string) + "\\" + (trustee["Name"]?.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("ERROR: SharesCollector: permissions: NTAccount: " + (trustee["Name"]?.ToString()) + ": " + e.GetType().Name + ": " + e.Message);
                        continue;
                    }

                    // allow ACE
                    if (aceType == 0)
                    {
                        // Type 0 marks an allow entry, and every other type is listed with a
                        // "(denied)" suffix. Each name is followed by ", ", so a non-empty list
                        // ends with a trailing separator.
                        allowedUsers = allowedUsers + name + ", ";

                        // write permissions
                        if ((accessMask & 2032127) == 2032127)
                        {
                            // Every bit of 1245631 (0x1301BF) is also in 2032127 (0x1F01FF), so a
                            // name is added here or below exactly when all bits of 1245631 are
                            // set. A mask of 1179817 (0x1200A9) adds the name to allowedUsers
                            // only.
                            allowedWriteUsers = allowedWriteUsers + name + ", ";
                        }
                        else if ((accessMask & 1245631) == 1245631)
                        {
                            allowedWriteUsers = allowedWriteUsers + name + ", ";
                        }
                    }
                    // deny ACE
                    else
                    {
                        allowedUsers = allowedUsers + name + " (denied), ";

                        // write permissions
                        if ((accessMask & 2032127) == 2032127)
                        {
                            allowedWriteUsers = allowedWriteUsers + name + " (denied), ";
                        }
                        else if ((accessMask & 1245631) == 1245631)
                        {
                            allowedWriteUsers = allowedWriteUsers + name + " (denied), ";
                        }
                    }
                }

                // fs permissions
                try
                {
                    // An empty folderPath, left when no Win32_Share matched, makes DirectoryInfo
                    // throw ArgumentException, which is caught below with aceList still empty.
                    DirectoryInfo folder = new DirectoryInfo(folderPath);
                    DirectorySecurity folderSecurity = folder.GetAccessControl(AccessControlSections.Access);

                    // Both explicit and inherited rules are read, with identities given as
                    // NTAccount names.
                    AuthorizationRuleCollection rules = folderSecurity.GetAccessRules(true, true, typeof(NTAccount));
                    foreach (FileSystemAccessRule fsar in rules)
                    {
                        // addedUsers lists each identity once, even when it has several rules,
                        // such as separate entries for the folder and its children.
                        if (!addedUsers.Contains(fsar.IdentityReference.Value))
                        {
                            addedUsers.Add(fsar.IdentityReference.Value);

                            bool isEveryone = false;
                            try
                            {
                                SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(fsar.IdentityReference.Value).Translate(typeof(SecurityIdentifier));

                                if (sid.ToString() == "S-1-1-0")
                                {
                                    aceList += "Everyone, ";
                                    isEveryone = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("ERROR: SharesCollector: acl: NTAccount: " + fsar.IdentityReference.Value + ": " + e.GetType().Name + ": " + e.Message);
                                // Setting the flag on failure means identities that cannot be
                                // translated are left out of aceList rather than listed by name.
                                isEveryone = true;
                            }

                            if (!isEveryone) aceList += fsar.IdentityReference.Value + ", ";
                        }
                    }
                }
                catch (ArgumentException e)
                {
                    Trace.WriteLine("EXCEPTION: SharesCollector: " + folderPath + ": ArgumentException: " + e.Message);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ERROR: SharesCollector: acl: GetAccessControl: " + folderPath + ": " + e.GetType().Name + ": " + e.Message);
                }

                // Values map in column order: caption to share_name, folderPath to abs_path,
                // aceList to acl, allowedUsers to Users and allowedWriteUsers to
                // Write_Permissions.
                tab.Rows.Add(new object[] { caption, folderPath, aceList, allowedUsers, allowedWriteUsers });
            }

            return tab;
        }

        string escapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }

            // Backslashes are doubled before quotes are escaped, so the added escapes are not
            // doubled again: "a'b" becomes "a\'b". A null passes through and concatenates as an
            // empty literal.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        DataTable appendAdminShares(DataTable table)
        {
            ManagementClass mgmtClass = new ManagementClass(
                @String.Format("\\\\{0}\\root\\cimv2:Win32_Share", System.Environment.MachineName)
            );

            foreach (ManagementObject mgmtObj in mgmtClass.GetInstances())
            {
                // Only names ending in "$" are considered, and the key lookup on (Name, Path)
                // skips shares the DACL pass already added.
                if (((string)mgmtObj["Name"]).EndsWith("$") && (!table.Rows.Contains(new object[] { (string)mgmtObj["Name"], (string)mgmtObj["Path"] })))
                {
                    // The four values fill the first four columns, and Write_Permissions is left
                    // at the column default.
                    table.Rows.Add(new object[] { (string)mgmtObj["Name"], (string)mgmtObj["Path"], null, null });
                }
            }

            return table;
        }

        void printLog()
        {
            Trace.WriteLine("collectingSharedFoldersInfo");
            Console.WriteLine("Collecting folder sharing information...");
        }

        public override string getDescription()
        {
            return base.getDescription() + ", SharesCollector";
        }
    }
}
