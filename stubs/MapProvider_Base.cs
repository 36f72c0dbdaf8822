// Stand-in for the Welririx GIS host's MapProvider_Base: the template a map provider overrides,
// with one public call for each protected step, as the host makes them.
using System;
using System.IO;

namespace Welririx.GIS.MapProvider
{
    public abstract class MapProvider_Base : IDisposable
    {
        public string TileCacheDirectory { get; set; }
        public string TileExtension { get; set; }

        public abstract bool IsStateless { get; }

        public abstract MapResult Init(string serverConfigFile);

        protected abstract MapResult GenerateMapImage(string[] datasets, MapExtent imageExtent, int width, int height, string filePath);

        protected abstract MapResult GenerateTileImage(string dataset, MapExtent imageExtent, string tileImagePath, bool createTileDirectory, int tileSize);

        protected abstract MapResult GenerateMapLegend(string[] datasets, string legendPath);

        public abstract MapResult GetFeatures(ref string query);

        public abstract MapConfigHelp GetConfigHelp();

        public abstract void Dispose();

        protected virtual void OnSet<T>(string name, T value)
        {
        }

        /// <summary>
        /// Creates the folder under TileCacheDirectory that the tile file will be written to.
        /// </summary>
        protected void CreateFileDirectory(string tileImagePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(TileCacheDirectory, tileImagePath)));
        }

        public MapResult GetMapImage(string[] datasets, MapExtent imageExtent, int width, int height, string filePath)
        {
            return GenerateMapImage(datasets, imageExtent, width, height, filePath);
        }

        public MapResult GetTileImage(string dataset, MapExtent imageExtent, string tileImagePath, bool createTileDirectory, int tileSize)
        {
            return GenerateTileImage(dataset, imageExtent, tileImagePath, createTileDirectory, tileSize);
        }

        public MapResult GetMapLegend(string[] datasets, string legendPath)
        {
            return GenerateMapLegend(datasets, legendPath);
        }

        public void Set<T>(string name, T value)
        {
            OnSet(name, value);
        }
    }
}
