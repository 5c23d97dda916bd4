/*
 * Wraps a DropBoxy engine for Dropbox browsing, downloads and uploads, configured with the app key
 * and secret from DownloadSettings.Instance. getToken saves the user token and secret in
 * DownloadSettings.Current, and login hands that pair to the engine.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DropBoxy;
using DropBoxy.Models;

namespace WelbeNex.WP7.Downloads
{
	public class MyDropBoxClient_DropBoxy : NotifySettingsBase
	{
		public const String DropBoxFilePath = "/files/dropbox";

		private AwaitDropBoxyEngine _engine;

		public String CurrentPath { get; set; }

		/// <summary>
		/// The constructor calls login only when both stored values are non-null.
		/// </summary>
		public bool ReadyForLogin
		{
			get { return DownloadSettings.Current.DropBoxUserSecret != null && DownloadSettings.Current.DropBoxUserToken != null; }
		}

		private bool loggedIn;

		public MyDropBoxClient_DropBoxy()
		{
			CurrentPath = "/";
			_engine = new AwaitDropBoxyEngine();
			_engine.ApiKey = DownloadSettings.Instance.DropBoxAppKey;
			_engine.ApiSecret = DownloadSettings.Instance.DropBoxAppSecret;
			if (ReadyForLogin)
			{
				login();
			}
		}

		/// <summary>
		/// Reads the pair from settings on each call, so calling it after getToken succeeds applies
		/// the newly saved token.
		/// </summary>
		public void login()
		{
			_engine.SetToken(DownloadSettings.Current.DropBoxUserToken, DownloadSettings.Current.DropBoxUserSecret);
		}

		public async Task<MetaData> GetMetadata(String Path)
		{
			return await _engine.GetMetadataAwait(Path);
		}

		private string currentFile = "";

		public async Task<bool> getToken(string username, string password)
		{
			UserInfo ui = await _engine.LoginAwait(username, password);
			if (ui != null)
			{
				DownloadSettings.Current.DropBoxUserToken = ui.Token;
				DownloadSettings.Current.DropBoxUserSecret = ui.Secret;
				return true;
			}
			MessageBox.Show("Couldn't get a token");
			return false;
		}

		public async Task<byte[]> DownloadFile(String Path)
		{
			return await _engine.DownloadFileAwait(Path);
		}

		public string GetPathForDownload(string path)
		{
			return _engine.GetDownloadFilePath(path).AbsoluteUri;
		}

		public async Task<bool> UploadFile(string path, string filename, byte[] content)
		{
			// "docs" is accepted but "/docs" fails; being async, the method surfaces the exception
			// through the returned task.
			if (path.StartsWith("/"))
			{
				throw new ArgumentException("Path must be relative to the root");
			}
			return await _engine.UploadFileAwait(path, filename, content);
		}
	}
}
