using System;
using System.IO;
using System.Linq;
using SkydriveSDK;
using Xunit;

namespace WP7Audiobook.Tests
{
    public class SkydriveTests
    {
        [Fact]
        public async System.Threading.Tasks.Task ListsFoldersAndFilesWithTheirTypesAndGoesUp()
        {
            string drive = Directory.CreateTempSubdirectory("skydrive-").FullName;
            Directory.CreateDirectory(Path.Combine(drive, "Books", "Inner"));
            File.WriteAllText(Path.Combine(drive, "Books", "book.xml"), "<book/>");
            Environment.SetEnvironmentVariable("WP7_SKYDRIVE", drive);
            try
            {
                var client = new SkydriveClient(null);
                var root = await client.GetFolder("me/skydrive");
                var books = Assert.Single(root);
                Assert.Equal(LiveObjectType.Folder, books.Type);
                Assert.True(books.IsFolder());

                var inside = await client.GetFolder(books.Id);
                Assert.Equal(new[] { "..", "Inner", "book.xml" }, inside.Select(i => i.Name));
                Assert.Equal(new[] { LiveObjectType.Parent, LiveObjectType.Folder, LiveObjectType.File }, inside.Select(i => i.Type));
                Assert.Equal(new[] { true, true, false }, inside.Select(i => i.IsFolder()));

                Assert.Equal("Books", Assert.Single(await client.GoUp()).Name);
                Assert.Null(client.GoUp());
                Assert.IsType<ArgumentException>(Record.Exception(() => { client.GetFolder("file.skydrive!x"); }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WP7_SKYDRIVE", null);
            }
        }
    }
}
