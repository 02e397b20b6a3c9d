using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelveVio;

internal static class Storage
{
    public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// Resolves a relative path with forward slashes to the full Windows path inside root, and
    /// refuses any path that would leave it.
    /// </summary>
    public static string Under(string root,string relative)
    {
        var baseDir=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full=Path.GetFullPath(Path.Combine(baseDir,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(full!=baseDir&&!full.StartsWith(baseDir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Percorso fuori dall'installazione.");
        return full;
    }
    /// <summary>
    /// Reads share delete, so another process's Write can replace the file while it is being read.
    /// </summary>
    public static T? Read<T>(string path){if(!File.Exists(path))return default;using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);return JsonSerializer.Deserialize<T>(file,Json);}
    public static void Atomic<T>(string path,T value)=>Write(path,JsonSerializer.SerializeToUtf8Bytes(value,Json));
    public static void AtomicText(string path,string text)=>Write(path,new UTF8Encoding(false).GetBytes(text));
    /// <summary>
    /// The whole content goes to a flushed temporary file beside the target, which then replaces it,
    /// so a reader sees either the old or the new file, never part of one.
    /// </summary>
    static void Write(string path,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){file.Write(bytes);file.Flush(true);}File.Move(temp,path,true);}
        finally{File.Delete(temp);}
    }
    public static async Task<string> Hash(string path,Action<long>? bytes,CancellationToken ct)
    {
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,true);var buffer=new byte[1<<20];int n;
        while((n=await input.ReadAsync(buffer,ct))>0){hash.AppendData(buffer,0,n);bytes?.Invoke(n);}
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
    public static string RealPath(string path)
    {
        var full=Path.GetFullPath(path);FileSystemInfo info=Directory.Exists(full)?new DirectoryInfo(full):new FileInfo(full);
        return info.ResolveLinkTarget(true)?.FullName??full;
    }
    /// <summary>
    /// Refuses a path when it, or any folder above it, is a symbolic link or a junction.
    /// </summary>
    public static void CheckLinks(string path)
    {
        for(var current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))
            if((File.Exists(current)||Directory.Exists(current))&&File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Collegamento non consentito: "+current);
    }
    public static void DeleteTree(string root,string relative)
    {
        var path=Under(root,relative);if(!Directory.Exists(path))return;
        CheckLinks(path);Directory.Delete(path,true);
    }
}
internal static class Diagnostics
{
    /// <summary>
    /// Appends one line to Logs/bootstrap.log; past 1 MiB the log moves to bootstrap.log.previous.
    /// A log that cannot be written never stops the caller.
    /// </summary>
    public static void Event(string root,string name)
    {
        try
        {
            var log=Storage.Under(root,"Logs/bootstrap.log");Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            if(File.Exists(log)&&new FileInfo(log).Length>1<<20)File.Move(log,log+".previous",true);
            using var file=new FileStream(log,FileMode.Append,FileAccess.Write,FileShare.ReadWrite|FileShare.Delete);
            file.Write(Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O")+" "+Environment.ProcessId+" "+name+Environment.NewLine));
        }
        catch(Exception e)when(e is IOException or UnauthorizedAccessException){}
    }
}
