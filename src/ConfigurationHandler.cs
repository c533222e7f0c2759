/*
 * Loads appsettings.json and formatdefinitions.json once from the current working directory, not
 * the executable's folder, and exposes the required settings. A missing key throws
 * InvalidOperationException; a missing JSON file makes the first access fail.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace VNAExtractor
{
    public static class ConfigurationHandler
    {
        public static IConfiguration Configuration { get; }

        static ConfigurationHandler()
        {
            Configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("formatdefinitions.json", optional: false, reloadOnChange: true)
                .Build();
        }

        public static string SearchDirectory => Configuration["AppSettings:SearchDirectory"] 
            ?? throw new InvalidOperationException("SearchDirectory not configured");

        public static string OutputFile => Configuration["AppSettings:OutputFile"] 
            ?? throw new InvalidOperationException("OutputFile not configured");

        /// <summary>
        /// The value is in milliseconds, since callers divide it by 1000. It is parsed on every
        /// read, so non-numeric text throws FormatException.
        /// </summary>
        public static int CheckInterval => int.Parse(Configuration["AppSettings:CheckInterval"] 
            ?? throw new InvalidOperationException("CheckInterval not configured"));
    }
}
