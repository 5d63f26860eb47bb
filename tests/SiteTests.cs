/*
 * Runs the example site in its own process on a throw-away copy and tests the plug-in's back
 * office API over HTTP. SiteFixture is an xUnit class fixture, so one server serves every test in
 * SiteTests. It seeds the media store with a root folder 1001 and a root video 1002 and polls
 * GetSettings until the site answers. The tests then upload multipart forms, read GetContent
 * listings and inspect the files stored under Media/FileUpload in the copy. Dispose stops the
 * server and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

// Starts example/start on a copy of the example site, on free loopback ports, and stops it afterwards.
public class SiteFixture : IDisposable
{
    public readonly string Site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public readonly HttpClient Client = new HttpClient();
    readonly Process server;

    public SiteFixture()
    {
        var example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
        Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
        // Copying relies on the cp command, just as starting and stopping rely on bash and kill,
        // so these tests need a Unix-like host.
        Process.Start("cp", "-r \"" + example + "/bin\" \"" + example + "/Global.asax\" \"" + example + "/Web.config\" \"" + Site + "\"").WaitForExit();
        // The tests depend on these ids: uploads go into folder 1001, and the root listing must
        // show 1001 but not the video 1002.
        File.WriteAllText(Path.Combine(Site, "App_Data/media.json"),
            "[{\"Id\": 1001, \"ParentId\": -1, \"Name\": \"Photos\", \"MediaTypeAlias\": \"Folder\"}," +
            " {\"Id\": 1002, \"ParentId\": -1, \"Name\": \"Clip\", \"MediaTypeAlias\": \"Video\"}]");
        var port = FreePorts();
        var start = new ProcessStartInfo("bash", "\"" + example + "/start\" " + port) { UseShellExecute = false };
        // The start script receives the site folder and NO_BUILD through its environment and the
        // port as its argument.
        start.EnvironmentVariables["SITE"] = Site;
        start.EnvironmentVariables["NO_BUILD"] = "1";
        server = Process.Start(start);
        Client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/umbraco/backoffice/MediaUploader/Html5FileUpload/");
        // The loop waits up to 120 tries of 500 ms, about a minute. A refused connection surfaces
        // from Result as an AggregateException and is swallowed; if the site never answers, the
        // loop just ends and the tests fail on their own requests.
        for (var tries = 0; tries < 120; tries++)
        {
            try
            {
                if (Client.GetAsync("GetSettings").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(500);
        }
    }

    // A free port whose next one, for fastcgi-mono-server4, is free too.
    static int FreePorts()
    {
        while (true)
        {
            // Port 0 lets the system pick a free port; if binding the following port throws, the
            // loop tries again with a new pick.
            var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            var port = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                var second = new TcpListener(IPAddress.Loopback, port + 1);
                second.Start();
                second.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
            finally
            {
                first.Stop();
            }
        }
    }

    public void Dispose()
    {
        // Sends SIGTERM through kill instead of Process.Kill and waits for the server to exit
        // before its folder is deleted.
        Process.Start("kill", "-TERM " + server.Id).WaitForExit();
        server.WaitForExit();
        Directory.Delete(Site, true);
    }
}

public class SiteTests : IClassFixture<SiteFixture>
{
    readonly SiteFixture site;

    public SiteTests(SiteFixture site)
    {
        this.site = site;
    }

    HttpResponseMessage Upload(string query, params string[] files)
    {
        var form = new MultipartFormDataContent();
        for (var i = 0; i < files.Length; i++)
        {
            // Names ending in .jpg get an 800x600 JPEG; any other name gets two fixed bytes that
            // are no image.
            var bytes = files[i].EndsWith(".jpg") ? ImageProcessingTests.MakeImage(800, 600, ImageFormat.Jpeg).ToArray() : new byte[] { 104, 105 };
            // Fields are named file0, file1 and so on, each carrying the given file name.
            form.Add(new ByteArrayContent(bytes), "file" + i, files[i]);
        }
        return site.Client.PostAsync("UploadFiles?" + query, form).Result;
    }

    List<ContentRenderHelper.Image> GetContent(int parentId)
    {
        return JsonConvert.DeserializeObject<List<ContentRenderHelper.Image>>(site.Client.GetStringAsync("GetContent?parentId=" + parentId).Result);
    }

    Size StoredSize(string name)
    {
        // Single requires exactly one stored file with that name, and its folder must be named by
        // 32 hex digits.
        var file = Directory.GetFiles(Path.Combine(site.Site, "Media/FileUpload"), name, SearchOption.AllDirectories).Single();
        Assert.Matches("^[0-9a-f]{32}$", Path.GetFileName(Path.GetDirectoryName(file)));
        using (var image = Image.FromFile(file)) return image.Size;
    }

    [Fact]
    public void GetSettingsGivesTheLargestUploadOfWebConfig()
    {
        Assert.Equal("{\"MaxRequest\":51200}", site.Client.GetStringAsync("GetSettings").Result);
    }

    [Fact]
    public void UploadFilesStoresAResizedImageAndAFileThatGetContentLists()
    {
        // The 800x600 photo must be stored fitted into 200x200, at 200x150, and the text file must
        // be stored beside it.
        var response = Upload("parentId=1001&uid=0&quality=1&resize=200x200", "my_photo-1.jpg", "notes-a.txt");
        Assert.Equal("true", response.Content.ReadAsStringAsync().Result);
        Assert.Equal(new Size(200, 150), StoredSize("my_photo-1.jpg"));

        var content = GetContent(1001);
        var image = content.Single(x => x.Type == "image");
        // The listing turns my_photo-1.jpg into the name my photo 1 and reports 160x120 with a
        // crop URL asking for height 120, while the text file keeps its full name.
        Assert.Equal("my photo 1", image.Name);
        Assert.Equal(new Size(160, 120), new Size(image.Width, image.Height));
        Assert.Matches("^/Media/FileUpload/[0-9a-f]{32}/my_photo-1.jpg\\?height=120$", image.ImageUrl);
        Assert.Equal("notes-a.txt", content.Single(x => x.Type == "file").Name);

        var root = GetContent(-1);
        Assert.Equal("folder", root.Single(x => x.Id == 1001).Type);
        Assert.DoesNotContain(root, x => x.Id == 1002);
    }

    [Fact]
    public void UploadFilesWithNoConfigStoresTheImageAtItsOwnSize()
    {
        // With dashboard_no_config as quality and resize, the image must be stored at its own
        // 800x600.
        Upload("parentId=-1&uid=0&quality=dashboard_no_config&resize=dashboard_no_config", "unchanged.jpg").EnsureSuccessStatusCode();
        Assert.Equal(new Size(800, 600), StoredSize("unchanged.jpg"));
    }

    [Fact]
    public void UploadFilesWithNoFileFails()
    {
        // With no files at all, the call must fail with status 500 and the error message in its
        // body.
        var response = Upload("parentId=-1&uid=0&quality=1&resize=200x200");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("There are no files in the request!", response.Content.ReadAsStringAsync().Result);
    }
}
