using System;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.PrintDocket
{
    internal static class DocketPdfBuilder
    {
        public static string CreatePdf(Session session, Ticket ticket, Customer customer, ExtDriver driver, string jasperFile, out string message) { throw new NotImplementedException(); }
        public static string CreatePdfForOverweightNotice(ExtDriverOffence offence, string jasperFile, out string message) { throw new NotImplementedException(); }
    }
}
