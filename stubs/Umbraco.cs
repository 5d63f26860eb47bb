// Stand-in for the Umbraco 7 host, not the host: only the members that the plug-in calls.
// Media are kept in the site's App_Data/media.json, files are written to the site's folders,
// and the back office's sign-in is not rebuilt: every call is let through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Http;
using Newtonsoft.Json;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Core.Models
{
    public interface IPublishedContent
    {
        int Id { get; }
        string Name { get; }
        string DocumentTypeAlias { get; }
        IEnumerable<IPublishedContent> Children { get; }
    }

    public class Media : IPublishedContent
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        public string MediaTypeAlias { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        string IPublishedContent.DocumentTypeAlias
        {
            get { return MediaTypeAlias; }
        }

        [JsonIgnore]
        public IEnumerable<IPublishedContent> Children
        {
            get { return MediaService.Site.Under(Id); }
        }

        public void SetValue(string alias, object value)
        {
            Properties[alias] = value;
        }
    }
}

namespace Umbraco.Core.Services
{
    public class ServiceContext
    {
        public MediaService MediaService
        {
            get { return MediaService.Site; }
        }
    }

    public class MediaService
    {
        static readonly Lazy<MediaService> site = new Lazy<MediaService>(() => new MediaService(HostingEnvironment.MapPath("~/App_Data/media.json")));
        readonly string file;
        readonly List<Media> items;

        public static MediaService Site
        {
            get { return site.Value; }
        }

        MediaService(string file)
        {
            this.file = file;
            items = File.Exists(file) ? JsonConvert.DeserializeObject<List<Media>>(File.ReadAllText(file)) : new List<Media>();
        }

        public IEnumerable<Media> GetRootMedia()
        {
            return Under(-1);
        }

        internal List<Media> Under(int parentId)
        {
            lock (items) return items.Where(x => x.ParentId == parentId).ToList();
        }

        internal Media Find(int id)
        {
            lock (items) return items.FirstOrDefault(x => x.Id == id);
        }

        public Media CreateMedia(string name, int parentId, string mediaTypeAlias, int userId)
        {
            return new Media { Name = name, ParentId = parentId, MediaTypeAlias = mediaTypeAlias };
        }

        /// <summary>
        /// userId and raiseEvents are ignored here and no events are raised, whereas Umbraco's
        /// MediaService.Save raises its Saving and Saved events when raiseEvents is true.
        /// </summary>
        public void Save(Media media, int userId, bool raiseEvents)
        {
            object path;
            if (media.Properties.TryGetValue("umbracoFile", out path))
            {
                try
                {
                    using (var image = System.Drawing.Image.FromFile(HostingEnvironment.MapPath(path.ToString())))
                    {
                        media.SetValue("umbracoWidth", image.Width);
                        media.SetValue("umbracoHeight", image.Height);
                    }
                }
                catch (Exception)
                {
                    // not an image: the host sets no size for it
                }
            }
            lock (items)
            {
                if (media.Id == 0)
                {
                    media.Id = items.Select(x => x.Id).DefaultIfEmpty(1000).Max() + 1;
                    items.Add(media);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonConvert.SerializeObject(items, Formatting.Indented));
            }
        }
    }
}

namespace Umbraco.Core.IO
{
    public class FileSystemProviderManager
    {
        public static readonly FileSystemProviderManager Current = new FileSystemProviderManager();

        public PhysicalFileSystem GetUnderlyingFileSystemProvider(string alias)
        {
            return alias == "media" ? new PhysicalFileSystem() : null;
        }
    }

    public class PhysicalFileSystem
    {
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// The path is used as given, relative to the process's working directory, whereas
        /// Umbraco's PhysicalFileSystem resolves a relative path against its media root folder.
        /// </summary>
        public void AddFile(string path, Stream stream, bool overrideIfExists)
        {
            if (!overrideIfExists && File.Exists(path)) throw new InvalidOperationException("A file at path '" + path + "' already exists.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var target = File.Create(path)) stream.CopyTo(target);
        }
    }
}

namespace Umbraco.Web
{
    public class UmbracoHelper
    {
        public IPublishedContent TypedMedia(object id)
        {
            int value;
            return int.TryParse(Convert.ToString(id), out value) ? MediaService.Site.Find(value) : null;
        }
    }

    public static class PublishedContentExtensions
    {
        public static T GetPropertyValue<T>(this IPublishedContent content, string alias)
        {
            object value;
            return ((Media)content).Properties.TryGetValue(alias, out value) ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
        }

        public static string GetCropUrl(this IPublishedContent content, int? width = null, int? height = null)
        {
            var query = (width.HasValue ? "&width=" + width : "") + (height.HasValue ? "&height=" + height : "");
            return content.GetPropertyValue<string>("umbracoFile") + (query == "" ? "" : "?" + query.Substring(1));
        }
    }
}

namespace Umbraco.Web.Mvc
{
    public class PluginControllerAttribute : Attribute
    {
        /// <summary>
        /// areaName is dropped here, whereas Umbraco keeps it as the attribute's AreaName and
        /// routes the plug-in's controllers under that area.
        /// </summary>
        public PluginControllerAttribute(string areaName)
        {
        }
    }
}

namespace Umbraco.Web.WebApi
{
    public abstract class UmbracoAuthorizedApiController : ApiController
    {
        public UmbracoHelper Umbraco
        {
            get { return new UmbracoHelper(); }
        }

        public ServiceContext Services
        {
            get { return new ServiceContext(); }
        }
    }
}
