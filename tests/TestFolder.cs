using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VNAExtractor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VNAExtractor.Tests
{
    /// <summary>
    /// ConfigurationHandler reads the current directory once, so every test runs in one folder with
    /// its own settings, a log folder "logs" and the output file "position.txt".
    /// </summary>
    internal static class TestFolder
    {
        public const string Logs = "logs";
        public const string Output = "position.txt";

        static TestFolder()
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vnaextractor-tests-" + Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(root, "appsettings.json"),
                "{ \"AppSettings\": { \"SearchDirectory\": \"logs\", \"OutputFile\": \"position.txt\", \"CheckInterval\": 3000 } }");
            File.Copy(Path.Combine(here, "testdefinitions.json"), Path.Combine(root, "formatdefinitions.json"));
            Directory.SetCurrentDirectory(root);
        }

        /// <summary>Starts over with an empty log folder and no output file.</summary>
        public static void Reset()
        {
            if (Directory.Exists(Logs))
                Directory.Delete(Logs, true);
            Directory.CreateDirectory(Logs);
            File.Delete(Output);
        }

        public static string Message(string time, string dataOut) =>
            $"2026-12-18 {time} Data received: START>><?xml version=\"1.0\" encoding=\"UTF-8\"?><ROOT>" +
            $"<SETEVT ServerDate=\"18.12.2026\" ServerTime=\"{time}\"/>{dataOut}</ROOT>\n";

        public static string Rack(string time, string place) =>
            Message(time, $"<DataOut dds=\"A1\"><FMT01><LAGERPLATZ>{place}</LAGERPLATZ></FMT01></DataOut>");

        public static void Log(params string[] messages) =>
            File.AppendAllText(Path.Combine(Logs, "scanner.log"), string.Concat(messages));

        /// <summary>Opens the window as Main does and shows it.</summary>
        public static Form1 Open()
        {
            var form = new Form1();
            form.Show();
            Pump(200);
            return form;
        }

        public static T Get<T>(Form1 form, string field) =>
            (T)typeof(Form1).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

        public static void Pump(int milliseconds)
        {
            WaitFor(() => false, milliseconds);
        }

        /// <summary>Keeps the window's messages flowing until the condition holds or time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static string? ReadOutput() => File.Exists(Output) ? File.ReadAllText(Output) : null;
    }
}
