/*
 * Turns the update server's JSON version list into a Manifest. Parse deserializes it into a
 * dictionary and copies known keys through the Str and Num helpers. It also gathers the optional
 * parts, notes and nested launcher entry. A missing version or file, or parts whose sizes do not
 * sum to the top-level size, rejects the whole document by throwing. Resolve later turns file
 * names into absolute addresses against the base address that Parse stores.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FreightTrain.Launcher
{
    class Manifest
    {
        public string Version;
        public string File;
        public string Sha256;
        public string Date;
        public long Size;
        public List<string> Notes = new List<string>();
        public List<Piece> Parts = new List<Piece>();
        public string LauncherVersion;
        public string LauncherFile;
        public string LauncherSha256;

        /// <summary>
        /// Missing keys and JSON nulls give null, and numbers are formatted with the invariant
        /// culture, so a size of 1.5 becomes "1.5" on any locale.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; }
        /// <summary>
        /// Missing or null keys give 0, a numeric string such as "42" is accepted, and non-numeric
        /// text makes Convert throw.
        /// </summary>
        static long Num(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0; }

        public static Manifest Parse(string json, Uri baseUri)
        {
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            Manifest m = new Manifest();
            m.BaseUri = baseUri;
            m.Version = Str(d, "version");
            m.File = Str(d, "file");
            m.Sha256 = Str(d, "sha256");
            m.Date = Str(d, "date");
            m.Size = Num(d, "size");
            object parts;
            if (d.TryGetValue("parts", out parts) && parts is System.Collections.IEnumerable)
            {
                long total = 0;
                foreach (object o in (System.Collections.IEnumerable)parts)
                {
                    Dictionary<string, object> p = o as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped and add nothing to the total.
                    if (p == null) continue;
                    Piece piece = new Piece { File = Str(p, "file"), Size = Num(p, "size") };
                    m.Parts.Add(piece);
                    total += piece.Size;
                }
                // For example, parts of 100 and 50 require a size of 150. An empty or absent parts
                // list skips this check.
                if (m.Parts.Count > 0 && total != m.Size) throw new Exception("The update server sent an invalid version list (parts don't add up).");
            }
            // This runs after the parts loop, so a parts mismatch is reported before a missing
            // version or file.
            if (string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.File)) throw new Exception("The update server sent an invalid version list.");
            object notes;
            // A bare string is enumerable over its characters, so it is excluded and notes must be
            // a JSON array.
            if (d.TryGetValue("notes", out notes) && notes is System.Collections.IEnumerable && !(notes is string))
                foreach (object o in (System.Collections.IEnumerable)notes) m.Notes.Add(Convert.ToString(o));
            object l;
            if (d.TryGetValue("launcher", out l) && l is Dictionary<string, object>)
            {
                Dictionary<string, object> le = (Dictionary<string, object>)l;
                m.LauncherVersion = Str(le, "version");
                m.LauncherFile = Str(le, "file");
                m.LauncherSha256 = Str(le, "sha256");
            }
            return m;
        }

        public Uri BaseUri;
        public Uri Resolve(string f) { return new Uri(BaseUri, f); }
    }

    class Piece
    {
        public string File;
        public long Size;
    }
}
