/*
 * Wraps Dropbox's version 0 REST API on the Silverlight platform using Hammock, turning each
 * operation into an asynchronous request whose outcome comes back as a .NET event. Each signed
 * call checks for a user token, points the shared RestClient at the API or content host, signs the
 * request with HMAC-SHA1 from the consumer key and secret plus the user's token, and hands a
 * callback to BeginRequest. On HTTP 200 that callback reads the JSON body with Json.NET and raises
 * the matching success event; otherwise it raises DropBoxError with the best message it can find.
 * The token comes from getToken and is kept in IsolatedStorageSettings, so a later instance
 * restores it in its constructor, and ResetToken clears it. The client, its Authority and the
 * gotError flag are shared by all calls.
 */
using Hammock;
using Hammock.Authentication.OAuth;
using Hammock.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Threading;
using Hammock.Retries;

namespace BoxFiles
{
    /// <summary>
    /// Holds one RestClient and one login for all operations. Results arrive only through the
    /// events declared below, so a caller subscribes before starting a request.
    /// </summary>
    public class DropBoxClient
    {
        /// <summary>
        /// Shared by every request. Each call sets Authority again because the download, upload and
        /// thumbnail calls point it at api-content.dropbox.com and the value stays on the client.
        /// Credentials and RetryPolicy set by some calls likewise stay for later ones.
        /// </summary>
        private RestClient restClient;
        /// <summary>
        /// Consumer key and secret. The unsigned calls send the key as oauth_consumer_key, and
        /// every other call is signed with the pair.
        /// </summary>
        private string _API_KEY = @"";
        private string _API_SECRET = "";
        /// <summary>
        /// Null until a token is restored in the constructor or received by TokenCallBack. Each
        /// signed call checks it first and, when it is null, reports "Token not initialized!"
        /// instead of sending. ResetToken sets it back to null.
        /// </summary>
        public UserLogin login;
        /// <summary>
        /// Cleared when a request starts and set once a failure has been reported. A failing
        /// callback therefore raises DropBoxError only if no failure has been reported since the
        /// most recent request began. Being one field, it is shared by all requests in flight.
        /// </summary>
        private Boolean gotError;

        public DropBoxClient(string API_KEY, string API_SECRET)
        {
            _API_KEY = API_KEY;
            _API_SECRET = API_SECRET;
            // Starts on the API host with elevated permissions; every method sets Authority again
            // before it sends.
            restClient = new RestClient() { Authority = @"https://api.dropbox.com/", HasElevatedPermissions = true };
            login = null;
            // A token saved by TokenCallBack in an earlier run is restored here, so the signed
            // calls work without a new login. When no token key is stored, login stays null.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("UserToken"))
            {
                login = new UserLogin() { Token = IsolatedStorageSettings.ApplicationSettings["UserToken"].ToString(), Secret = IsolatedStorageSettings.ApplicationSettings["UserSecret"].ToString() };
            }

        }
        #region Authentication
        /// <summary>
        /// Exchanges the user's email and password for an OAuth token. The request is not signed
        /// and carries only the consumer key. Retries are set to zero, and that setting stays on
        /// the shared client for later requests. The result comes back through TokenCallBack as
        /// TokenReceived or DropBoxError.
        /// </summary>
        public void getToken(string email, string password)
        {
            gotError = false;
            restClient.Authority = @"https://api.dropbox.com/";
            RestRequest request = new RestRequest { Path = "token", VersionPath = "0" };
            request.AddParameter("email", email);
            request.AddParameter("password", password);
            request.AddParameter("oauth_consumer_key", _API_KEY);
            restClient.RetryPolicy = new RetryPolicy { RetryCount = 0 };
            restClient.BeginRequest(request, new RestCallback(TokenCallBack));

        }




