// Stand-in for the game's asset packs: a store of packed art by location, here holding no assets.
using System;
using System.Collections.Generic;
using System.IO;

namespace AssetPack.Common
{
    public class CatalogAsset
    {
        public string name = "";
    }

    public class Catalog
    {
        public Dictionary<string, CatalogAsset> assets = new();
    }

    public class ContainerObject
    {
        public string Identifier = "";
    }

    public class Container
    {
        public List<ContainerObject> Objects = new();
    }
}

namespace AssetPack.Runtime
{
    using AssetPack.Common;

    public sealed class AssetPackRuntimeStore : IDisposable
    {
        public enum StoreLocation
        {
            Internal,
            External
        }

        public AssetPackRuntimeStore(string identifier, StoreLocation location)
        {
        }

        public static string BasePathForLocation(StoreLocation location) =>
            Path.Combine(UnityEngine.Application.persistentDataPath, "AssetPacks", location.ToString());

        /// <summary>The pack's assets by identifier: none, the art is absent.</summary>
        public Catalog Catalog() => new();

        public Container Container() => new();

        public void Dispose()
        {
        }
    }
}
