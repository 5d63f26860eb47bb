/*
 * Lists the media items under one parent media node, or the root media items, and turns each
 * image, folder or file into a flat record for the uploader. Each item's document type alias
 * decides its category, and any item with another alias is skipped. Image items also get a
 * thumbnail 120 pixels high: a proportional width is computed from their stored dimensions, and a
 * crop URL is built for that height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using Umbraco.Core.Services;
using Umbraco.Web;

/*Umbraco 7 HTML 5 Drag and Drop Uploader
 * 
 * This class returns the contents of the selected folder and sorts them into the required categorys.
 * The media files are resized and the required url is rendered.
 * 
 */


public class ContentRenderHelper
{
    /// <summary>
    /// One record per listed item. For folders and files, Width and Height stay 0 and ImageUrl
    /// stays empty, because only the image case fills them.
    /// </summary>
    public class Image
    {
        public int Id { get; set; }
        public string ImageUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
    }

    public List<Image> RenderContent(string parentId, UmbracoHelper umbraco, ServiceContext services)
    {

        var parent = umbraco.TypedMedia(parentId);
        var ImageList = new List<Image>();

        IEnumerable<Umbraco.Core.Models.IPublishedContent> contents;

        // The root listing is used when the id does not resolve to published media, or when it is
        // "-1". Root items that TypedMedia cannot resolve are filtered out before projecting, so
        // the listing holds no nulls.
        if (parent == null || parentId == "-1")
        {
            contents = services.MediaService.GetRootMedia()
                .Where(x => umbraco.TypedMedia(x.Id) != null)
                .Select(x => umbraco.TypedMedia(x.Id));
        }
        else
        {
            contents = parent.Children;
        }

        foreach (var current in contents)
        {
            var sourceSize = new Size();
            var targetSize = new Size();
            var source = "";
            var type = "";



            // The alias is lower-cased, so "Image" and "image" both match. Any other alias reaches
            // default, whose continue skips adding a record.
            switch (current.DocumentTypeAlias.ToLower())
            {
                case "image":

                    sourceSize.Width = current.GetPropertyValue<int>("umbracoWidth");
                    sourceSize.Height = current.GetPropertyValue<int>("umbracoHeight");

                    // Example: an 800x600 source gives factor 0.2, so the target size is 160x120.
                    targetSize = CalculateNewHeight(sourceSize, 120);

                    source = current.GetCropUrl(width: null, height: 120);
                    type = "image";
                    break;

                case "folder":
                    type = "folder";
                    break;

                case "file":

                    type = "file";

                    break;
                default:
                    continue;
            }

            // Properties assigned after Add still show up in the list, because Image is a
            // reference type.
            var i = new Image();
            i.Width = targetSize.Width;
            i.Height = targetSize.Height;
            i.ImageUrl = source;
            ImageList.Add(i);
            i.Id = current.Id;
            i.Type = type;
            i.Name = current.Name;

        }

        return ImageList;
    }


    /// <summary>
    /// Keeps the aspect ratio at a fixed height and truncates the width. For example, 333x100 at
    /// height 120 gives 399.6, stored as 399. A source height of 0 gives factor 0, so the width
    /// becomes 0 while the height stays at the target.
    /// </summary>
    private Size CalculateNewHeight(Size sourceSize, int targetHeight)
    {
        //helper, calcula novo tamanho proporcional

        var s = new Size();

        var factor = sourceSize.Height > 0 ? (double)targetHeight / sourceSize.Height : 0;

        s.Height = targetHeight;
        s.Width = (int)(sourceSize.Width * factor);

        return s;
    }
}
