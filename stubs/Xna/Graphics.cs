// Stand-in for the game engine (Microsoft.Xna.Framework.Graphics): plain System.Drawing into a back-buffer
// bitmap, or into the bitmap of the render target that is set. Triangles are projected with the applied
// effect's World * View * Projection and filled with their vertices' mean colour, far to near within a call.
// No lighting, shading, shaders or depth buffer.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingPoint = System.Drawing.PointF;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Stands in for XNA's device, buffers, effects, sprites and models on System.Drawing.
    /// SetRenderTarget points one Graphics at the back buffer or at a target's bitmap, and Clear
    /// and SpriteBatch paint into it at once. ModelMesh.Draw applies its effect and hands its
    /// buffers to DrawIndexedPrimitives, and Game shows the copy of the back buffer that Present
    /// returns.
    /// </summary>
    public enum SurfaceFormat { Color }
    public enum DepthFormat { None, Depth24 }
    public enum BufferUsage { None, WriteOnly }
    public enum IndexElementSize { SixteenBits }
    public enum PrimitiveType { TriangleList }
    public enum FillMode { Solid, WireFrame }

    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }

    public struct Viewport
    {
        public int Width;
        public int Height;

        public float AspectRatio
        {
            get { return (float)Width / Height; }
        }

        public float MaxDepth
        {
            get { return 1f; }
        }
    }

    /// <summary>
    /// Only FillMode is read. There is no CullMode, so both faces of every triangle are drawn,
    /// where XNA's default culls counterclockwise faces, and MultiSampleAntiAlias has no effect.
    /// </summary>
    public class RasterizerState : IDisposable
    {
        public FillMode FillMode { get; set; }
        public bool MultiSampleAntiAlias { get; set; }

        public void Dispose()
        {
        }
    }

    public class GraphicsDevice
    {
        private readonly DrawingBitmap m_BackBuffer;
        private DrawingBitmap m_Target;
        private DrawingGraphics m_Graphics;

        internal GraphicsDevice(int width, int height)
        {
            m_BackBuffer = new DrawingBitmap(width, height, PixelFormat.Format32bppArgb);
            SetRenderTarget(null);
            RasterizerState = new RasterizerState();
        }

        public Viewport Viewport
        {
            get { return new Viewport { Width = m_Target.Width, Height = m_Target.Height }; }
        }

        public RasterizerState RasterizerState { get; set; }
        public IndexBuffer Indices { get; set; }
        internal VertexBuffer VertexBuffer { get; private set; }
        internal BasicEffect AppliedEffect { get; set; }

        internal DrawingGraphics Graphics
        {
            get { return m_Graphics; }
        }

        public void SetRenderTarget(RenderTarget2D target)
        {
            if (m_Graphics != null)
                m_Graphics.Dispose();
            m_Target = target != null ? target.Bitmap : m_BackBuffer;
            m_Graphics = DrawingGraphics.FromImage(m_Target);
        }

        public void SetVertexBuffer(VertexBuffer buffer)
        {
            VertexBuffer = buffer;
        }

        public void Clear(Color color)
        {
            m_Graphics.Clear(color.ToDrawing());
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            if ((options & ClearOptions.Target) != 0)
                Clear(color);
        }

        /// <summary>
        /// primitiveType, minVertexIndex and numVertices are not read: every call draws
        /// primitiveCount triangles as a list from startIndex, each index offset by baseVertex.
        /// </summary>
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
            BasicEffect effect = AppliedEffect;
            Matrix transform = effect.World * effect.View * effect.Projection;
            VertexPositionColor[] vertices = VertexBuffer.Vertices;
            ushort[] indices = Indices.Indices;
            Viewport viewport = Viewport;
            var triangles = new List<Tuple<float, DrawingPoint[], System.Drawing.Color>>();
            for (int triangle = 0; triangle < primitiveCount; triangle++)
            {
                var points = new DrawingPoint[3];
                float depth = 0f;
                int r = 0, g = 0, b = 0;
                bool visible = true;
                for (int corner = 0; corner < 3; corner++)
                {
                    VertexPositionColor vertex = vertices[baseVertex + indices[startIndex + triangle * 3 + corner]];
                    Vector3 p = vertex.Position;
                    float w = p.X * transform.M14 + p.Y * transform.M24 + p.Z * transform.M34 + transform.M44;
                    // A triangle with any corner at or behind the eye is dropped whole, where XNA
                    // clips it against the near plane.
                    if (w <= 1e-6f)
                    {
                        visible = false;
                        break;
                    }
                    Vector3 clip = Vector3.Transform(p, transform);
                    points[corner] = new DrawingPoint((clip.X / w + 1f) / 2f * viewport.Width, (1f - clip.Y / w) / 2f * viewport.Height);
                    depth += clip.Z / w;
                    r += vertex.Color.R;
                    g += vertex.Color.G;
                    b += vertex.Color.B;
                }
                if (!visible)
                    continue;
                // With VertexColorEnabled off this fills gray, where XNA's BasicEffect uses its
                // DiffuseColor, white by default; vertex alpha is never used.
                System.Drawing.Color color = effect.VertexColorEnabled
                    ? System.Drawing.Color.FromArgb(r / 3, g / 3, b / 3)
                    : System.Drawing.Color.Gray;
                triangles.Add(Tuple.Create(depth, points, color));
            }
            foreach (var triangle in triangles.OrderByDescending(t => t.Item1))
            {
                if (RasterizerState.FillMode == FillMode.WireFrame)
                {
                    using (var pen = new System.Drawing.Pen(triangle.Item3))
                        m_Graphics.DrawPolygon(pen, triangle.Item2);
                }
                else
                {
                    using (var brush = new System.Drawing.SolidBrush(triangle.Item3))
                        m_Graphics.FillPolygon(brush, triangle.Item2);
                }
            }
        }

        /// <summary>A copy of the back buffer, to be shown on the window's drawing surface.</summary>
        internal DrawingBitmap Present()
        {
            m_Graphics.Flush();
            return (DrawingBitmap)m_BackBuffer.Clone();
        }
    }

    public class Texture2D : IDisposable
    {
        internal Texture2D(DrawingBitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal DrawingBitmap Bitmap { get; private set; }

        public int Width
        {
            get { return Bitmap.Width; }
        }

        public int Height
        {
            get { return Bitmap.Height; }
        }

        public static Texture2D FromStream(GraphicsDevice graphicsDevice, System.IO.Stream stream)
        {
            using (var image = new DrawingBitmap(stream))
                return FromBitmap(graphicsDevice, image);
        }

        public static Texture2D FromBitmap(GraphicsDevice graphicsDevice, DrawingBitmap bitmap)
        {
            var copy = new DrawingBitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (var graphics = DrawingGraphics.FromImage(copy))
                graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            return new Texture2D(copy);
        }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    public class RenderTarget2D : Texture2D
    {
        /// <summary>
        /// mipMap and both formats are ignored: the target is a plain 32-bit ARGB bitmap with no
        /// depth buffer.
        /// </summary>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : base(new DrawingBitmap(width, height, PixelFormat.Format32bppArgb))
        {
        }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice m_Device;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            m_Device = graphicsDevice;
        }

        /// <summary>
        /// Begin sets no state, and Draw paints at once without checking that Begin came first,
        /// where XNA defers sprites until End and throws on a Draw outside Begin and End.
        /// </summary>
        public void Begin()
        {
        }

        public void End()
        {
            m_Device.Graphics.Flush();
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            Draw(texture, new Rectangle((int)position.X, (int)position.Y, source.Width, source.Height), source, color);
        }

        public void Draw(Texture2D texture, Vector2? position = null, Color? color = null)
        {
            Vector2 at = position ?? new Vector2(0f, 0f);
            Draw(texture, new Rectangle((int)at.X, (int)at.Y, texture.Width, texture.Height), null, color ?? Color.White);
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            var tint = new ColorMatrix(new[]
            {
                new[] { color.R / 255f, 0f, 0f, 0f, 0f },
                new[] { 0f, color.G / 255f, 0f, 0f, 0f },
                new[] { 0f, 0f, color.B / 255f, 0f, 0f },
                new[] { 0f, 0f, 0f, color.A / 255f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            });
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(tint);
                m_Device.Graphics.DrawImage(texture.Bitmap,
                    new System.Drawing.Rectangle(destinationRectangle.X, destinationRectangle.Y, destinationRectangle.Width, destinationRectangle.Height),
                    source.X, source.Y, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
            }
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float scale)
        {
            using (var font = new System.Drawing.Font(spriteFont.Font.FontFamily, spriteFont.Font.Size * scale, spriteFont.Font.Style))
            using (var brush = new System.Drawing.SolidBrush(color.ToDrawing()))
                m_Device.Graphics.DrawString(text, font, brush, position.X, position.Y);
        }
    }

    public class SpriteFont
    {
        public SpriteFont(System.Drawing.Font font)
        {
            Font = font;
        }

        public System.Drawing.Font Font { get; private set; }
    }

    public class VertexDeclaration
    {
    }

    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public VertexPositionColor(Vector3 position, Color color)
        {
            Position = position;
            Color = color;
        }

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration();
    }

    public class VertexBuffer : IDisposable
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage)
        {
            Vertices = new VertexPositionColor[vertexCount];
        }

        internal VertexPositionColor[] Vertices { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            Array.Copy(data, Vertices, data.Length);
        }

        public void Dispose()
        {
        }
    }

    public class IndexBuffer : IDisposable
    {
        public IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage)
        {
            Indices = new ushort[indexCount];
        }

        internal ushort[] Indices { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            Array.Copy(data, Indices, data.Length);
        }

        public void Dispose()
        {
        }
    }

    public class EffectPass
    {
        private readonly BasicEffect m_Effect;

        internal EffectPass(BasicEffect effect)
        {
            m_Effect = effect;
        }

        /// <summary>Makes the effect the one the next draw call uses.</summary>
        public void Apply()
        {
            m_Effect.GraphicsDevice.AppliedEffect = m_Effect;
        }
    }

    public class EffectTechnique
    {
        internal EffectTechnique(EffectPass pass)
        {
            Passes = new List<EffectPass> { pass };
        }

        public List<EffectPass> Passes { get; private set; }
    }

    public class BasicEffect
    {
        public BasicEffect(GraphicsDevice device)
        {
            GraphicsDevice = device;
            World = Matrix.Identity;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
            CurrentTechnique = new EffectTechnique(new EffectPass(this));
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public bool VertexColorEnabled { get; set; }
        public EffectTechnique CurrentTechnique { get; private set; }

        /// <summary>No lighting in the stand-in.</summary>
        public void EnableDefaultLighting()
        {
        }
    }

    public class ModelBone
    {
        public Matrix Transform { get; set; }
    }

    public class ModelMesh
    {
        private readonly VertexBuffer m_Vertices;
        private readonly IndexBuffer m_Indices;

        internal ModelMesh(GraphicsDevice device, VertexPositionColor[] vertices, ushort[] indices, BoundingSphere boundingSphere)
        {
            m_Vertices = new VertexBuffer(device, VertexPositionColor.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            m_Vertices.SetData(vertices);
            m_Indices = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            m_Indices.SetData(indices);
            BoundingSphere = boundingSphere;
            Effects = new List<BasicEffect> { new BasicEffect(device) };
        }

        public BoundingSphere BoundingSphere { get; private set; }
        public List<BasicEffect> Effects { get; private set; }

        public void Draw()
        {
            foreach (BasicEffect effect in Effects)
            {
                GraphicsDevice device = effect.GraphicsDevice;
                device.SetVertexBuffer(m_Vertices);
                device.Indices = m_Indices;
                effect.CurrentTechnique.Passes[0].Apply();
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, m_Vertices.Vertices.Length, 0, m_Indices.Indices.Length / 3);
            }
        }
    }

    public class Model
    {
        internal Model(ModelMesh mesh)
        {
            Meshes = new List<ModelMesh> { mesh };
            Bones = new List<ModelBone> { new ModelBone { Transform = Matrix.Identity } };
        }

        public List<ModelMesh> Meshes { get; private set; }
        public List<ModelBone> Bones { get; private set; }

        public void CopyAbsoluteBoneTransformsTo(Matrix[] destinationBoneTransforms)
        {
            for (int i = 0; i < Bones.Count; i++)
                destinationBoneTransforms[i] = Bones[i].Transform;
        }
    }
}
