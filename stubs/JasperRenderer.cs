// Stand-in for the Jasper report engine, which can't run here (filled by the issue "Docket and overweight-notice PDFs").
namespace WeighbridgeModule.JasperPrinting
{
    internal static class JasperRenderer
    {
    }
}
