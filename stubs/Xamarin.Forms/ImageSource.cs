// Stand-in for the Xamarin.Forms package: image sources (file, resource, stream, uri); nothing is decoded.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file)
        {
            return new FileImageSource { File = file };
        }

        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            sourceAssembly = sourceAssembly ?? Assembly.GetCallingAssembly();
            return new StreamImageSource
            {
                ResourceId = resource,
                Stream = token => Task.FromResult(sourceAssembly.GetManifestResourceStream(resource))
            };
        }

        public static ImageSource FromStream(Func<Stream> stream)
        {
            return new StreamImageSource { Stream = token => Task.Run(stream, token) };
        }

        public static ImageSource FromUri(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
            {
                throw new ArgumentException("uri is relative");
            }
            return new UriImageSource { Uri = uri };
        }

        public static implicit operator ImageSource(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);
        }
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public static implicit operator FileImageSource(string file)
        {
            return (FileImageSource)FromFile(file);
        }

        public override string ToString()
        {
            return "File: " + File;
        }
    }

    public sealed class StreamImageSource : ImageSource
    {
        internal string ResourceId;

        public Func<CancellationToken, Task<Stream>> Stream { get; set; }

        public override string ToString()
        {
            return ResourceId != null ? "Resource: " + ResourceId : "Stream";
        }
    }

    /// <summary>
    /// The stub only holds the address. The Xamarin.Forms class also has CachingEnabled and
    /// CacheValidity and downloads the image through its own cache.
    /// </summary>
    public sealed class UriImageSource : ImageSource
    {
        public Uri Uri { get; set; }

        public override string ToString()
        {
            return "Uri: " + Uri;
        }
    }
}
