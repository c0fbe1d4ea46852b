/*
 * Starts a WPF application that shows a Viewer window and, if given, opens the first command-line
 * argument.
 */
using System;
using System.Windows;

namespace RenriZo
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            var viewer = new Viewer();
            if (args.Length > 0)
                viewer.Window.Loaded += (s, e) => viewer.Open(args[0]);
            app.Run(viewer.Window);
        }
    }
}
