// Stand-in for the model designer's API (not available here): reads the stand-in model file
// (format: see Eco.ModelLayer.ModelFile) for documentation pages: its diagrams and ViewModels
// as screens with the things placed on them, and its classes as documented things.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Eco.ModelLayer;

namespace Modlr
{
    public class ThingInModel
    {
        public string id { get; set; }
        public string name { get; set; }
        public string kind { get; set; }
        public string DocumentationHtml { get; set; }
    }

    public class ThingOnScreen
    {
        public string kind { get; set; }
        public string presentationname { get; set; }
        public string idThingInModel { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Screen
    {
        public string id { get; set; }
        public string presentationname { get; set; }
        /// <summary>"Diagram" or "ViewModel".</summary>
        public string kindofscreen { get; set; }
        /// <summary>A picture of the screen (PNG): the file's, or a drawing of its placed boxes.</summary>
        public byte[] image { get; set; } = new byte[0];
        public List<ThingOnScreen> ThingOnScreen { get; } = new List<ThingOnScreen>();
    }

    public class ModlrCommandLineAPI
    {
        private XElement model;

        public void WakeUp() { }

        public void Shutdown() { model = null; }

        public void LoadFileModlr(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            model = ModelFile.ReadModelXml(ms.ToArray());
        }

        public List<Screen> GetScreens(out Dictionary<string, ThingInModel> thingsInModel)
        {
            thingsInModel = new Dictionary<string, ThingInModel>();
            var screens = new List<Screen>();
            if (model == null) return screens;
            foreach (var c in model.Elements("Class"))
            {
                string name = (string)c.Attribute("name");
                if (name != null && !thingsInModel.ContainsKey(name))
                    thingsInModel[name] = new ThingInModel { id = name, name = name, kind = "Class", DocumentationHtml = (string)c.Element("Documentation") ?? "" };
            }
            int n = 0;
            foreach (var d in model.Elements("Diagram").Concat(model.Elements("ViewModel")))
            {
                bool isVm = d.Name.LocalName == "ViewModel";
                var s = new Screen
                {
                    id = (string)d.Attribute("id") ?? ("screen" + n++),
                    presentationname = (string)d.Attribute("name") ?? (string)d.Attribute("Name") ?? "",   // a ViewModel's as its definition reads it
                    kindofscreen = isVm ? "ViewModel" : ((string)d.Attribute("kind") ?? "Diagram")
                };
                string img = (string)d.Element("Image");
                if (!string.IsNullOrEmpty(img))
                {
                    try { s.image = Convert.FromBase64String(img); } catch (FormatException) { }
                }
                foreach (var p in d.Elements("Place"))
                {
                    s.ThingOnScreen.Add(new ThingOnScreen
                    {
                        kind = (string)p.Attribute("kind") ?? "PlacedClass",
                        presentationname = (string)p.Attribute("name") ?? "",
                        idThingInModel = (string)p.Attribute("ref") ?? (string)p.Attribute("name") ?? "",
                        x = (int?)p.Attribute("x") ?? 0,
                        y = (int?)p.Attribute("y") ?? 0,
                        width = (int?)p.Attribute("width") ?? 0,
                        height = (int?)p.Attribute("height") ?? 0
                    });
                }
                if (s.image.Length == 0) s.image = Draw(s.ThingOnScreen);
                screens.Add(s);
            }
            return screens;
        }

        /// <summary>A plain drawing of a screen that has no picture: its placed boxes with their names, as a PNG.</summary>
        private static byte[] Draw(List<ThingOnScreen> things)
        {
            using (var bmp = new Bitmap(things.Select(t => t.x + t.width + 1).DefaultIfEmpty(1).Max(), things.Select(t => t.y + t.height + 1).DefaultIfEmpty(1).Max()))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                foreach (var t in things)
                {
                    g.DrawRectangle(Pens.Black, t.x, t.y, t.width, t.height);
                    g.DrawString(t.presentationname, font, Brushes.Black, t.x + 2, t.y + 2);
                }
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}

namespace Modlr.Logic
{
    public static class ModlrFileHandler
    {
        /// <summary>
        /// Extracts the asset files of the model file (entries under "Assets/" or "AssetsTK/") into
        /// targetDirectory; returns a short report of what was extracted.
        /// </summary>
        public static string ExtractTKAssetsFromZip(Eco.Runtime.Zip.ZipFile archive, string targetDirectory, string dataDirectory, out string extractDirectory, string subFolder)
        {
            extractDirectory = string.IsNullOrEmpty(subFolder) ? targetDirectory : Path.Combine(targetDirectory, subFolder);
            var report = new System.Text.StringBuilder();
            if (archive == null) return "";
            foreach (var e in archive.Entries)
            {
                string name = e.FileName.Replace('\\', '/');
                string rel = null;
                foreach (var prefix in new[] { "AssetsTK/", "Assets/" })
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rel = name.Substring(prefix.Length);
                if (string.IsNullOrEmpty(rel) || e.IsDirectory) continue;
                string path = Path.Combine(extractDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var f = File.Create(path)) e.Extract(f);
                report.AppendLine(path);
            }
            return report.ToString();
        }
    }
}
