/*
 * Reads command-line flags into an Options object by scanning arguments left to right. Value flags
 * consume the following argument, and unrecognized arguments are ignored.
 */
using System.IO;

namespace FreightTrain.Launcher
{
    class Options
    {
        public string Feed = "https://updates.example/";
        public string Root;
        public string Shot;
        public string ShotProgress;
        public string Auto;
        public bool NoSelfUpdate;
        public bool Updated;
        public string[] Raw = new string[0];
        /// <summary>
        /// Test mode is on exactly when --root was given.
        /// </summary>
        public bool Test { get { return Root != null; } }

        public static Options Parse(string[] a)
        {
            Options o = new Options();
            o.Raw = a;
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i];
                // A value flag given last gets null here, and for --root Path.GetFullPath then
                // throws.
                string v = i + 1 < a.Length ? a[i + 1] : null;
                if (k == "--feed") { o.Feed = v; i++; }
                else if (k == "--root") { o.Root = Path.GetFullPath(v); i++; }
                else if (k == "--shot") { o.Shot = v; i++; }
                else if (k == "--shot-progress") { o.ShotProgress = v; i++; }
                else if (k == "--auto") { o.Auto = v; i++; }
                else if (k == "--no-self-update") o.NoSelfUpdate = true;
                else if (k == "--updated") o.Updated = true;
            }
            return o;
        }
    }
}
