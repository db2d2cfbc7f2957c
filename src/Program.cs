using System;
using WeighbridgeModule.Config;

namespace WeighbridgeModule
{
    /// <summary>
    /// The start of the program.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The program's settings.
        /// </summary>
        public static AppConfig Settings { get; set; } = new AppConfig();

        [STAThread]
        static void Main(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
