/*
 * Chooses the UI language and localizes text, error messages and portal links. A static
 * constructor loads the saved choice, and Select saves a new one. Language combines that choice
 * with the current UI culture, and Text, Error and PortalUrl each read Language on every call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorneLix.WindowsClient {
static class I18n {
 /// <summary>
 /// preference holds "system", "ru" or "en"; settingsPath is fixed once, during static
 /// initialization.
 /// </summary>
 static string preference="system"; static readonly string settingsPath;
 static I18n(){settingsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorneLix","language.txt");preference=ReadPreference(settingsPath);}
 internal static string Preference{get{return preference;}}
 internal static string Language{get{return Resolve(preference,System.Globalization.CultureInfo.CurrentUICulture.Name);}}
 /// <summary>
 /// An explicit "ru" or "en" wins; otherwise the culture decides, so "ru-RU" gives "ru" while
 /// "uk-UA" or null gives "en".
 /// </summary>
 internal static string Resolve(string choice,string culture){if(choice=="ru" || choice=="en")return choice;return culture!=null&&(culture.Equals("ru",StringComparison.OrdinalIgnoreCase)||culture.StartsWith("ru-",StringComparison.OrdinalIgnoreCase))?"ru":"en";}
 /// <summary>
 /// A missing file, a file over 32 bytes, unreadable content or any other value falls back to
 /// "system"; exceptions other than these two propagate.
 /// </summary>
 internal static string ReadPreference(string path){try{if(!File.Exists(path)||new FileInfo(path).Length>32)return "system";string value=File.ReadAllText(path).Trim();return value=="ru" || value=="en" ? value : "system";}catch(IOException){return "system";}catch(UnauthorizedAccessException){return "system";}}
 /// <summary>
 /// Writing to a ".new" file first and then replacing or moving it means the settings file is
 /// swapped in whole.
 /// </summary>
 internal static void SavePreference(string path,string value){if(value!="ru" && value!="en" && value!="system")throw new ArgumentException("Unsupported language");Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+".new";File.WriteAllText(temp,value);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
 /// <summary>
 /// The in-memory choice changes only after the save succeeds.
 /// </summary>
 internal static void Select(string value){SavePreference(settingsPath,value);preference=value;}
 internal static string Text(string russian,string english){return Language=="ru"?russian:english;}
 /// <summary>
 /// Russian callers get the sanitized message as it is; unknown failure codes fall through to the
 /// generic handling below.
 /// </summary>
 internal static string Error(Exception error){if(Language=="ru")return EngineHost.Sanitize(error.Message);ApiFailure failure=error as ApiFailure;if(failure!=null)switch(failure.Code){case "invalid_login":return "Incorrect username or password.";case "login_required":case "session_mismatch":return "Sign in to your account again.";case "tls_unsupported":return "HTTPS requires TLS 1.2. Update Windows and .NET Framework.";case "tls_failed":return "Could not verify HTTPS. Check the date and Windows updates.";case "network_error":return "Server connection failed. Check your internet and try again.";case "login_form_changed":return "Could not load the sign-in form. Try again.";case "invalid_domain_rule":return "Check the site domain and routing rule.";case "invalid_query":return "Enter at least two characters of a name or domain.";case "recovery_account_unavailable":return "Could not identify the account for PIN recovery.";case "recovery_account_mismatch":return "Use the password of the account protected by this PIN.";}
  // Any character in U+0400–U+04FF (Cyrillic) makes the English UI show a generic message instead.
  string message=EngineHost.Sanitize(error.Message);foreach(char character in message)if(character>='\u0400' && character<='\u04ff')return "The operation failed. Try again or open error diagnostics.";return message;}
 /// <summary>
 /// Only this host gets a lang parameter; it overwrites any existing one and keeps the other query
 /// parameters.
 /// </summary>
 internal static string PortalUrl(Uri uri){if(uri.Host!="portal.example")return uri.AbsoluteUri;UriBuilder builder=new UriBuilder(uri);NameValueCollection query=HttpUtility.ParseQueryString(builder.Query);query["lang"]=Language;builder.Query=query.ToString();return builder.Uri.AbsoluteUri;}
}
}