        /// <summary>
        /// On 200 the body is read as a flat JSON object of strings, and its token and secret
        /// entries become login. They are written to application settings and saved before
        /// TokenReceived fires, so they outlast the current run.
        /// </summary>
        void TokenCallBack(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var tokenResponse = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                login = new UserLogin() { Token = tokenResponse["token"], Secret = tokenResponse["secret"] };
                IsolatedStorageSettings.ApplicationSettings["UserToken"] = login.Token;
                IsolatedStorageSettings.ApplicationSettings["UserSecret"] = login.Secret;
                IsolatedStorageSettings.ApplicationSettings.Save();
                if (TokenReceived != null)
                {
                    TokenReceived();
                }
                
            }
            else
            {
                // Message choice, repeated in most callbacks: the HTTP status description if it is
                // not empty, else the inner exception's message if there is one and it is not
                // empty, else a fixed retry message. A reply whose status description is "Not
                // Found" reports "Not Found".
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                        else
                            DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                        
                    gotError = true;
                }
            }
        }
        #endregion
        public delegate void TokenReceivedHandler();
        public event TokenReceivedHandler TokenReceived;
        #region Metadata
        /// <summary>
        /// Receives the deserialized metadata that gotMetaData produces.
        /// </summary>
        public delegate void FolderMetadataHandler(MetaData data);

        public event FolderMetadataHandler FolderMetadata;

        /// <summary>
        /// Metadata of the item alone: list=false and no hash.
        /// </summary>
        public void getFolderMetaData(string path)
        {
            getMetaData(path, null, false);
        }

        /// <summary>
        /// Builds a signed request for metadata/dropbox plus the path. "Photos" becomes "/Photos",
        /// giving the request path "metadata/dropbox/Photos". The list flag is sent as the string
        /// true or false, and the reply is handled by gotMetaData.
        /// </summary>
        public void getMetaData(string path, string hash, bool list)
        {
            if (!path.StartsWith("/"))
                path = "/" + path;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            restClient.Authority = @"https://api.dropbox.com/";
            // Each signed call builds fresh credentials from the consumer pair and the current
            // login, so a token received or cleared since the last call takes effect on the next
            // one. The OAuth parameters travel in the Authorization header.
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "metadata/dropbox" + path, VersionPath = "0", Credentials = credentials };

            // Without a hash, the parameter is left out entirely rather than sent empty.
            if (hash != null)
                request.AddParameter("hash", hash);
            request.AddParameter("list", (list == true) ? "true" : "false");
            restClient.BeginRequest(request, new RestCallback(gotMetaData));

        }

        /// <summary>
        /// Metadata together with the folder's contents: list=true and no hash.
        /// </summary>
        public void getFolderFiles(string path)
        {
            getMetaData(path, null, true);
        }

        /// <summary>
        /// Sends the same request as getFolderFiles: list=true and no hash.
        /// </summary>
        public void getMetaData(string path)
        {
            getMetaData(path, null, true);
        }

        /// <summary>
        /// Deserializes the whole body into one MetaData and raises FolderMetadata. The list and
        /// no-list requests share this event, so a handler cannot tell from the event which call
        /// produced it.
        /// </summary>
        private void gotMetaData(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                MetaData data = JsonConvert.DeserializeObject<MetaData>(response.Content);
                if (FolderMetadata != null)
                    FolderMetadata(data);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("")!=0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
        #endregion

        #region FileOperations
        public delegate void DropBoxItemdHandler(DropBoxItem item);

        public event DropBoxItemdHandler ItemDeleted;

        public event DropBoxItemdHandler FolderCreated;

        public event DropBoxItemdHandler ItemCopied;

        public event DropBoxItemdHandler ItemMoved;

        public delegate void UrlItemHandler(UrlItem item);

        public event UrlItemHandler GotUrl;
        
               
        /// <summary>
        /// Asks fileops/create_folder to make the folder in the dropbox root. Unlike the metadata
        /// call, the path goes as a parameter rather than in the URL. The credentials are also set
        /// on the shared client, where they stay for later requests.
        /// </summary>
        public void CreateFolder(string path)
        {
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }
            gotError = false;
            if (!path.StartsWith("/"))
                path = "/" + path;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "fileops/create_folder", VersionPath = "0", Credentials = credentials };
            request.AddParameter("root", "dropbox");
            request.AddParameter("path", path);
            restClient.Credentials = credentials;
            restClient.BeginRequest(request, new RestCallback(CreateFolderResponse));
        }

        /// <summary>
        /// The reply body is read as a DropBoxItem and passed to FolderCreated.
        /// </summary>
        public void CreateFolderResponse(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                DropBoxItem item = JsonConvert.DeserializeObject<DropBoxItem>(response.Content);
                if (FolderCreated != null)
                    FolderCreated(item);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }


        
        /// <summary>
        /// Works like CreateFolder but calls fileops/delete. itemDeletedCallback reads the reply as
        /// a DropBoxItem and passes it to ItemDeleted.
        /// </summary>
        public void Delete(string path)
        {
            if (!path.StartsWith("/"))
                path = "/" + path;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "fileops/delete", VersionPath = "0", Credentials = credentials };
            request.AddParameter("root", "dropbox");
            request.AddParameter("path", path);
            restClient.Credentials = credentials;
            restClient.BeginRequest(request, new RestCallback(itemDeletedCallback));
        }

        void itemDeletedCallback(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                DropBoxItem file = JsonConvert.DeserializeObject<DropBoxItem>(response.Content);
                if (ItemDeleted != null)
                    ItemDeleted(file);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
        #endregion

        #region Download/Upload

        /// <summary>
        /// Receives only the URL string of a media link, not the whole UrlItem.
        /// </summary>
        public delegate void GotStreamHandler(String url);

        public event GotStreamHandler GotStream;

        public delegate void FileDownloadedHandler(string file);

        public event FileDownloadedHandler FileDownloaded;

        public delegate void FileUploadedHandler(string file);

        public event FileUploadedHandler FileUploaded;
        /// <summary>
        /// Downloads a file from the content host into isolated storage. The remote path is
        /// sourcePath joined to fileName, then given a leading slash: fileName "a.txt" with
        /// sourcePath "Docs" gives "/Docs/a.txt" and the request path "files/dropbox/Docs/a.txt",
        /// and an empty sourcePath gives "/a.txt". The local path is destinationPath + "/" +
        /// fileName with no slash added, for example "Downloads/a.txt".
        /// </summary>
        public void getFile(string fileName, string sourcePath, string destinationPath)
        {
            sourcePath = sourcePath + "/" + fileName;
            if (!sourcePath.StartsWith("/"))
                sourcePath = "/" + sourcePath;
            // The local target travels with this request to getFileCallback, so a second getFile
            // or putFile started before the first completes does not change it.
            string destination = destinationPath + "/" + fileName;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            // Content calls use a different host; every other call sets the API host back.
            restClient.Authority = @"https://api-content.dropbox.com";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "files/dropbox" + sourcePath, VersionPath = "0", Credentials = credentials };
            // The lambda drops Hammock's own user state and passes the local destination in its
            // place. getFileCallback reads it back from userState.
            restClient.BeginRequest(request, new RestCallback((req, resp, state) => getFileCallback(req, resp, destination)));
        }

        /// <summary>
        /// On 200 it writes the entire response body to the destination in the application's
        /// isolated store and raises FileDownloaded with that local path. Any existing file at that
        /// path is deleted first, so the download replaces it. No directory is created here, so the
        /// folder part of the destination must already exist in the store.
        /// </summary>
        private void getFileCallback(RestRequest request, RestResponse response, object userState)
        {
            string destination = (string)userState;
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists(destination))
                store.DeleteFile(destination);
                // The stream is closed before the event fires, so the file is complete and
                // released when FileDownloaded runs.
                IsolatedStorageFileStream fileStream = store.CreateFile(destination);
                fileStream.Write(response.ResponseBytes, 0, response.ResponseBytes.Length);
                fileStream.Close();
                
                
                if (FileDownloaded != null)
                    FileDownloaded(destination);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }

        /// <summary>
        /// Uploads a local file to a Dropbox folder. Only destinationFolder is given a leading
        /// slash, and the request path is "files/dropbox" plus that folder. The file is attached
        /// from sourceFolder + "/" + fileName, and its name is also sent as the file parameter. For
        /// fileName "a.txt" and destinationFolder "Uploads", FileUploaded later reports
        /// "/Uploads/a.txt".
        /// </summary>
        public void putFile(string fileName, string sourceFolder, string destinationFolder)
        {
            if (!destinationFolder.StartsWith("/"))
                destinationFolder = "/" + destinationFolder;
            // As in getFile, the path FileUploaded reports travels with this request.
            string destination = destinationFolder + "/" + fileName;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }
            gotError = false;
            restClient.Authority = @"https://api-content.dropbox.com";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "files/dropbox" + destinationFolder, VersionPath = "0", Credentials = credentials };

            request.AddFile(fileName, fileName, sourceFolder + "/" + fileName);
            request.AddParameter("file", fileName);
            restClient.BeginRequest(request, new RestCallback((req, resp, state) => putFileCallback(req, resp, destination)));
        }

        /// <summary>
        /// The reply body is not read; success is judged by the status code alone. The reported
        /// path is the one built in putFile, not one returned by the server.
        /// </summary>
        private void putFileCallback(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
               
                if (FileUploaded != null)
                    FileUploaded((string)userState);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
        #endregion

        #region OtherOperations
        public delegate void AccountInfoHandler(AccountInfo item);

        public event AccountInfoHandler AccountInfo;
        /// <summary>
        /// Sends a signed request to account/info on the API host. gotAccountInfo deserializes the
        /// body into an AccountInfo.
        /// </summary>
        public void getAccountInfo()
        {
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "account/info", VersionPath = "0", Credentials = credentials };
            restClient.BeginRequest(request, new RestCallback(gotAccountInfo));
        }

        void gotAccountInfo(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // The event shares its name with the AccountInfo type. Here the declaration and
                // the type argument refer to the type, while the null check and the call refer to
                // the event.
                AccountInfo accountInfo = JsonConvert.DeserializeObject<AccountInfo>(response.Content);
                if (AccountInfo != null)
                    AccountInfo(accountInfo);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
        #endregion
        #region Create Account

        public delegate void AccountCreatedHandler();

        public event AccountCreatedHandler AccountCreated;

        /// <summary>
        /// Creates a Dropbox account from the given details. Like getToken, the request is
        /// unsigned, carries only the consumer key and sets retries to zero on the shared client.
        /// login is left unchanged.
        /// </summary>
        public void CreateAccount(string email, string first_name, string last_name, string password)
        {
            restClient.Authority = @"https://api.dropbox.com/";
            gotError = false;
            RestRequest request = new RestRequest { Path = "account", VersionPath = "0" };
            request.AddParameter("email", email);
            request.AddParameter("first_name", first_name);
            request.AddParameter("last_name", last_name);
            request.AddParameter("password", password);
            request.AddParameter("oauth_consumer_key", _API_KEY);
            restClient.RetryPolicy = new RetryPolicy { RetryCount = 0 };
            restClient.BeginRequest(request, new RestCallback(CreateAccountCallBack));

        }

        /// <summary>
        /// On failure this callback reports the raw response body, not the message chain the other
        /// callbacks use.
        /// </summary>
        private void CreateAccountCallBack(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if(AccountCreated != null)
                    AccountCreated();
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    DropBoxError(response.Content);
                    gotError = true;
                }
            }
        }
        #endregion

        #region GetThumbnail

        public delegate void FileThumbnailHandler(BitmapImage image);

        public event FileThumbnailHandler FileThumbnail;

        /// <summary>
        /// Fetches a thumbnail image from the content host for the item at path. Any format other
        /// than JPEG is sent as PNG.
        /// </summary>
        public void getFileThumbnail(string path, FileSize size, FileFormat format)
        {
            if (!path.StartsWith("/"))
                path = "/" + path;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }
            gotError = false;
            restClient.Authority = @"https://api-content.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "thumbnails/dropbox" + path, VersionPath = "0", Credentials = credentials };
             request.AddParameter("format", (format == FileFormat.JPEG)?"JPEG":"PNG");
             // The size is sent as the enum member's name, minus one leading underscore if
             // present: a name "_abc" is sent as "abc", and a name without the underscore as it
             // stands. For a value with no named member, ToString("g") gives the number instead.
             request.AddParameter("size", (size.ToString("g").StartsWith("_")) ? size.ToString("g").Substring(1) : size.ToString("g"));
            restClient.BeginRequest(request, new RestCallback(gotThumbnail));
           
        }


        /// <summary>
        /// The image is built inside Dispatcher.BeginInvoke because a BitmapImage must be created
        /// and given its source on the UI thread, so FileThumbnail is raised there. A failure is
        /// reported through DropBoxError on the callback's own thread, without that hop.
        /// </summary>
        private void gotThumbnail(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {  
                MemoryStream stream = new MemoryStream();
                stream.Write(response.ResponseBytes, 0, response.ResponseBytes.Length); 
                BitmapImage thumbnail = new BitmapImage();
                // The stream is filled, then rewound so SetSource reads the image from its start.
                stream.Position = 0;
                thumbnail.SetSource(stream);
                if (FileThumbnail != null)
                    FileThumbnail(thumbnail);});
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                     if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
        #endregion

        public delegate void DropBoxErrorHandler(string errorMessage);

        /// <summary>
        /// Every failure goes through this event, including the "Token not initialized!" message
        /// raised synchronously from the calling method. With no subscriber, failures leave no
        /// other trace.
        /// </summary>
        public event DropBoxErrorHandler DropBoxError;

        /// <summary>
        /// Logs the user out locally. login becomes null, and the stored token and secret are
        /// removed and saved. Neither this instance nor a new one has a token until getToken
        /// succeeds again.
        /// </summary>
        public void ResetToken()
        {
            login = null;
            IsolatedStorageSettings.ApplicationSettings.Remove("UserToken");
            IsolatedStorageSettings.ApplicationSettings.Remove("UserSecret");
            IsolatedStorageSettings.ApplicationSettings.Save();

        }
        /// <summary>
        /// Copies an item inside the dropbox root through fileops/copy. Both paths get a leading
        /// slash first, so "a.txt" and "Backup/a.txt" become "/a.txt" and "/Backup/a.txt". The
        /// reply is read as a DropBoxItem and passed to ItemCopied.
        /// </summary>
        public void Copy(string from_path, string to_path)
        {
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            if (!from_path.StartsWith("/"))
                from_path = "/" + from_path;
            if (!to_path.StartsWith("/"))
                to_path = "/" + to_path;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "fileops/copy", VersionPath = "0", Credentials = credentials };
            request.AddParameter("root", "dropbox");
            request.AddParameter("from_path", from_path);
            request.AddParameter("to_path", to_path);
            restClient.Credentials = credentials;
            restClient.BeginRequest(request, new RestCallback(CopyResponse));
        }

        public void CopyResponse(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                DropBoxItem item = JsonConvert.DeserializeObject<DropBoxItem>(response.Content);
                if (ItemCopied != null)
                    ItemCopied(item);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }

        /// <summary>
        /// Works like Copy but through fileops/move, and reports through ItemMoved.
        /// </summary>
        public void Move(string from_path, string to_path)
        {
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            if (!from_path.StartsWith("/"))
                from_path = "/" + from_path;
            if (!to_path.StartsWith("/"))
                to_path = "/" + to_path;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = "fileops/move", VersionPath = "0", Credentials = credentials };
            request.AddParameter("root", "dropbox");
            request.AddParameter("from_path", from_path);
            request.AddParameter("to_path", to_path);
            restClient.Credentials = credentials;
            restClient.BeginRequest(request, new RestCallback(MoveResponse));
        }

        public void MoveResponse(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                DropBoxItem item = JsonConvert.DeserializeObject<DropBoxItem>(response.Content);
                if (ItemMoved != null)
                    ItemMoved(item);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }

        /// <summary>
        /// A link to share the file (shares), raised through GotUrl.
        /// </summary>
        public void getLink(string path)
        {
            getUrl("shares", path);
        }

        /// <summary>
        /// A direct link to the file's content for streaming (media), raised through GotStream.
        /// </summary>
        public void getStream(string path)
        {
            getUrl("media", path);
        }

        /// <summary>
        /// Shared by getLink and getStream, with call as the first URL segment.
        /// getLink("Docs/a.txt") requests "shares/dropbox/Docs/a.txt", and getStream requests the
        /// same path under "media". Both use the one callback, UrlResponse.
        /// </summary>
        private void getUrl(string call, string path)
        {
            if (!path.StartsWith("/"))
                path = "/" + path;
            if (login == null)
            {
                if (DropBoxError != null)
                    DropBoxError("Token not initialized!");
                return;
            }

            gotError = false;
            restClient.Authority = @"https://api.dropbox.com/";
            OAuthCredentials credentials = new OAuthCredentials
            {
                Type = OAuthType.RequestToken,
                ConsumerKey = _API_KEY,
                ConsumerSecret = _API_SECRET,
                Token = login.Token,
                TokenSecret = login.Secret,
                SignatureMethod = OAuthSignatureMethod.HmacSha1,
                ParameterHandling = OAuthParameterHandling.HttpAuthorizationHeader
            };
            RestRequest request = new RestRequest { Path = call + "/dropbox" + path, VersionPath = "0", Credentials = credentials };
            restClient.BeginRequest(request, new RestCallback(UrlResponse));
        }

        /// <summary>
        /// Because one callback serves both calls, it tells them apart by the request path. A path
        /// beginning with media raises GotStream with just the URL; any other raises GotUrl with
        /// the whole UrlItem.
        /// </summary>
        private void UrlResponse(RestRequest request, RestResponse response, object userState)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                UrlItem item = JsonConvert.DeserializeObject<UrlItem>(response.Content);
                if (request.Path.StartsWith("media"))
                {
                    if (GotStream != null)
                        GotStream(item.Url);
                }
                else if (GotUrl != null)
                    GotUrl(item);
            }
            else
            {
                if (DropBoxError != null && !gotError)
                {
                    if (response.StatusDescription.CompareTo("") != 0)
                        DropBoxError(response.StatusDescription);
                    else if (response.InnerException != null && response.InnerException.Message.CompareTo("") != 0)
                        DropBoxError(response.InnerException.Message);
                    else
                        DropBoxError("There was an error trying to communicate with the dropbox server. Please retry!");
                    gotError = true;
                }
            }
        }
    }
}
