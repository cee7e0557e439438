// Stand-in for the game engine (Microsoft.Xna.Framework.Content): models are read from the manifest
// resources of ContentAssembly, named after the asset with ".obj": a Wavefront subset (`v x y z`, `f a b c`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    /// <summary>
    /// Builds a Model from the resource on every call. Unlike XNA, RootDirectory is ignored,
    /// nothing is cached, every vertex is gray, and any T that a Model cannot be cast to fails at
    /// the final cast.
    /// </summary>
    public class ContentManager
    {
        private readonly Game m_Game;

        internal ContentManager(Game game)
        {
            m_Game = game;
        }

        public string RootDirectory { get; set; }
        public Assembly ContentAssembly { get; set; }

        public T Load<T>(string assetName)
        {
            var vertices = new List<VertexPositionColor>();
            var indices = new List<ushort>();
            using (Stream stream = ContentAssembly.GetManifestResourceStream(assetName + ".obj"))
            {
                if (stream == null)
                    throw new ContentLoadException("Asset not found: " + assetName);
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 4 && parts[0] == "v")
                        {
                            float[] xyz = parts.Skip(1).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                            vertices.Add(new VertexPositionColor(new Vector3(xyz[0], xyz[1], xyz[2]), Color.Gray));
                        }
                        else if (parts.Length == 4 && parts[0] == "f")
                        {
                            indices.AddRange(parts.Skip(1).Select(p => (ushort)(int.Parse(p.Split('/')[0]) - 1)));
                        }
                    }
                }
            }
            Vector3 min = vertices.Select(v => v.Position).Aggregate(Vector3.Min);
            Vector3 max = vertices.Select(v => v.Position).Aggregate(Vector3.Max);
            Vector3 center = (min + max) * 0.5f;
            var sphere = new BoundingSphere(center, vertices.Max(v => (v.Position - center).Length()));
            return (T)(object)new Model(new ModelMesh(m_Game.GraphicsDevice, vertices.ToArray(), indices.ToArray(), sphere));
        }
    }

    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message)
            : base(message)
        {
        }
    }
}
