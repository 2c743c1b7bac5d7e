/*
 * Checks the connection: it lists vaults, queries up to ten media items with two formats, and
 * downloads the second conversion of each with the client's auth token. Each download's status,
 * headers and byte count are logged. A positive MediaItemId narrows the query to that one item and
 * asks for a thumbnail with categories, sharing and text metadata. For APIv2 endpoints, media URLs
 * are based on the mediastreamservice path. Per-item problems are logged and skipped, so one bad
 * item does not stop the run.
 */
using ExcelMediaImporter.Common.Jobs;
using QuasaRo.Client;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core.Models;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ExcelMediaImporter.Jobs
{
    public class RunTestsJob : IJob
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RunTestsJob));

		public int MediaItemId { get; set; }
		public RunTestsJob()
		{
		}

		public void Start()
		{
			// The pattern matches "/apiv2" only when a slash or the end of the URL follows it, in
			// any case. For example, ".../APIv2/" matches but ".../apiv2beta" does not.
			var isApiv2 = Regex.IsMatch(LoginModel.Instance.ApiUrl, "/apiv2(?:/|$)", RegexOptions.IgnoreCase);
			SystemTrayModel.InformUser("Starting tests");

			var client = LoginModel.Instance.GetOrCreateClient();
			var vaults = client.CreateChannel<IVaultService>().Find();
			Log.Debug("Found " + vaults.Count + " vaults.");

			var mediaQuery = new MediaItemQuery();
			mediaQuery.Populate.MediaFormats.Add(new OriginalFormat());
			// The order matters: index 0 is the original and index 1 is the resized image, and the
			// loop below reads conversion 1.
			mediaQuery.Populate.MediaFormats.Add(new ImageFormat() { Effects = { new ResizeEffect(100, 100) } });

			var mediaService = client.CreateChannel<IMediaService>();
			mediaQuery.Filter.Take = 10;

			// gather more stuff 
			if (MediaItemId > 0)
			{
				mediaQuery.Filter.Id.Add(MediaItemId);
				// This swaps out the 100x100 image at index 1, so the downloaded conversion
				// becomes a 212x183 thumbnail.
				mediaQuery.Populate.MediaFormats[1] = new ThumbnailFormat() { Effects = { new ResizeEffect(212, 183) } };
				mediaQuery.Populate.Categories = true;
				mediaQuery.Populate.Shared = true;
				mediaQuery.Populate.Metadata.Add(new MetadataQuery()
				{
					Filter = {IsNull = false, MetadataDefinitionType = MetadataDefinitionTypes.Text}
				});

			
			}
			if (isApiv2)
			{
				var mediaStreamServiceUrl = LoginModel.Instance.ApiUrl;
				if (!mediaStreamServiceUrl.EndsWith("/"))
				{
					mediaStreamServiceUrl += "/";
				}
				// A slash is ensured first, so ".../apiv2" becomes
				// ".../apiv2/mediastreamservice/".
				mediaStreamServiceUrl += "mediastreamservice/";
				mediaQuery.MediaUrlBase = mediaStreamServiceUrl;
			}
			var media = mediaService.Find(mediaQuery);
			Log.Debug("Queried 10 media items for thumbnails");

			// This cast throws if the client's channel factory is not the HTTP REST one.
			var authHeader = ((HttpRestClientChannelFactory)client.ClientChannelFactory).AuthUtil.GetAuthToken();

			foreach( var m in media)
			{
				if (m.MediaConversions == null)
				{
					Log.Error("Media item " + m.Id + " didn't contain any conversions");
					continue;
				}

				// Exactly two conversions are expected, one per requested format. Anything else
				// skips the item.
				if (m.MediaConversions.Count != 2)
				{
					Log.Error("Media item " + m.Id + " didn't return correct number of conversions");
					continue;
				}

				var thumb = m.MediaConversions[1];
				if (thumb == null)
				{
					Log.Warn("Media item " + m.Id + " didn't return a thumbnail");
					continue;
				}
				Log.Debug("Retrieved media item " + m.Id + ". Categories: " + (m.Categories == null ? "<null>" : m.Categories.Count.ToString()) + ", Metadata: " + (m.Metadata == null ? "<null>" : m.Metadata.Count.ToString()));

			
				try
				{
					var u = new Uri(thumb.Url, UriKind.RelativeOrAbsolute);
					if( !u.IsAbsoluteUri ) {
						// Relative URLs are resolved against ApiUrl with standard Uri rules, so a
						// base without a trailing slash loses its last path segment.
						u = new Uri(new Uri(LoginModel.Instance.ApiUrl, UriKind.Absolute), thumb.Url);
					}
					Log.Debug(u);

					try
					{
						var req = (HttpWebRequest)System.Net.WebRequest.Create(u);
						
						// With redirects disabled, a 3xx is returned rather than followed, and it
						// is logged by the not-OK branch. Error statuses throw and reach the catch
						// below.
						req.AllowAutoRedirect = false;
						req.Headers.Add(HttpRequestHeader.Authorization, authHeader);
						var resp = (HttpWebResponse)req.GetResponse();
						if( resp.StatusCode != HttpStatusCode.OK ) {
							Log.Warn("Expected OK; Response: " + resp.StatusCode + ", Content-Type:" + resp.ContentType + ", Content-Length:" + resp.ContentLength);
							resp.Close();
							continue;
						}
						long readlen = 0;
						using (var responseStream = resp.GetResponseStream())
						{
							byte[] readBuff = new byte[512*1024];
							int b;
							// The body is read in 512 KB chunks until Read returns 0. It is only
							// counted, so ReadData can be compared with Content-Length in the log.
							do
							{
								b = responseStream.Read(readBuff, 0, readBuff.Length);
								readlen += b;
							}
							while (b > 0);
							Log.Debug("");
						}
						Log.Debug("Response: " + resp.StatusCode + ", Content-Type:" + resp.ContentType + ", Content-Length:" + resp.ContentLength + ", ReadData: " + readlen);
					}
					catch (Exception httpex)
					{
						Log.Error("Failed retrieving url " + u + " " + httpex.Message, httpex);
					}
				}
				catch (Exception ex)
				{
					// This catches failures building the Uri, such as a malformed or null Url, and
					// moves on to the next item.
					Log.Error("Failed parsing url " + thumb.Url, ex);
					continue;
				}
			}
		}

		public bool Prepare()
		{
			return true;
		}
	}
}
