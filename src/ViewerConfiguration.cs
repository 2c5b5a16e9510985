using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace AutomotiveLogViewer
{
    /// <summary>
    /// The remembered graph workspace. A new one already holds its two sources and four panels.
    /// </summary>
    public sealed class ViewerConfiguration
    {
        public int GraphCount { get; set; } = 1;
        public int ActiveGraph { get; set; }
        public bool AutoY { get; set; } = true;
        /// <summary>"Graphs", "Dashboard" or "Comparison".</summary>
        public string Workspace { get; set; } = "Graphs";
        public string[] Dashboard { get; set; }
        public SourceConfiguration[] Sources { get; set; } = { new SourceConfiguration(), new SourceConfiguration() };
        public PanelConfiguration[] Panels { get; set; } = { new PanelConfiguration(), new PanelConfiguration(), new PanelConfiguration(), new PanelConfiguration() };
        public PanelConfiguration[] ComparisonPanels { get; set; }
    }

    public sealed class SourceConfiguration
    {
        public string Path { get; set; }
        public string Axis { get; set; }
        public double Shift { get; set; }
        public bool HasWindow { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }

    public sealed class PanelConfiguration
    {
        public bool Overlay { get; set; } = true;
        public ChannelConfiguration[] Channels { get; set; } = new ChannelConfiguration[0];
    }

    public sealed class ChannelConfiguration
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        /// <summary>ARGB, always opaque.</summary>
        public int Color { get; set; }
        public bool ManualScale { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
    }

    /// <summary>
    /// Reads and writes the remembered configuration as XML, one file per Windows user.
    /// </summary>
    internal static class ConfigurationStore
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ViewerConfiguration));
        static readonly string[] SourceExtensions = { ".csv", ".tsv", ".txt", ".kdlg", ".fpdl" };

        internal static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaveToDatalogViewerPreview", "configuration.xml"); }
        }

        /// <summary>
        /// Only a canonical, rooted, local path to a supported log is remembered; network shares
        /// and relative or non-canonical forms are not.
        /// </summary>
        internal static bool ValidSourcePath(string fullPath)
        {
            if (!Path.IsPathRooted(fullPath) || Path.GetFullPath(fullPath) != fullPath) return false;
            if (fullPath.StartsWith(@"\\", StringComparison.Ordinal) || fullPath.StartsWith("//", StringComparison.Ordinal)) return false;
            return SourceExtensions.Contains(Path.GetExtension(fullPath), StringComparer.OrdinalIgnoreCase);
        }

        internal static byte[] Serialize(ViewerConfiguration configuration)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, configuration);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rejects, with InvalidOperationException, values the form would throw on when it assigns them.
        /// </summary>
        internal static ViewerConfiguration Read(string path)
        {
            ViewerConfiguration configuration;
            using (FileStream stream = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(stream))
                configuration = (ViewerConfiguration)Serializer.Deserialize(reader);
            if (configuration.GraphCount < 1 || configuration.GraphCount > 4) throw new InvalidOperationException("The saved graph count must be 1 to 4.");
            if (configuration.ActiveGraph < 0 || configuration.ActiveGraph >= configuration.GraphCount) throw new InvalidOperationException("The saved active graph is outside the graph count.");
            if (configuration.Sources == null || configuration.Sources.Length != 2 || configuration.Sources.Contains(null)) throw new InvalidOperationException("The saved configuration must hold two sources.");
            if (configuration.Panels == null || configuration.Panels.Length != 4) throw new InvalidOperationException("The saved configuration must hold four panels.");
            foreach (PanelConfiguration panel in configuration.Panels.Concat(configuration.ComparisonPanels ?? new PanelConfiguration[0]))
            {
                if (panel == null || panel.Channels == null || panel.Channels.Contains(null)) throw new InvalidOperationException("A saved panel has no channel list.");
                if (panel.Channels.Any(c => c.Name == null || (c.Color >> 24 & 0xFF) != 0xFF)) throw new InvalidOperationException("A saved channel has no name or a colour that is not opaque.");
            }
            return configuration;
        }

        /// <summary>
        /// Writes a temporary file beside the target and then replaces it, so a failed write never
        /// leaves a half-written file in place of a good one.
        /// </summary>
        internal static void Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
