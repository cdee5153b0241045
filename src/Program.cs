/*
 * Starts the Windows Forms app, first setting the working directory to the executable's folder so
 * relative paths resolve there.
 */
using System.Text.Json;
using LanlaZa.CAMair.Api.Protocol.V1;
using LanlaZa.CAMair.Api.Protocol;
using DCAMair.Geometry;

namespace DCAMair
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1(args));
        }
    }
}
