/*
 * Runs MapProvider_OGC from the command line. Main needs at least three arguments: CONFIG,
 * TILECACHEDIR and COMMAND. It builds the provider with that cache directory and the "png"
 * extension, calls Init with the config path, and hands the command to Run, which makes one
 * provider call. Print reports each result as its messages or "ok". Too few arguments print the
 * usage text and exit with 2; any exception prints a one-line error and exits with 1.
 */
using System;
using System.IO;
using System.Linq;
using Welririx.GIS;
using Welririx.GIS.MapProvider;

namespace MapProviderOgc.Example
{
    /// <summary>
    /// Does the host's part: creates MapProvider_OGC, sets its tile cache, calls Init and runs one job.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage: MapProviderOgc.Example.exe CONFIG TILECACHEDIR COMMAND [ARGS]
  map DATASETS MINX,MINY,MAXX,MAXY WIDTH HEIGHT FILE
  tile DATASET MINX,MINY,MAXX,MAXY SIZE TILEPATH
  legend DATASETS FILE
  features QUERYFILE
  confighelp
  refresh";

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                // The using block disposes the provider after the command, even when Run throws.
                // Messages from Init are only printed, so Run still executes after a failed Init.
                using (var provider = new MapProvider_OGC { TileCacheDirectory = args[1], TileExtension = "png" })
                {
                    Print("Init", provider.Init(args[0]));
                    Run(provider, args[2], args.Skip(3).ToArray());
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Newlines are replaced by spaces so the error stays on one line, including the
                // usage text an unknown command carries.
                Console.Error.WriteLine("error: " + ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }

        private static void Run(MapProvider_OGC provider, string command, string[] a)
        {
            switch (command)
            {
                case "map":
                    Print(command, provider.GetMapImage(a[0].Split(','), Extent(a[1]), int.Parse(a[2]), int.Parse(a[3]), a[4]));
                    break;
                case "tile":
                    // The command line gives SIZE before TILEPATH, but the call takes the path
                    // before the size. So a[3] is the path and a[2] is the size.
                    Print(command, provider.GetTileImage(a[0], Extent(a[1]), a[3], true, int.Parse(a[2])));
                    break;
                case "legend":
                    Print(command, provider.GetMapLegend(a[0].Split(','), a[1]));
                    break;
                case "features":
                    string query = File.ReadAllText(a[0]);
                    // The query goes by ref, so whatever text the provider leaves in it is printed
                    // after the result line.
                    Print(command, provider.GetFeatures(ref query));
                    Console.WriteLine(query);
                    break;
                case "confighelp":
                    MapConfigHelp help = provider.GetConfigHelp();
                    foreach (var d in help.Datasets)
                        Console.WriteLine("dataset {0}: wfs={1} wms={2} featureid={3} datalink={4} fields={5}",
                            d.Name, d.WfsFeatureTypeName, d.WmsLayerName, d.FeatureID, d.DataLink, string.Join(",", d.AllFields));
                    Console.WriteLine("otherinfo: " + help.OtherInfo);
                    Console.WriteLine("fullextent: " + help.FullExtent.ToXML("FULLEXTENT"));
                    break;
                case "refresh":
                    provider.Set("RefreshServiceCapabilities", true);
                    // The printed path is built from TileCacheDirectory, e.g. TILECACHEDIR "cache"
                    // gives cache\OGCCache.xml.
                    Console.WriteLine("refresh: " + Path.Combine(provider.TileCacheDirectory, "OGCCache.xml") + " written");
                    break;
                default:
                    throw new ArgumentException("unknown command " + command + Environment.NewLine + Usage);
            }
        }

        /// <summary>
        /// Splits "MINX,MINY,MAXX,MAXY" and passes the four strings unparsed, so "0,0,10,5" gives
        /// MapExtent("0","0","10","5"). With fewer than four parts the index throws, and Main
        /// reports it.
        /// </summary>
        private static MapExtent Extent(string corners)
        {
            string[] c = corners.Split(',');
            return new MapExtent(c[0], c[1], c[2], c[3]);
        }

        private static void Print(string step, MapResult result)
        {
            // Several messages are joined with "; ". An empty list prints, for example, "map: ok".
            Console.WriteLine("{0}: {1}", step, result.Messages.Any() ? string.Join("; ", result.Messages) : "ok");
        }
    }
}
