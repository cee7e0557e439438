// Stand-in for the game engine (Microsoft.Xna.Framework): Game, its window and components.
// The window is a WinForms Form holding one drawing surface (a PictureBox); every frame of the loop is
// Update, then Draw into the back buffer, then the back buffer shown as the surface's Image.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Runs the game on a WinForms timer instead of XNA's own loop. Run creates the device at the
    /// preferred size, calls Initialize, shows the form and spins the message loop until Exit. Each
    /// tick adds a fixed 33 ms of game time, whatever time really passed, then calls Update, then
    /// Draw unless Update exited, then shows Present's copy. An exception from a frame stops the
    /// loop, and Run rethrows it after UnloadContent.
    /// </summary>
    public class Game : IDisposable
    {
        private const int FrameMilliseconds = 33;

        private readonly Form m_Form;
        private readonly PictureBox m_Surface;
        private readonly Timer m_FrameTimer = new Timer { Interval = FrameMilliseconds };
        private readonly GameTime m_GameTime = new GameTime();
        private ApplicationContext m_Loop;
        private ExceptionDispatchInfo m_Failure;
        private bool m_Exiting;

        internal GraphicsDeviceManager GraphicsDeviceManager;

        public Game()
        {
            m_Form = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual };
            m_Surface = new PictureBox { Dock = DockStyle.Fill };
            m_Form.Controls.Add(m_Surface);
            Mouse.Follow(m_Surface);
            Window = new GameWindow(m_Form, m_Surface);
            Content = new ContentManager(this);
            Components = new GameComponentCollection();
            m_FrameTimer.Tick += OnFrame;
        }

        public ContentManager Content { get; private set; }
        public GameWindow Window { get; private set; }
        public GameComponentCollection Components { get; private set; }

        public GraphicsDevice GraphicsDevice
        {
            get { return GraphicsDeviceManager.GraphicsDevice; }
        }

        /// <summary>Creates the device, initializes the game and runs the message loop until Exit().</summary>
        public void Run()
        {
            GraphicsDeviceManager.CreateDevice();
            m_Form.ClientSize = new System.Drawing.Size(GraphicsDeviceManager.PreferredBackBufferWidth, GraphicsDeviceManager.PreferredBackBufferHeight);
            Initialize();
            m_Form.Show();
            if (!m_Exiting)
            {
                m_Loop = new ApplicationContext();
                m_FrameTimer.Start();
                Application.Run(m_Loop);
            }
            UnloadContent();
            if (m_Failure != null)
                m_Failure.Throw();
        }

        public void Exit()
        {
            m_Exiting = true;
            m_FrameTimer.Stop();
            if (m_Loop != null)
                m_Loop.ExitThread();
        }

        private void OnFrame(object sender, EventArgs e)
        {
            if (m_Exiting)
                return;
            try
            {
                m_GameTime.ElapsedGameTime = TimeSpan.FromMilliseconds(FrameMilliseconds);
                m_GameTime.TotalGameTime += m_GameTime.ElapsedGameTime;
                Update(m_GameTime);
                if (m_Exiting)
                    return;
                Draw(m_GameTime);
                var previous = m_Surface.Image;
                m_Surface.Image = GraphicsDevice.Present();
                if (previous != null)
                    previous.Dispose();
            }
            catch (Exception ex)
            {
                // A failing frame ends the game; Run() throws it to its caller.
                m_Failure = ExceptionDispatchInfo.Capture(ex);
                Exit();
            }
        }

        protected virtual void Initialize()
        {
            foreach (var component in Components.ToArray())
                component.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent()
        {
        }

        protected virtual void UnloadContent()
        {
        }

        protected virtual void Update(GameTime gameTime)
        {
            // Components are updated in the order they were added, with no Enabled or UpdateOrder
            // check as XNA makes, and the collection does not initialize one added after
            // Initialize.
            foreach (var component in Components.ToArray())
                component.Update(gameTime);
        }

        protected virtual void Draw(GameTime gameTime)
        {
        }

        public void Dispose()
        {
            m_FrameTimer.Dispose();
        }
    }

    public class GameWindow
    {
        private readonly Form m_Form;
        private readonly Control m_Surface;

        internal GameWindow(Form form, Control surface)
        {
            m_Form = form;
            m_Surface = surface;
        }

        /// <summary>The drawing surface's handle: its parent is the window's form.</summary>
        public IntPtr Handle
        {
            get { return m_Surface.Handle; }
        }

        public bool IsBorderless
        {
            get { return m_Form.FormBorderStyle == FormBorderStyle.None; }
            set { m_Form.FormBorderStyle = value ? FormBorderStyle.None : FormBorderStyle.Sizable; }
        }

        public Point Position
        {
            get { return new Point(m_Form.Left, m_Form.Top); }
            set { m_Form.Location = new System.Drawing.Point(value.X, value.Y); }
        }
    }

    public class GraphicsDeviceManager
    {
        public GraphicsDeviceManager(Game game)
        {
            game.GraphicsDeviceManager = this;
        }

        /// <summary>
        /// These start at 0, unlike XNA's 800 by 480, and a zero size makes the Bitmap constructor
        /// in CreateDevice throw.
        /// </summary>
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public GraphicsDevice GraphicsDevice { get; private set; }

        internal void CreateDevice()
        {
            GraphicsDevice = new GraphicsDevice(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }

    public class GameComponent : IDisposable
    {
        public GameComponent(Game game)
        {
            Game = game;
        }

        public Game Game { get; private set; }

        public virtual void Initialize()
        {
        }

        public virtual void Update(GameTime gameTime)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class GameComponentCollection
    {
        private readonly List<GameComponent> m_Components = new List<GameComponent>();

        public void Add(GameComponent component)
        {
            m_Components.Add(component);
        }

        public bool Remove(GameComponent component)
        {
            return m_Components.Remove(component);
        }

        internal GameComponent[] ToArray()
        {
            return m_Components.ToArray();
        }
    }
}
