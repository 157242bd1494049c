/*
 * Receives a SAML 2.0 response posted by an identity provider and signs the matching user in. It
 * takes the first plain assertion, or else decrypts an encrypted one with a certificate file whose
 * path and password come from server settings. The assertion must be both signed and valid. The
 * user's email comes from the subject NameID, or from a configured attribute. When no principal
 * exists for that email and group membership was supplied, a user is created with a role mapped
 * from the groups via a settings string. A found principal is stored and written to a cookie, and
 * the browser is sent to the relay state if it stays on the same host; otherwise it is sent to an
 * unauthenticated page. Any exception is logged and also ends at UnAuthenticated.htm.
 */
using SelraNia.Common.Logging;
using SelraNia.Dashboard.Logic.SignalR;
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using ComponentPro.Saml;
using ComponentPro.Saml2;
using Microsoft.AspNet.SignalR.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal;
using Modal = SelraNia.Server.Data.Dashboard.SettingsModal.Modal;

namespace SelraNia.Dashboard.WebNew
{
    public class ConsumerService : System.Web.UI.Page
    {
        private static bool ischooseAccounts;

        public delegate bool SamlAuthenticateDelegate(string userName, string relayState);
        public static SamlAuthenticateDelegate SamlAuthentication { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            try
            {
                Log.ServerLog.Debug("Request is null: " + (Request == null));
                var samlResponse = ComponentPro.Saml2.Response.Create(Request);
                // The response is serialized and parsed again into a second object; checks use
                // that copy, while RelayState is still read from samlResponse.
                string responseXmlString = samlResponse.GetXml().OuterXml;
                Log.ServerLog.Debug("OnLoad saml response xml: " + responseXmlString);

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXmlString);
                var samlResponseElement = new ComponentPro.Saml2.Response(xmlDoc.DocumentElement);
                // A non-success status throws, and the outer catch redirects to
                // UnAuthenticated.htm.
                if (!samlResponseElement.IsSuccess())
                {
                    Log.ServerLog.Error("samlResponse.IsSuccess = false");
                    throw new ApplicationException("SAML response is not success");
                }
                Assertion samlAssertion = null;
                // These flags are set only by the assignments inside the log calls below. If a
                // call throws, its flag stays false and the assertion is rejected at the later
                // check.
                bool isSigned = false, isValid = false;
                // Plain assertions take precedence, and only the first one is used.
                if (samlResponseElement.GetAssertions().Count > 0)
                {
                    Log.ServerLog.Debug("Found UnEncrypted Assertion");
                    // unencrypted
                    samlAssertion = samlResponseElement.GetAssertions()[0];
                    try
                    {
                        Log.ServerLog.Debug("samlAssertion.IsSigned(): " + (isSigned = samlAssertion.IsSigned()));
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("samlAssertion.IsSigned() error", ex);
                    }
                    try
                    {
                        Log.ServerLog.Debug("samlAssertion.Validate(): " + (isValid = samlAssertion.Validate()));
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("samlAssertion.Validate() error", ex);
                    }
                }
                else if (samlResponseElement.GetEncryptedAssertions().Count > 0)
                {
                    Log.ServerLog.Debug("Found Encrypted Assertion");
                    // encrypted
                    EncryptedAssertion encryptedAssertion = samlResponseElement.GetEncryptedAssertion();
                    // Holds the path to the certificate file used for decryption; its password is
                    // read from a second setting.
                    string encryptCertificatePath = Modal.GetServerSettings("SamlcertificateLocation", string.Empty);
                    if (string.IsNullOrEmpty(encryptCertificatePath))
                    {
                        Log.ServerLog.Error("No location for the certificate");
                        // Redirecting with endResponse false does not abort the thread, so the
                        // return is what stops further processing.
                        HttpContext.Current.Response.Redirect("UnAuthenticated.htm", false);

                        return;
                    }
                    else
                    {
                        string encryptCertificatePassword = Modal.GetServerSettings("SamlcertificatePassword", string.Empty);

                        try
                        {

                            var encryptCertificate = new X509Certificate2(encryptCertificatePath, encryptCertificatePassword);
                            // If decryption throws, samlAssertion stays null. The IsSigned and
                            // Validate calls then throw, are caught, and leave both flags false.
                            samlAssertion = encryptedAssertion.Decrypt(encryptCertificate);
                        }
                        catch (Exception exp)
                        {
                            Log.ServerLog.Error("Error decryp assertion: " + exp);
                        }

                        try
                        {
                            Log.ServerLog.Debug("samlAssertion.IsSigned(): " + (isSigned = samlAssertion.IsSigned()));
                        }
                        catch (Exception ex)
                        {
                            Log.ServerLog.Error("samlAssertion.IsSigned() error", ex);
                        }
                        try
                        {
                            Log.ServerLog.Debug("samlAssertion.Validate(): " + (isValid = samlAssertion.Validate()));
                        }
                        catch (Exception ex)
                        {
                            Log.ServerLog.Error("samlAssertion.Validate() error", ex);
                        }
                    }
                }

                string principalEmail = null;
                string samlMemberOfValue = null;
                // On this branch principalEmail and samlMemberOfValue stay null, and the principal
                // lookup below runs with a null email.
                if (samlAssertion == null || !isSigned || !isValid)
                {
                    Log.ServerLog.Error("samlAssertion is null, unsigned or not valid");
                }
                else
                {
                    if (samlAssertion.Subject == null)
                    {
                        Log.ServerLog.Error("samlAssertion Subject is null");
                    }
                    else
                    {
                        Log.ServerLog.Debug("getting user name from saml samlAssertion.Subject.NameId != null: " + (samlAssertion.Subject.NameId != null).ToString());
                    }
                    if (samlAssertion.Subject != null && samlAssertion.Subject.NameId != null)
                    {
                        principalEmail = samlAssertion.Subject.NameId.NameIdentifier;
                        Log.ServerLog.Debug("saml principalEmail: " + principalEmail);
                    }

                    // Falls back to the attribute named by the samlIdentityAttributeName setting
                    // only when NameID gave no value.
                    principalEmail = string.IsNullOrEmpty(principalEmail) ? GetSamlAttribute("samlIdentityAttributeName", samlAssertion) : principalEmail;
                    // Passing false joins all attribute values with commas, for example
                    // "Viewers,Admins", for the membership test below.
                    samlMemberOfValue = GetSamlAttribute("samlMemberOfAttributeName", samlAssertion, false);
                }

                Log.ServerLog.Debug("The return login name is: " + principalEmail + ", and the return url is: " + samlResponse.RelayState);
                PrincipalItem ps = DashboardModal.GetPrincipalByMail(principalEmail);

                // A negative PrincipalID is treated the same as no principal.
                if (ps == null || ps.PrincipalID < 0)
                {
                    // user doesn't exist, need to create it
                    if (!string.IsNullOrEmpty(samlMemberOfValue))
                    {
                        // The setting holds bracketed pairs, group first and role second. For
                        // example, "[Viewers,SecurityViewer][Admins,Admin]" yields role→group
                        // entries SecurityViewer→Viewers and Admin→Admins.
                        string member_groups = Modal.GetServerSettings("samlMemberOfConversion", string.Empty);
                        UserRoleEnum member_of = UserRoleEnum.None;
                        if (!string.IsNullOrEmpty(member_groups))
                        {
                            string[] member_of_pairs = member_groups.Split('[');
                            Dictionary<string, string> roleGroups = new Dictionary<string, string>();
                            string group;
                            foreach (string member_of_pair in member_of_pairs)
                            {
                                if (!string.IsNullOrEmpty(member_of_pair.Trim()))
                                {
                                    string[] pair = member_of_pair.Split(']')[0].Split(',');
                                    if (pair.Length > 1)
                                    {
                                        // A repeated role name makes Add throw, and the outer
                                        // catch redirects to the unauthenticated page.
                                        roleGroups.Add(pair[1].Trim(), pair[0].Trim());
                                    }
                                }
                            }

                            // Roles are tried in this fixed order and the first match wins. For
                            // example, a user in both Viewers and Admins gets SecurityViewer.
                            // Group names must match a comma-split value exactly.
                            if (roleGroups.TryGetValue(UserRoleEnum.SecurityViewer.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.SecurityViewer;
                            }
                            else
                                if (roleGroups.TryGetValue(UserRoleEnum.SecurityAnalyst.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.SecurityAnalyst;
                            }
                            else
                                    if (roleGroups.TryGetValue(UserRoleEnum.AssetsAnalyst.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.AssetsAnalyst;
                            }
                            else
                                        if (roleGroups.TryGetValue(UserRoleEnum.Admin.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.Admin;
                            }
                            else
                                            if (roleGroups.TryGetValue(UserRoleEnum.SelraNiaConfiguration.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.SelraNiaConfiguration;
                            }
                            else
                                                if (roleGroups.TryGetValue(UserRoleEnum.SystemGuard.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.SystemGuard;
                            }
                            else
                                                    if (roleGroups.TryGetValue(UserRoleEnum.SystemExplorer.ToString(), out group) && samlMemberOfValue.Split(',').Contains(group))
                            {
                                member_of = UserRoleEnum.SystemExplorer;
                            }

                            // The user is created even when no role matched, in which case the
                            // role is None.
                            CreateUser(principalEmail, member_of);

                            // Looked up again so ps carries the PrincipalID assigned at creation.
                            ps = DashboardModal.GetPrincipalByMail(principalEmail);
                        }
                    }
                }

                string returnUrl = samlResponse.RelayState;
                Uri returnUri;
                // RelayState is resolved against the request URL. An unparsable value, or one
                // resolving to another host, falls back to "~/". For example, "/dash/view"
                // resolves on the same host and is kept.
                if (!Uri.TryCreate(Request.Url, returnUrl, out returnUri) || returnUri.Host != Request.Url.Host)
                {
                    returnUrl = "~/";
                }
                // Requires a positive id, so an id of 0 also ends at the unauthenticated page.
                if (ps != null && ps.PrincipalID > 0)
                {
                    SelraNia.Shared.Web.Common.Entities.User user = new SelraNia.Shared.Web.Common.Entities.User
                    {
                        Username = ps.PrincipalName
                    };
                    // PrincipalInfo set also to cookie
                    PrincipalInfo.SaveToPrincipalDic(ps);
                    PrincipalInfo.SavePrincipalToCookie(user, ps);
                }
                else
                {
                    // The failure page is placed under the configured WebUrlCustom base, with a
                    // trailing slash ensured.
                    returnUrl = VirtualPathUtility.AppendTrailingSlash(Modal.GetServerSettings("WebUrlCustom", string.Empty)) + "UnAuthenticated.htm";
                }

                // endResponse false, so the thread is not aborted and "OnLoad End" is still
                // logged.
                HttpContext.Current.Response.Redirect(returnUrl, false);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error(ex);
                Trace.Write("ServiceProvider", "An Error occurred", ex);
                HttpContext.Current.Response.Redirect("UnAuthenticated.htm", false);
            }

            Log.ServerLog.Debug("OnLoad End");
        }

        /// <summary>
        /// Reads the attribute name from the server setting named attributeName, then returns the
        /// value of an attribute whose Name ends with it. The result is empty when the setting is
        /// empty, nothing matches, or an error occurs.
        /// </summary>
        private string GetSamlAttribute(string attributeName, Assertion samlAssertion, bool singleValue = true)
        {
            string result = string.Empty;
            string member_name = Modal.GetServerSettings(attributeName, string.Empty);
            if (!string.IsNullOrEmpty(member_name))
            {
                Log.ServerLog.Debug("saml attributeName: " + member_name);
                try
                {
                    if (samlAssertion.AttributeStatements.Count > 0)
                    {
                        foreach (AttributeStatement attributeStatement in samlAssertion.AttributeStatements)
                        {
                            foreach (ComponentPro.Saml2.Attribute attribute in attributeStatement.Attributes)
                            {
                                string value = string.Empty;
                                if (attribute.Values != null && attribute.Values.Count > 0)
                                {
                                    // Single-value mode takes only the first value; otherwise
                                    // every value is joined with commas.
                                    if (singleValue)
                                        value = attribute.Values[0] != null ? attribute.Values[0].ToString() : string.Empty;
                                    else
                                        value = string.Join(",", attribute.Values);
                                }
                                Log.ServerLog.Debug("claim attribute.Name: " + attribute.Name + " value: " + value);
                                if (!string.IsNullOrEmpty(attribute.Name) && attribute.Name.EndsWith(member_name) && attribute.Values != null && attribute.Values.Count > 0)
                                {
                                    result = value;
                                    // Leaves only the inner loop, so a matching attribute in a
                                    // later statement overwrites result.
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged at debug level only; whatever result holds at that point is returned.
                    Log.ServerLog.Debug("saml GetSamlAttribute failed for attribute: " + member_name, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// PrincipalID -1 marks a new record. Any role other than None makes the user a LocalAdmin.
        /// The object returned by CreateUserOrGroup is the one assigned to the role.
        /// </summary>
        private SelraNia.Shared.Web.Common.Entities.Admin.User CreateUser(string email, UserRoleEnum role)
        {
            SelraNia.Shared.Web.Common.Entities.Admin.User databaseExplorerUser = new SelraNia.Shared.Web.Common.Entities.Admin.User
            {
                PrincipalID = -1,
                DisplayName = email,
                Emails = new List<EmailItem>
                    {
                        new EmailItem(email)
                    },
                LoginName = email,
                UserName = email,
                JobTitle = "",
                IsNT = !PrincipalInfo.IsAnonymous(),
                IsDisabled = false,
                IsExternal = false,
                ClientType = ClientType.Exporer,
                Type = role == UserRoleEnum.None ? UserType.LocalUser : UserType.LocalAdmin,
                Role = role.ToString()
            };
            databaseExplorerUser = UsersLogic.CreateUserOrGroup(databaseExplorerUser);

            UsersLogic.AssignUserToRole(databaseExplorerUser, true);

            return databaseExplorerUser;
        }

        private string prepareUserName(string userName)
        {
            Log.ServerLog.Debug("prepareUserName start with userName: " + userName);
            string suffixesString = @"";

            string prefixesString = @"Ξ";

            string result = userName;

            Log.ServerLog.Debug("prepareUserName looking for prefix");
            // Each character of the string is tried as its own one-character prefix; the first
            // match is removed and the loop stops. Whitespace characters trim to empty and are
            // skipped.
            foreach (var prefix in prefixesString)
            {
                string prefixStr = prefix.ToString().Trim();
                if (!String.IsNullOrEmpty(prefixStr) && result.StartsWith(prefixStr))
                {
                    result = result.Substring(prefixStr.Length);
                    Log.ServerLog.Debug("prepareUserName prefix: " + prefixStr + " was found and removed. new userName: " + result);
                    break;
                }
            }
            Log.ServerLog.Debug("prepareUserName looking for sofix");
            // Same per-character rule for suffixes, so at most one suffix character is removed.
            foreach (var suffix in suffixesString)
            {
                string suffixStr = suffix.ToString().Trim();
                if (!String.IsNullOrEmpty(suffixStr) && result.EndsWith(suffixStr))
                {
                    result = result.Substring(0, result.Length - suffixStr.Length);
                    Log.ServerLog.Debug("prepareUserName sofix: " + suffixStr + " was found and removed. new userName: " + result);
                    break;
                }
            }
            Log.ServerLog.Debug("prepareUserName end. return userName: " + result);
            return result;
        }
    }
}
