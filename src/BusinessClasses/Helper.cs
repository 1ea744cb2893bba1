/*
 * Keeps the program's local files under the user's application-data folder: a log file, and inside
 * a hidden cache folder a credential file, a web-service address file and a setup file. The
 * constructor creates both folders, so the cache paths the other methods build exist once a Helper
 * has been made. Credentials are stored two lines per file, name then password, each run through
 * GetProtectedText on the way in and DecodeProtectedText in the same order on the way out. The
 * file methods log failures through log4net and return false, null or an empty string instead of
 * throwing; getRluType has no such guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using log4net;
using System.Reflection;
namespace BusinessClasses
{
    public class Helper
    {
        #region private functions
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        /// <summary>
        /// Folder creation errors are logged and swallowed, so the constructor still returns; the
        /// file methods below then fail inside their own catch blocks and report false or null.
        /// </summary>
        public Helper()
        {
            try
            {
                if (!Directory.Exists(Config.DataFolder))
                {
                    Directory.CreateDirectory(Config.DataFolder);
                }
                if (!Directory.Exists(Config.DataFolder + Config.CachedDataFolder))
                {
                    var dirInfo = Directory.CreateDirectory(Config.DataFolder + Config.CachedDataFolder);
                    // Assigning Attributes replaces the whole set, so Directory is passed along
                    // with Hidden to hide the cache folder.
                    dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// Appends a timestamped entry to the plain-text log. Opening with OpenOrCreate and then
        /// seeking to the end extends an existing file instead of overwriting it from the start.
        /// Returns false, after logging through log4net, when the file can't be opened or written.
        /// </summary>
        public bool LogError(string strClassName, string strComponent, string strMessage, Exception exException = null)
        {
            try
            {
                StreamWriter logger = new StreamWriter(new FileStream(Config.DataFolder + Config.LogFileName, FileMode.OpenOrCreate, FileAccess.Write));
                logger.BaseStream.Seek(0, SeekOrigin.End);
                // String concatenation turns a null exException into nothing and a non-null one
                // into its ToString text, stack trace included.
                logger.WriteLine(DateTime.Now.ToString() + " : " + System.Environment.NewLine +
                                      strClassName + ":" + System.Environment.NewLine +
                                      strComponent + " " + System.Environment.NewLine +
                                      strMessage + " : " + exException + System.Environment.NewLine);
                logger.Flush();
                logger.Close();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the cached setup file if it is there; a missing file is not an error, and a
        /// failed delete is only logged.
        /// </summary>
        public void RemoveSetupFile()
        {
            try
            {
                string setupFilePath = Config.DataFolder + Config.CachedDataFolder + Config.SetupFileName;
                if (File.Exists(setupFilePath))
                {
                    File.Delete(setupFilePath);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
        }


        #region caching for user credential
        /// <summary>
        /// Deleting first and then writing with append set to false leaves the file holding only
        /// the latest pair, one protected value per line. Returns false when protection or I/O
        /// throws; for example, a null UserName makes ASCII GetBytes throw ArgumentNullException.
        /// </summary>
        public bool LogUserCredential(User user)
        {
            try
            {
                string userName = GetProtectedText(user.UserName);
                string password = GetProtectedText(user.Password);
                string credFilePath = Config.DataFolder + Config.CachedDataFolder + Config.CredentialFileName;
                if (File.Exists(credFilePath))
                {
                    File.Delete(credFilePath);
                }
                using (StreamWriter streamWriter = new StreamWriter(credFilePath, false))
                {
                    streamWriter.WriteLine(userName);
                    streamWriter.WriteLine(password);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                return false;
            }


        }

        /// <summary>
        /// Returns null when the file is missing. The User is created before its values are
        /// decoded, so if decoding the password line throws (for example, the file has only one
        /// line and ReadLine gives null), the catch still returns that User with only UserName set.
        /// </summary>
        public User getUserCredential()
        {
            User user = null;
            try
            {
                string credFilePath = Config.DataFolder + Config.CachedDataFolder + Config.CredentialFileName;
                if (File.Exists(credFilePath))
                {
                    using (StreamReader sr = new StreamReader(credFilePath))
                    {
                        string userName = sr.ReadLine();
                        string password = sr.ReadLine();
                        user = new User();
                        user.UserName = DecodeProtectedText(userName);
                        user.Password = DecodeProtectedText(password);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return user;
        }
        #endregion
        /// <summary>
        /// Reversible DPAPI protection bound to the current Windows user, not a hash. ASCII
        /// encoding turns non-ASCII characters into '?'.
        /// </summary>
        private string GetProtectedText(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.ASCIIEncoding.ASCII.GetBytes(toEncode);
            byte[] protectedBytes
                  = ProtectedData.Protect(toEncodeAsBytes, null, DataProtectionScope.CurrentUser);
            // Base64 turns the protected bytes into a single text line with no line breaks, so
            // each value occupies exactly one line of the credential file.
            string returnValue
                  = System.Convert.ToBase64String(protectedBytes);
            return returnValue;
        }
        /// <summary>
        /// Reverses GetProtectedText: Base64 to bytes, DPAPI unprotect for the current Windows
        /// user, then ASCII text. Invalid Base64 throws FormatException here, outside the inner
        /// try, and the caller's catch handles it.
        /// </summary>
        private string DecodeProtectedText(string encodedData)
        {
            byte[] encodedDataAsBytes
                 = System.Convert.FromBase64String(encodedData);
            byte[] plainBytes;
            try
            {
                plainBytes = ProtectedData.Unprotect(encodedDataAsBytes, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Entries written by earlier versions hold the plain bytes.
                plainBytes = encodedDataAsBytes;
            }
            string returnValue =
               System.Text.ASCIIEncoding.ASCII.GetString(plainBytes);
            return returnValue;
        }
        /// <summary>
        /// Same delete-then-write pattern as LogUserCredential, for a single line. Returns false
        /// only after logging the exception.
        /// </summary>
        public bool LogWebServiceUrl(string webServiceUrl)
        {
            try
            {
                string webServiceUrlFilePath = Config.DataFolder + Config.CachedDataFolder + Config.WebServiceUrlFileName;
                if (File.Exists(webServiceUrlFilePath))
                {
                    File.Delete(webServiceUrlFilePath);
                }
                using (StreamWriter streamWriter = new StreamWriter(webServiceUrlFilePath, false))
                {
                    streamWriter.WriteLine(webServiceUrl);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return false;


        }

        /// <summary>
        /// Returns the file's first line, or an empty string when the file is missing or reading
        /// fails. An existing empty file makes ReadLine return null, so the result can also be
        /// null.
        /// </summary>
        public string getWebServiceUrl()
        {
            string webServiceUrl = "";
            try
            {
                string webServiceUrlFilePath = Config.DataFolder + Config.CachedDataFolder + Config.WebServiceUrlFileName;
                if (File.Exists(webServiceUrlFilePath))
                {
                    using (StreamReader sr = new StreamReader(webServiceUrlFilePath))
                    {
                        webServiceUrl = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }
            return webServiceUrl;
        }

        /// <summary>
        /// Looks up a code by exact, case-sensitive key in a dictionary rebuilt on every call. An
        /// unknown key throws KeyNotFoundException straight to the caller, since nothing here
        /// catches it.
        /// </summary>
        public string getRluType(string key)
        {
            Dictionary<string, string> dictRLUCodes = new Dictionary<string,string>
            {
                { "03", "Normal RLU" },
                { "0E", "Bact Tox Cal Blank" },
                { "18", "Bact Tox Cal Ref" },
                { "04", "Bact Tox Measurement" },
                { "INB", "Bact Tox INHIB %" },
                { "0F", "Chemi Tox Cal Blank" },
                { "19", "Chemi Tox Cal Ref" },
                { "05", "Chemi Tox Measurement" },
                { "INC", "Chemi Tox INHIB %" }
            };

           return dictRLUCodes[key];
        }
    }
}
