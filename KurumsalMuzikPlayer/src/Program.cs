/*
 * Chooses the process mode from the command line: without --ui it runs the engine, otherwise the
 * UI, passing whether --gizli is present.
 */
using System;
using System.Globalization;
using KurumsalMuzikPlayer.Engine;
using KurumsalMuzikPlayer.Ui;

namespace KurumsalMuzikPlayer
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var a = new Args(args);
            if (!a.Has("--ui"))
            {
                return EngineProgram.Run(a);
            }
            return UiProgram.Run(a.Has("--gizli"));
        }
    }

    sealed class Args
    {
        readonly string[] _args;

        public Args(string[] args)
        {
            _args = args;
        }

        public bool Has(string name) => Array.IndexOf(_args, name) >= 0;

        public string Value(string name)
        {
            int i = Array.IndexOf(_args, name);
            // Returns null when the name is absent or is the last argument, so a trailing flag
            // with no value counts as missing.
            return i >= 0 && i + 1 < _args.Length ? _args[i + 1] : null;
        }

        public double Number(string name, double fallback)
        {
            double d;
            // Commas become dots before invariant parsing, so "0,5" and "0.5" both give 0.5;
            // missing or unparsable values give fallback.
            return double.TryParse(Value(name)?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
        }
    }
}
