/*
 * Pairs a shapefile base name with the layer it is imported into.
 */
namespace PRIVOVIO.DeLorme_MassImport
{
    class DifferentLayerName
    {
        public string FileName { get; set; }
        public string LayerName { get; set; }
    }
}
