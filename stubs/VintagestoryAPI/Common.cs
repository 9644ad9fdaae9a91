// Stands in for the Vintage Story API (VintagestoryAPI.dll): the common types that the mod calls,
// with the client's assets read from a folder and its log written to the console.
using System;
using System.IO;
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable();

    public delegate bool ActionConsumable<T>(T t);

    public enum EnumAppSide
    {
        Server,
        Client
    }

    public enum EnumGameMode
    {
        Guest,
        Survival,
        Creative,
        Spectator
    }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide)
        {
            return true;
        }

        public virtual void StartClientSide(ICoreClientAPI api)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; private set; }

        public AssetLocation(string domain, string path)
        {
            Domain = domain;
            Path = path;
        }

        public AssetLocation Clone()
        {
            return new AssetLocation(Domain, Path);
        }

        /// <summary>
        /// Adds the prefix to the path, unless the path starts with it already.
        /// </summary>
        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix))
            {
                Path = prefix + Path;
            }
            return this;
        }

        public override string ToString() => Domain + ":" + Path;
    }

    public class Asset
    {
        public AssetLocation Location { get; }
        public byte[] Data { get; }

        public Asset(AssetLocation location, byte[] data)
        {
            Location = location;
            Data = data;
        }
    }

    public class AssetManager
    {
        private readonly string assetsPath;

        public AssetManager(string assetsPath)
        {
            this.assetsPath = assetsPath;
        }

        /// <summary>
        /// The asset at assets/&lt;domain&gt;/&lt;path&gt;, with its bytes when loadAsset is set, or null when there is no such file.
        /// </summary>
        public Asset TryGet(AssetLocation location, bool loadAsset = true)
        {
            var file = System.IO.Path.Combine(assetsPath, location.Domain, location.Path);
            if (!File.Exists(file))
            {
                return null;
            }
            return new Asset(location, loadAsset ? File.ReadAllBytes(file) : null);
        }
    }

    public class Logger
    {
        public void Notification(string format, params object[] args) => Log("Notification", format, args);

        public void Warning(string format, params object[] args) => Log("Warning", format, args);

        public void Error(string format, params object[] args) => Log("Error", format, args);

        private static void Log(string level, string format, object[] args)
        {
            Console.WriteLine("[" + level + "] " + string.Format(format, args));
        }
    }
}
