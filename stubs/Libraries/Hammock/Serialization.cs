// Stand-in for Hammock.Serialization (Hammock REST library): writes a request's attached files as
// a multipart/form-data body. Files are read from the phone's isolated storage.
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Hammock.Serialization
{
    internal class PostedFile
    {
        public string Name;
        public string FileName;
        public string FilePath;

        internal static HttpContent Multipart(IEnumerable<PostedFile> files)
        {
            var content = new MultipartFormDataContent { HeaderEncodingSelector = (header, part) => Encoding.UTF8 };
            foreach (PostedFile file in files)
            {
                var part = new ByteArrayContent(file.Read());
                part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                part.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=" + Quote(file.Name) + "; filename=" + Quote(file.FileName));
                content.Add(part);
            }
            return content;
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private byte[] Read()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            using (IsolatedStorageFileStream stream = store.OpenFile(FilePath, FileMode.Open, FileAccess.Read))
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
