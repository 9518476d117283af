/*
 * Reads embedded manifest resources from the assembly set in the static ResourceInfo.Assembly,
 * which must be assigned before any load. LoadResource opens the named stream and hands it to a
 * loader, and LoadResourceBytes copies it into a byte array.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ELVIRO;

public class ResourceInfo
{
    public ResourceInfo()
    {
    }
    
    public ResourceInfo(string path)
    {
        Path = path;
    }

    public static Assembly Assembly { get; set; }


    public string Path { get; set; }

    public override string ToString() => Path;
}

public static class ResourceLoader
{
    public static T LoadResource<T>(ResourceInfo resource, Func<Stream, T> loader)
    {
        // The stream is disposed once loader returns, so the loader must finish reading and must
        // not keep it.
        using var stream = ResourceInfo.Assembly.GetManifestResourceStream(resource.Path);
        if (stream is null)
        {
            throw new ArgumentException($"Resource '{resource}' not found in the executing assembly.", nameof(resource));
        }

        return loader(stream);
    }
    
    public static byte[] LoadResourceBytes(ResourceInfo resourceName)
    {
        return LoadResource(resourceName, stream =>
        {
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        });
    }
}
