/*
 * Backoffice-only Web API for the drag and drop uploader. GetContent hands listing to
 * ContentRenderHelper, and GetSettings reports the configured request size limit. UploadFiles
 * walks every posted file and tests whether it decodes as an image. Images may be resized or
 * re-encoded, while other files are stored unchanged. Each file is written to the "media" file
 * system under a fresh per-request folder, and an Image or File media item pointing at it is
 * created under parentId and saved as the given user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using Umbraco.Web;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;
using Umbraco.Core.IO;
using log4net;


[PluginController("MediaUploader")]
public class Html5FileUploadController : UmbracoAuthorizedApiController
{
    /// <summary>
    /// Image processing options parsed from the request's resize and quality strings. Both flags
    /// default to false.
    /// </summary>
    private class Settings
    {
        public bool ResizeEnabled { get; set; }
        public Size TargetSize { get; set; }
        public bool LowerQuality { get; set; }
    }

    public class ServerSettings
    {
        /// <summary>
        /// 4096 is returned whenever the configuration read fails. httpRuntime's maxRequestLength
        /// is measured in kilobytes.
        /// </summary>
        public ServerSettings()
        {
            MaxRequest = 4096;
        }
        public int MaxRequest { get; set; }
    }

    public Html5FileUploadController()
    {
        logger = LogManager.GetLogger("HTMLFileUplaod");
    }

    ILog logger;

    public List<ContentRenderHelper.Image> GetContent(string parentId)
    {
        var renderContent = new ContentRenderHelper();
        return renderContent.RenderContent(parentId, Umbraco, Services);
    }

    public ServerSettings GetSettings()
    {

        var settings = new ServerSettings();
        // Any failure is swallowed and leaves the default in place. For example, a missing section
        // makes the cast yield null, and reading from it then throws.
        try
        {
            var config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            var section = config.GetSection("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
            settings.MaxRequest = section.MaxRequestLength;
        }
        catch (Exception)
        {

        }

        return settings;

    }


    public bool UploadFiles(string parentId, string uid, string quality, string resize)
    {

        if (HttpContext.Current.Request.Files.AllKeys.Count() == 0)
        {
            throw new Exception("There are no files in the request!");
        }

        logger.Info(string.Format("{0} Files ready for upload.", HttpContext.Current.Request.Files.AllKeys.Count()));

        // A new hyphen-free GUID gives each request its own folder, so files from separate
        // requests never share a path. Within one request, a repeated file name overwrites the
        // earlier file, because AddFile is given true.
        var guid = Guid.NewGuid().ToString().Replace("-", "");
        var virtualPath = "/Media/FileUpload/" + guid;
        var path = HttpContext.Current.Server.MapPath(virtualPath);
        var appDataPath = HttpContext.Current.Server.MapPath("~/App_Data/Html5Upload/");
        Settings config = null;

        // When both arguments carry the "dashboard_no_config" sentinel, all processing is switched
        // off. Otherwise, the strings are parsed.
        if (quality == "dashboard_no_config" && resize == "dashboard_no_config")
        {
            config = new Settings();
            config.ResizeEnabled = false;
            config.LowerQuality = false;
        }
        else
        {
            config = ParseSettings(resize, quality);
        }

        var fs =  FileSystemProviderManager.Current.GetUnderlyingFileSystemProvider("media");
		if(fs == null) throw new InvalidOperationException("Couldn't locate a Umbraco File System for 'media'. Please contact your System Administrator!");

		fs.DirectoryExists(path);
		fs.DirectoryExists(appDataPath);

        foreach (string filename in HttpContext.Current.Request.Files.AllKeys)
        {

            var httpPostedFile = HttpContext.Current.Request.Files[filename];

            logger.Info(string.Format("Uploading file '{0}' - ContentLength: {1}", httpPostedFile.FileName, httpPostedFile.ContentLength));

            // IsImage tries a GDI+ decode, and anything that fails to decode is stored as a plain
            // file. Both paths rewind the stream, because the test has read it.
            if (IsImage(httpPostedFile.InputStream))
            {
                logger.Info(string.Format("Received file '{0}' is an image", httpPostedFile.FileName));
                ProcessImage(httpPostedFile, path, virtualPath, parentId, uid, config);
            }
            else
            {
                logger.Info(string.Format("Received file '{0}' is an file", httpPostedFile.FileName));
                ProcessFile(httpPostedFile, path, virtualPath, parentId, uid);
            }

        }
        return true;

    }


    /// <summary>
    /// The file is rewound, optionally resized and then quality-changed, then written and
    /// registered as Image media. The media name drops the extension and turns underscores and
    /// hyphens into spaces, so "my_photo-2.jpg" becomes "my photo 2". Errors are logged and
    /// rethrown to the caller.
    /// </summary>
    private bool ProcessImage(HttpPostedFile httpPostedFile, string targetFolder, string virtualPath, string parentId, string userId, Settings config)
    {

        try
        {

            var fileName = GetUploadFileName(httpPostedFile);
            var retPath = Path.Combine(targetFolder, fileName);

            var stream = httpPostedFile.InputStream;

            // Rewinding is needed because IsImage read the stream to its end.
            if (httpPostedFile.InputStream.CanSeek) httpPostedFile.InputStream.Seek(0, SeekOrigin.Begin);

            var image = new ImageProcessing();
           
            if (config.ResizeEnabled)
                stream = image.Resize(stream, config.TargetSize);
            if (config.LowerQuality)
                stream = image.ChangeQuality(stream);

			// The write must start at offset 0 of whichever stream survived processing.
			if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
            var fs = FileSystemProviderManager.Current.GetUnderlyingFileSystemProvider("media");
            fs.AddFile(retPath, stream, true);
            
            var name = Path.GetFileNameWithoutExtension(fileName).Replace("_", " ").Replace("-", " ");
            // int.Parse throws on a non-numeric parentId or uid, which ends the upload.
            var newMedia = Services.MediaService.CreateMedia(name, int.Parse(parentId), "Image", int.Parse(userId));
            newMedia.SetValue("umbracoFile", virtualPath + "/" + fileName);
            Services.MediaService.Save(newMedia, int.Parse(userId), true);

            return true;

        }
        catch (Exception ex)
        {
            logger.Error(ex);
            throw ex;
        }

    }

    /// <summary>
    /// Stores the bytes unchanged and names the File media with the full file name, extension
    /// included.
    /// </summary>
    private bool ProcessFile(HttpPostedFile httpPostedFile, string targetFolder, string virtualPath, string parentId, string userId)
    {
        var fileName = GetUploadFileName(httpPostedFile);
        var retPath = Path.Combine(targetFolder, fileName);

        if (httpPostedFile.InputStream.CanSeek) httpPostedFile.InputStream.Seek(0, SeekOrigin.Begin);
        
        var fs = FileSystemProviderManager.Current.GetUnderlyingFileSystemProvider("media");
        fs.AddFile(retPath, httpPostedFile.InputStream, true);
        
        var newMedia = Services.MediaService.CreateMedia(fileName, int.Parse(parentId), "File", int.Parse(userId));
        newMedia.SetValue("umbracoFile", virtualPath + "/" + fileName);
        Services.MediaService.Save(newMedia, int.Parse(userId), true);

        return true;
    }

    /// <summary>
    /// Path.GetFileName strips any client-supplied directory part. Blank, "." and ".." names are
    /// rejected, so Path.Combine stays inside the target folder.
    /// </summary>
    private static string GetUploadFileName(HttpPostedFile httpPostedFile)
    {
        var fileName = Path.GetFileName(httpPostedFile.FileName);
        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
            throw new InvalidOperationException("The uploaded file has no valid file name.");
        return fileName;
    }


    /// <summary>
    /// "800x600" enables resizing to 800x600. A value with no 'x' or with several leaves resizing
    /// off. With exactly two parts, resizing is enabled even if a part fails to parse, and that
    /// part becomes 0. A quality of "1" or "true", in any case, turns on LowerQuality.
    /// </summary>
    private Settings ParseSettings(string resize, string quality)
    {

        var s = new Settings();
        s.TargetSize = new Size();

        if (!string.IsNullOrEmpty(resize))
        {
            var sizes = resize.Split('x');

            var width = 0;
            var height = 0;

            if (sizes.Length == 2)
            {
                int.TryParse(sizes[0], out width);
                int.TryParse(sizes[1], out height);

                s.ResizeEnabled = true;
                s.TargetSize = new Size(width, height);
            }
        }

        if (!string.IsNullOrEmpty(quality))
        {
            if (quality == "1" || quality.ToLower() == "true")
            {
                s.LowerQuality = true;
            }
        }


        return s;

    }


    /// <summary>
    /// Rewinds, attempts a full decode, and disposes the result at once. Any exception counts as
    /// "not an image".
    /// </summary>
    private bool IsImage(Stream file)
    {

        try
        {
            if (file.CanSeek) file.Seek(0, SeekOrigin.Begin);
            using (var i = System.Drawing.Image.FromStream(file))
            {
                return true;
            }
        }
        catch (Exception)
        {

            return false;
        }

    }

}
