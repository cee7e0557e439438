/*
 * Hosts a 3D viewer for up to three design surfaces (measured, primary, secondary) and for placed
 * map objects, built on the XNA-style Game loop. The constructor positions and re-parents the game
 * window inside a WinForms control and hooks native window messages. Pinch gestures from those
 * messages feed shared zoom fields that Update reads. LoadContent builds the textures, the toolbar
 * component, the 3D models and per-surface GPU buffers, then shows one surface. Update turns touch
 * zoom and mouse drags into camera pan, zoom and rotate calls, and Draw renders terrain,
 * wireframe, models, toolbar and an orientation indicator from that camera state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Notelib;
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework.Input;

using Brimeto.SCS900.Resources;
using Brimeto.SCS900.Framework.Data;
using Brimeto.SCS900.Framework.Application;
using Brimeto.Notelib.Units;
using Brimeto.SCS900.Monogame3D.InputUtilities;

namespace Brimeto.SCS900.Monogame3D
{
    /// <summary>
    /// Game subclass that owns the window, the GPU resources and the camera for the surface viewer.
    /// The base loop calls Initialize, then LoadContent (from base.Initialize), then Update and
    /// Draw every frame, and UnloadContent at shutdown.
    /// </summary>
    public class GameEngine : Game
    {
        #region Private Fields

        private const int ResWidth = 1280;
        private const int ResHeight = 720;

        /// <summary>Elevation value used when no height is available.</summary>
        private const double NoHeight = -9.99e+27;

        /// <summary>Gesture id of a zoom gesture.</summary>
        private const int GID_ZOOM = 3;
        /// <summary>Gesture flag marking the beginning of a gesture.</summary>
        private const int GF_BEGIN = 1;
        /// <summary>Gesture flag marking the end of a gesture.</summary>
        private const int GF_END = 4;

        /// <summary>
        /// Ruler model offsets, multiplied by the ruler's computed scale and subtracted from its
        /// map position when the ruler's world matrix is built.
        /// </summary>
        private float m_RulerOffsetX = 9.1f;
        private float m_RulerOffsetY = 5.3f;

        /// <summary>
        /// Rebuilt by __CalculateInitialLookFrom on every surface switch. After LoadContent it
        /// always exists, because the constructor picks an index from 0 to 2 and each of those
        /// cases builds it.
        /// </summary>
        Camera m_Camera;

        GraphicsDeviceManager m_Graphic;
        SpriteBatch m_SpriteBatch;

        /// <summary>
        /// Created in Initialize and handed to every UIDesignerComponent, so it must exist before
        /// LoadContent runs.
        /// </summary>
        private ResolutionRenderer m_ResolutionRenderer;

        /// <summary>
        /// Vertex and index counts of the surface being drawn; both zero means Draw skips the
        /// terrain and wireframe calls.
        /// </summary>
        private int m_VertexCount;
        private int m_IndexCount;

        /// <summary>
        /// Buffers of the surface currently drawn. __GenerateVertexBuffers and
        /// __GenerateIndexBuffers also use these four fields as scratch output, and
        /// __GetSurfaceData then copies the results into a SurfaceData, which owns them.
        /// </summary>
        private VertexBuffer m_VerticesBuffer;
        private IndexBuffer m_IndicesBuffer;
        private VertexBuffer m_WireframeVerticesBuffer;
        private IndexBuffer m_WireframeIndicesBuffer;

        /// <summary>
        /// Elevation range of the surface being processed or shown. __GetSurfaceData sets it before
        /// building vertex colours because the colour ramp reads these fields.
        /// </summary>
        private double m_MinElev;
        private double m_MaxElev;

        private KeyboardState m_PreviousKeyboardState;

        private BasicEffect m_TerrainEffect;
        private BasicEffect m_WireframeEffect;

        /// <summary>
        /// Native handle of the game window and of its parent window, used for message hooks,
        /// re-parenting, focus and destruction.
        /// </summary>
        private IntPtr m_DrawingSurfaceHandle;
        private IntPtr m_ParentHandle;

        /// <summary>
        /// Last mouse position seen by Update, where Draw centres the cursor texture.
        /// </summary>
        private Vector2 m_MousePos;

        InputHelper m_InputHelper;

        private IApplicationLogger _appLogger;
        GridCoordinate gridCoordinate;

        /// <summary>
        /// Control that should contain the GameEngine
        /// </summary>
        private System.Windows.Forms.Control parentControl;

        private IApplication m_Application;

        /// <summary>Currently displayed design surface.</summary>
        private IDesignSurface m_DesignSurface;
        /// <summary>Measured surface.</summary>
        private IDesignSurface m_MesuredSurface;
        /// <summary>First design surface.</summary>
        private IDesignSurface m_PrimarySurface;
        /// <summary>Second design surface.</summary>
        private IDesignSurface m_SecondarySurface;

        /// <summary>
        /// Point the camera looks at: the centre of the surface extents at the surface's average
        /// elevation. GetSurfacePoint also uses it as the point its picking plane passes through.
        /// </summary>
        private Vector3 m_LookAt;
        /// <summary>
        /// Points above the look-at centre at the maximum and minimum elevation, passed to the
        /// Camera constructor.
        /// </summary>
        private Vector3 m_UpperBound;
        private Vector3 m_LowerBound;

        /// <summary>
        /// Screen position where the current mouse drag step began. Update moves it to the current
        /// position after each drag step, so each step acts on the movement since the previous
        /// frame. ResetDrag clears it.
        /// </summary>
        private Vector2? m_DragStart = null;
        private Vector2? m_PreviousDragPos = null;

        private Texture2D m_CursorTexture;

        /// <summary>
        /// Toolbar button images. Each button has a normal texture and a pressed texture, produced
        /// together by LoadTexturesIntoArray.
        /// </summary>
        private Texture2D _m_panTexture;
        private Texture2D _m_panTextureChecked;
        private Texture2D _m_resetViewTexture;
        private Texture2D _m_resetViewTextureChecked;
        private Texture2D _m_rotateTexture;
        private Texture2D _m_rotateTextureChecked;
        private Texture2D _m_surfacesTexture;
        private Texture2D _m_surfacesTextureChecked;
        private Texture2D _m_modelsTexture;
        private Texture2D _m_modelsTextureChecked;
        private Texture2D _m_wireframeTexture;
        private Texture2D _m_wireframeTextureChecked;
        private Texture2D _m_zoomTexture;
        private Texture2D _m_zoomTextureChecked;

        private Texture2D _menuTexture;

        /// <summary>
        /// Surface-menu button images: surface1 is measured, surface2 primary and surface3
        /// secondary. Each has checked and unchecked variants drawn with white text, the same drawn
        /// with gold text, and a greyed variant used when that surface is missing.
        /// </summary>
        private Texture2D _m_surface1CheckedTexture;
        private Texture2D _m_surface1UncheckedTexture;
        private Texture2D _m_surface1CheckedTexturChecked;
        private Texture2D _m_surface1UncheckedTexturChecked;
        private Texture2D _m_surface1DisabledTexture;

        private Texture2D _m_surface2CheckedTexture;
        private Texture2D _m_surface2UncheckedTexture;
        private Texture2D _m_surface2CheckedTexturChecked;
        private Texture2D _m_surface2UncheckedTexturChecked;
        private Texture2D _m_surface2DisabledTexture;

        private Texture2D _m_surface3CheckedTexture;
        private Texture2D _m_surface3UncheckedTexture;
        private Texture2D _m_surface3CheckedTexturChecked;
        private Texture2D _m_surface3UncheckedTexturChecked;
        private Texture2D _m_surface3DisabledTexture;

        /// <summary>
        /// The toolbar stays in Components for the game's lifetime. The surface menu exists only
        /// while it is open and is null otherwise.
        /// </summary>
        UIDesignerComponent m_UIComponent;
        UIDesignerComponent m_DesignSurfacesMenuComponent;

        /// <summary>
        /// m_ProcessInput gates mouse handling in Update. m_IsTouchDevice is set once from the
        /// digitizer metric. The two show flags are toggled by toolbar buttons 4 and 5.
        /// </summary>
        bool m_ProcessInput;
        bool m_IsTouchDevice;
        bool m_ShowWireframe;
        bool m_ShowModels;

        /// <summary>Index of the displayed surface: 0 measured, 1 primary, 2 secondary.</summary>
        private int m_SurfaceIndex;

        /// <summary>
        /// Raw map objects passed to the constructor. LoadContent turns them into m_MapModels only
        /// after the models have been loaded.
        /// </summary>
        private List<View3D_MapObject> m_MapObjects;

        /// <summary>
        /// Represents the models on map.
        /// </summary>
        private List<MapModel> m_MapModels;

        Model m_RulerModel;
        Model m_CrosswalkModel;
        Model m_FireHydrantModel;
        Model m_CompassModel;
        Model m_ManholeModel;

        /// <summary>
        /// Off-screen target for the orientation indicator. Its size is derived from the back
        /// buffer in Initialize, and Draw blits part of it to the bottom of the screen.
        /// </summary>
        RenderTarget2D m_RenderTarget;

        /// <summary>
        /// Side length in pixels of each square toolbar button. In portrait the constructor
        /// replaces it so seven buttons span the width.
        /// </summary>
        int m_MapToolbarButtonWidth;
        bool m_IsPortrait;
        /// <summary>
        /// True while a zoom gesture is in progress. ProcessGesture sets it, and Update then
        /// handles only the pinch zoom and skips mouse input.
        /// </summary>
        bool m_IsTouchPressedDown;

        /// <summary>
        /// Gesture positions in client coordinates. m_TouchStartPoint is fixed at gesture begin;
        /// m_P1 and m_P2 are the previous and current positions, and m_PointOfVeiw is their
        /// midpoint.
        /// </summary>
        Point m_TouchPoint = new Point(0, 0);
        Point m_TouchStartPoint = new Point(0, 0);
        Point m_P1 = new Point(0, 0);
        Point m_P2 = new Point(0, 0);
        Point m_PointOfVeiw = new Point(0, 0);

        /// <summary>
        /// Gesture distance values. Update compares m_CurrZoom with m_PrevZoom and moves m_PrevZoom
        /// up to m_CurrZoom after each zoom step it applies.
        /// </summary>
        int m_PrevZoom;
        int m_CurrZoom;
        bool m_FirstTouchNeedsToMove;

        NLLocation m_CurrentMapLocation;

        /// <summary>
        /// Cached triangles, elevations and GPU buffers per surface, built once in LoadContent.
        /// m_CurrentSurfaceData points at one of the three.
        /// </summary>
        private SurfaceData m_MesuredSurfaceData;
        private SurfaceData m_PrimarySurfaceData;
        private SurfaceData m_SecondarySurfaceData;
        private SurfaceData m_CurrentSurfaceData;

        /// <summary>
        /// Set when a surface-menu item is clicked and cleared when the menu opens or is released.
        /// </summary>
        private bool m_SurfaceMenuItemClicked;

        protected int m_MinTouchError = 10;
        /// <summary>
        /// Minimum change in the gesture's zoom value before Update applies a zoom step; smaller
        /// changes are ignored so the view does not jitter.
        /// </summary>
        protected int m_MinZoomError = 20;

        /// <summary>
        /// Background colour of the toolbar button images, used both for resizing and for the
        /// pressed-button variant.
        /// </summary>
        private static System.Drawing.Color CELLCOLOR = System.Drawing.Color.FromArgb(229, 229, 229);

        #endregion

        public GameEngine(IApplication application,
                          IApplicationLogger logger,
                          IDesignSurface mesuredSurface,
                          IDesignSurface primarySurface,
                          IDesignSurface secondarySurface,
                          GridCoordinate gridCoordinate,
                          List<View3D_MapObject> mapObjects,
                          System.Windows.Forms.Control parentControl,
                          int x, int y, int width, int height,
                          int mapToolbarButtonWidth,
                          bool bAddTitleHeight)
        {
            this.gridCoordinate = gridCoordinate;
            this.parentControl = parentControl;
            this.parentControl.VisibleChanged += OnControlParentVisibleChanged;
            this.m_PrimarySurface = primarySurface;
            this.m_SecondarySurface = secondarySurface;
            this.m_MesuredSurface = mesuredSurface;
            this.m_MapObjects = mapObjects;
            this.m_MapToolbarButtonWidth = mapToolbarButtonWidth;
            this.m_Application = application;

            // The first surface that is not null decides the initial view: measured, then primary,
            // then secondary. With all three null it falls back to 0, and that slot shows an empty
            // default view.
            if (m_MesuredSurface != null)
                this.m_SurfaceIndex = 0;
            else if (m_PrimarySurface != null)
                this.m_SurfaceIndex = 1;
            else if (m_SecondarySurface != null)
                this.m_SurfaceIndex = 2;
            else
                this.m_SurfaceIndex = 0;

            _appLogger = logger;

            m_VertexCount = 0;
            m_IndexCount = 0;
            m_ShowWireframe = true;
            m_ShowModels = true;
            m_ProcessInput = true;

            // The preferred back-buffer size is the requested control size, applied when the
            // device is created.
            m_Graphic = new GraphicsDeviceManager(this);
            Content.RootDirectory = "";
            Content.ContentAssembly = this.GetType().Assembly;
            m_Graphic.PreferredBackBufferWidth = width;
            // When bAddTitleHeight is set, 27 pixels are added to the back-buffer height only, not
            // to the height used for the portrait test below.
            m_Graphic.PreferredBackBufferHeight = height + (bAddTitleHeight ? 27 : 0);

            m_IsPortrait = height > width;
            // Portrait layout places the seven toolbar buttons in one row. For example, a
            // 720-pixel-wide back buffer gives 720 / 7 + 1 = 103 pixels per button.
            if (m_IsPortrait)
                m_MapToolbarButtonWidth = m_Graphic.PreferredBackBufferWidth / 7 + 1;

            this.Window.IsBorderless = true;
            this.m_DrawingSurfaceHandle = this.Window.Handle;

            // The parent of the game window is the window that is later re-parented, raised,
            // focused and destroyed.
            this.m_ParentHandle = NLWinAPI.GetParent(this.m_DrawingSurfaceHandle);

            this.Window.Position = new Point(x, y);

            // Both listeners are hooked on the drawing surface, each for the message number passed
            // as the last argument. The hooks stay in place until Close removes them.
            NLWndProcHooker.HookWndProc(this.m_DrawingSurfaceHandle, new NLWndProcHooker.WndProcCallback(this.MessageListenerForWindowSwitching), 0x11A);
            NLWndProcHooker.HookWndProc(this.m_DrawingSurfaceHandle, new NLWndProcHooker.WndProcCallback(this.MessageListenerForGestureSwitching), 0x119);

            if (m_Application != null)
            {
                // Only when an application is supplied is the game window's parent moved into the
                // host control, so that it appears inside the control.
                NLWinAPI.SetParent(this.m_ParentHandle, parentControl.Handle);
            }
            //To enble mouse touches (VERY IMPORTANT)
            TouchPanel.EnableMouseTouchPoint = true;

            m_IsTouchDevice = false;
            int systemMetrics = NLWinAPI.GetSystemMetrics(NLWinAPI.SystemMetricFlags.SM_DIGITIZER);
            // When bit 0x01 of the digitizer metric is set, the device is treated as touch-capable
            // and the touch gestures are enabled. Otherwise m_IsTouchDevice stays false and Update
            // takes only the mouse path.
            if ((systemMetrics & 0x01) == 0x01)
            {
                m_IsTouchDevice = true;
                TouchPanel.EnabledGestures = GestureType.Tap | GestureType.DragComplete | GestureType.FreeDrag | GestureType.Pinch | GestureType.PinchComplete;
                TouchPanel.EnableMouseGestures = true;
            }
        }

        /// <summary>
        /// Member for customizing window messages 
        /// </summary>
        /// <param name="window"></param>
        /// <param name="message"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private int MessageListenerForWindowSwitching(IntPtr window, uint message, uint wParam, int lParam, ref bool handled)
        {
            // Window-message callback for the first hooked message. It reads the notification
            // structure from lParam, passes the message to the default window procedure and
            // reports it handled, so it returns 0 every time.
            handled = false;

            NLGestures.GESTURE_NOTIFY objCompleteRegion = (NLGestures.GESTURE_NOTIFY)Marshal.PtrToStructure((IntPtr)lParam, typeof(NLGestures.GESTURE_NOTIFY));
            NLGestures.DefWindowProc(window, message, wParam, lParam);
            handled = true;

            return handled ? 0 : -1;
        }

        /// <summary>
        /// Member for customizing window messages 
        /// </summary>
        /// <param name="window"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private int MessageListenerForGestureSwitching(IntPtr window, uint msg, uint wParam, int lParam, ref bool handled)
        {
            handled = false;

            // ProcessGesture reports whether it consumed a zoom gesture. Any other gesture goes to
            // the default window procedure. Both branches leave handled true, so the callback
            // returns 0.
            handled = ProcessGesture(window, (IntPtr)wParam, (IntPtr)lParam);
            if (!handled)
            {
                NLGestures.DefWindowProc(window, msg, wParam, lParam);
                handled = true;
            }

            return handled ? 0 : -1;
        }

        /// <summary>
        /// Member processing Gesture events to manipulate view
        /// </summary>
        /// <param name="window"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        private bool ProcessGesture(IntPtr window, IntPtr wParam, IntPtr lParam)
        {
            // Reads the gesture info behind lParam and updates the shared zoom and touch fields
            // that Update consumes on the game thread. It returns false, leaving the message to
            // default processing, when the info cannot be read or the gesture is not a zoom.
            NLWinAPI.POINT location = new NLWinAPI.POINT();
            int flags = 0;

            NLGestures.GESTURE_INFO info = new NLGestures.GESTURE_INFO();
            info.size = Marshal.SizeOf(typeof(NLGestures.GESTURE_INFO));
            if (!NLGestures.GetGestureInfo(lParam, ref info))
                return false;

            // Only zoom gestures are handled here. Pan and other gesture ids return false, and the
            // caller passes them on.
            if (info.ID != GID_ZOOM)
                return false;

            // The pressed flag is raised on every zoom message, including the end message, which
            // lowers it again below.
            m_IsTouchPressedDown = true;
            location = new NLWinAPI.POINT(info.location.x, info.location.y);
            NLWinAPI.ScreenToClient(window, ref location);
            m_TouchPoint = new Point(location.X, location.Y);
            // The gesture's argument value is kept as an integer distance. Update uses the ratio
            // of consecutive values as the zoom factor.
            m_CurrZoom = (int)info.allArgs;
            flags = info.flags;

            // The flags are compared for exact equality. A message whose flags combine begin or
            // end with other bits falls into the move branch.
            if (flags == GF_BEGIN)
            {
                // This is the beginning of a gesture.
                m_TouchStartPoint = m_TouchPoint;
                m_P1 = m_TouchPoint;
                m_PrevZoom = m_CurrZoom;
                TouchPanel.AddEvent(info.ID, TouchLocationState.Pressed, new Vector2(m_TouchPoint.X, m_TouchPoint.Y));
            }
            else if (flags == GF_END)
            {
                // This is the end of a gesture.
                m_P2 = m_TouchPoint;
                // At the end of the gesture the zoom values are reset to 0, so the next begin
                // starts a fresh comparison and Update's zoom block sees no change.
                m_PointOfVeiw = new Point((m_P1.X + m_P2.X) / 2, (m_P1.Y + m_P2.Y) / 2);
                TouchPanel.AddEvent(info.ID, TouchLocationState.Released, new Vector2(m_TouchPoint.X, m_TouchPoint.Y));
                m_IsTouchPressedDown = false;
                m_PrevZoom = 0;
                m_CurrZoom = 0;
            }
            else
            {
                // Intermediate message: the midpoint spans the previous and current positions.
                // m_P1 then advances, so the next midpoint uses this position as its start.
                m_P2 = m_TouchPoint;
                m_PointOfVeiw = new Point((m_P1.X + m_P2.X) / 2, (m_P1.Y + m_P2.Y) / 2);
                TouchPanel.AddEvent(info.ID, TouchLocationState.Moved, new Vector2(m_TouchPoint.X, m_TouchPoint.Y));
                m_P1 = m_P2;
            }

            // The gesture info handle is closed only on this success path, after the info has been
            // fully read.
            NLGestures.CloseGestureInfoHandle(lParam);
            return true;
        }


        /// <summary>
        /// Stores the location as given; nothing in this class reads it back.
        /// </summary>
        public void SetCurrentMapLocation(NLLocation location)
        {
            m_CurrentMapLocation = location;
        }

        #region This is to show models on map.

        /// <summary>
        /// Turns each map object into a model plus a world matrix for Draw. The matrices multiply
        /// in scale, rotate, translate order, so each model is sized to the object's Width3D first
        /// and placed at its X, Y, Z last. A null list returns null, which Draw treats as nothing
        /// to draw. Object types without a case are skipped. The models must already be loaded when
        /// this runs.
        /// </summary>
        private List<MapModel> PrepareModelsListToRender(List<View3D_MapObject> models)
        {
            if (models == null)
                return null;

            List<MapModel> modelsToShowOnMap = new List<MapModel>();

            foreach (var item in models)
            {
                //Get geometry matrices
                Vector3 objectPositionOnMap = new Vector3(item.X, item.Y, item.Z);
                Model currModel;
                Matrix currWorldMatrix;
                float currScale;
                switch (item.ObjectType)
                {
                    case View3D_MapObjectTypes.Ruler:
                        {
                            currModel = m_RulerModel;
                            // The scale makes the model's bounding-box X extent equal Width3D. For
                            // example, a model 0.5 units wide with a Width3D of 2 gets a scale of
                            // 4.
                            getBoundingBox(m_RulerModel, item.Width3D, out currScale);
                            // The ruler is stood up by a quarter turn about X, then shifted by its
                            // fixed offsets multiplied by the same scale, so the shift grows with
                            // the model's size.
                            currWorldMatrix = Matrix.CreateScale(currScale) *
                                     Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(objectPositionOnMap - new Vector3(m_RulerOffsetX * currScale, m_RulerOffsetY * currScale, 0));
                        }
                        break;
                    case View3D_MapObjectTypes.Mark:
                        {
                            currModel = m_CrosswalkModel;
                            getBoundingBox(m_CrosswalkModel, item.Width3D, out currScale);
                            // Marks and fire hydrants share this orientation: a quarter turn back
                            // about Y, then a quarter turn about X, before translation.
                            currWorldMatrix = Matrix.CreateScale(currScale) * Matrix.CreateRotationY(-MathHelper.PiOver2) * Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(objectPositionOnMap);
                        }
                        break;
                    case View3D_MapObjectTypes.FireHydrant:
                        {
                            currModel = m_FireHydrantModel;
                            getBoundingBox(m_FireHydrantModel, item.Width3D, out currScale);
                            currWorldMatrix = Matrix.CreateScale(currScale) * Matrix.CreateRotationY(-MathHelper.PiOver2) * Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(objectPositionOnMap);
                        }
                        break;
                    case View3D_MapObjectTypes.Manhole:
                        {
                            currModel = m_ManholeModel;
                            getBoundingBox(m_ManholeModel, item.Width3D, out currScale);
                            // The manhole is turned half a turn about Z except in the Northing
                            // grid orientation, matching how Draw flips the compass for the other
                            // orientation.
                            if (gridCoordinate == GridCoordinate.Northing)
                            {
                                currWorldMatrix = Matrix.CreateScale(currScale) * Matrix.CreateTranslation(objectPositionOnMap);
                            }
                            else
                            {
                                currWorldMatrix = Matrix.CreateScale(currScale) * Matrix.CreateRotationZ(MathHelper.Pi) * Matrix.CreateTranslation(objectPositionOnMap);
                            }
                        }
                        break;
                    // The default matrix is never used, because the null model stops the object
                    // from being added below.
                    default:
                        currModel = null;
                        currWorldMatrix = default(Matrix);
                        break;
                }

                // Only objects whose type selected a model become MapModel entries, so the output
                // can be shorter than the input.
                if (currModel != null)
                    modelsToShowOnMap.Add(new MapModel(currModel, currWorldMatrix));
            }

            return modelsToShowOnMap;
        }


        /// <summary>
        /// Function to GetBoundingBox
        /// </summary>
        /// <param name="model">model to get Bounding Box</param>
        /// <returns>returns Bounding Box of the model</returns>
        private BoundingBox getBoundingBox(Model model, float widthCM, out float scaleVal)
        {
            //Creating an array of transforms for all bones in the model
            Matrix[] boneTransforms = new Matrix[model.Bones.Count];
            //Copying all the absolute bone transforms to the boneTransforms array
            model.CopyAbsoluteBoneTransformsTo(boneTransforms);
            //Creating a null BoundingBox instance
            BoundingBox? meshBB = null;
            //Iterating over all the meshes i.e. all the bones in the model
            foreach (ModelMesh mesh in model.Meshes)
            {
                // Each mesh's bounding sphere is turned into an axis-aligned box and merged into a
                // running union. The result is at least as large as the meshes' true extent. A
                // model with no meshes leaves meshBB empty, and reading its Value then throws
                // InvalidOperationException.
                BoundingBox bb = BoundingBox.CreateFromSphere(mesh.BoundingSphere);

                //If meshBB is null, meshBB is assigned a new value a new instance of BoundingBox else meshBB is compared with bb to get the new bounding box
                if (!meshBB.HasValue)
                    meshBB = bb;
                else
                    meshBB = new BoundingBox(Vector3.Min(meshBB.Value.Min, bb.Min), Vector3.Max(meshBB.Value.Max, bb.Max));
            }
            //Obtaining the object width from the meshBB
            var objWidth = Math.Abs(meshBB.Value.Max.X - meshBB.Value.Min.X);
            //Scale calculation of the mesh
            scaleVal = widthCM / objWidth;
            //Returning the bounding box
            return meshBB.Value;
        }
        #endregion

        /// <summary>
        /// Raises the parent window and gives it keyboard focus.
        /// </summary>
        public void EnsureWindowOnTop()
        {
            NLWinAPI.BringWindowToTop(this.m_ParentHandle);
            NLWinAPI.SetFocus(this.m_ParentHandle);
        }

        /// <summary>
        /// Removes the window-procedure hooks on the drawing surface before asking the game loop to
        /// exit.
        /// </summary>
        public void Close()
        {
            NLWndProcHooker.UnhookWndProc(this.m_DrawingSurfaceHandle, true);
            this.Exit();
        }

        /// <summary>
        /// Destroys the parent window of the game window, not the host control.
        /// </summary>
        public void DestroyWindow()
        {
            NLWinAPI.DestroyWindow(this.m_ParentHandle);
        }

        /// <summary>
        /// Whenever the host control's visibility changes, the game window is hidden if it is
        /// currently visible. Visibility changes of the host therefore only ever hide the game
        /// window here and never show it.
        /// </summary>
        private void OnControlParentVisibleChanged(object sender, EventArgs e)
        {
            if (System.Windows.Forms.Control.FromHandle(Window.Handle).Visible)
            {
                System.Windows.Forms.Control.FromHandle(Window.Handle).Visible = false;
            }
        }

        protected override void Initialize()
        {
            // The same back-buffer size is passed twice to the renderer. This runs before
            // base.Initialize because base.Initialize calls LoadContent, which hands the renderer
            // to the toolbar.
            this.m_ResolutionRenderer = new ResolutionRenderer(this, m_Graphic.PreferredBackBufferWidth, m_Graphic.PreferredBackBufferHeight, m_Graphic.PreferredBackBufferWidth, m_Graphic.PreferredBackBufferHeight);

            // The input helper must exist before LoadContent, which calls its LoadContent.
            m_InputHelper = new InputHelper(this);

            // Integer division snaps the indicator target width down to a multiple of 100, and the
            // height follows the viewport aspect ratio. For example, a 1280 by 720 back buffer
            // gives 1280 / 300 * 100 = 400 and 400 / 1.78 = 225.
            int width = m_Graphic.PreferredBackBufferWidth / 300 * 100;
            int height = (int)(width / GraphicsDevice.Viewport.AspectRatio);
            m_RenderTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24);

            base.Initialize();
        }

        #region For Images Processing

        /// <summary>
        /// Resizes with a white background and no stroke; a null image gives null instead of
        /// reaching the overload.
        /// </summary>
        private static NLSmartBitmap ResizeBitmap(NLSmartBitmap image, double scale)
        {
            if (image == null)
                return null;
            return GameEngine.ResizeBitmap(image, scale, System.Drawing.Color.White, false);
        }

        /// <summary>
        /// A scale of exactly 1.0 returns the same bitmap without resizing. Otherwise the pixel
        /// size and every string rectangle are scaled by the same factor, so the texts stay aligned
        /// with the image. Sizes are truncated; for example, 0.8 turns a 64-pixel side into 51.
        /// </summary>
        private static NLSmartBitmap ResizeBitmap(NLSmartBitmap bitmap, double scale, System.Drawing.Color backgroundColor, bool addStroke)
        {
            if (scale == 1.0)
                return bitmap;
            int width = (int)(bitmap.Width * scale);
            int height = (int)(bitmap.Height * scale);
            NLSmartBitmapStringInfo[] strings = bitmap.Strings;
            for (int i = 0; i < strings.Length; ++i)
                strings[i] = strings[i].ScaleRect(scale);
            return SmartBitmapUtils.ResizeBitmap(bitmap, width, height, true, false, backgroundColor, strings, addStroke);
        }

        #endregion

        /// <summary>
        /// Builds both states of one toolbar button from an image stream. The image is shrunk to
        /// 0.8 in portrait, fitted to a square of m_MapToolbarButtonWidth on the cell colour, and
        /// given a gold pressed variant. Both GPU textures are created before the bitmaps are
        /// disposed, and the caller keeps the textures.
        /// </summary>
        private void LoadTexturesIntoArray(System.IO.Stream stream,
                                           ref Texture2D textureUnselected, ref Texture2D textureSelected)
        {
            using (var bitmap = new System.Drawing.Bitmap(stream))
            {
                var smartBitmap = new NLSmartBitmap(bitmap, "");
                using (var menuButtonImage = SmartBitmapUtils.ResizeBitmap(ResizeBitmap(smartBitmap, m_IsPortrait ? 0.8 : 1d), m_MapToolbarButtonWidth, m_MapToolbarButtonWidth, true, true, CELLCOLOR))
                {
                    using (var menuButtonPressed = SmartBitmapUtils.CreatePressedButtonImage(menuButtonImage, System.Drawing.Color.Gold, CELLCOLOR))
                    {
                        textureSelected = Texture2D.FromBitmap(this.m_Graphic.GraphicsDevice, menuButtonPressed.InternalImage as System.Drawing.Bitmap);
                    }
                    textureUnselected = Texture2D.FromBitmap(this.m_Graphic.GraphicsDevice, menuButtonImage.InternalImage as System.Drawing.Bitmap);
                }
            }
        }

        /// <summary>
        /// Renders the bitmap's strings in the given font and colour into a new bitmap, uploads it
        /// as a texture and disposes the intermediate bitmap.
        /// </summary>
        private void LoadTextureAsTexture2D(NLSmartBitmap smartBitmap,
                                            System.Drawing.Font fnt,
                                            System.Drawing.Color colorOfText, ref Texture2D texture)
        {
            using (var bitmapWithText = SmartBitmapUtils.GenerateBitmapWithTexts(smartBitmap, fnt, colorOfText))
            {
                texture = Texture2D.FromBitmap(this.m_Graphic.GraphicsDevice, bitmapWithText.InternalImage as System.Drawing.Bitmap);
            }
        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            m_SpriteBatch = new SpriteBatch(GraphicsDevice);

            // Each toolbar image is loaded from an embedded resource into a normal and a pressed
            // texture. The resource names are fixed strings with an empty prefix.
            m_InputHelper.LoadContent();

            string path = "";
            using (System.IO.Stream cursorStream = this.GetType().Assembly.GetManifestResourceStream(path + "Cursor.png"))
            {
                m_CursorTexture = Texture2D.FromStream(m_Graphic.GraphicsDevice, cursorStream);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "030-Update-A.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_panTexture, ref this._m_panTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "028-Delete-A.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_resetViewTexture, ref this._m_resetViewTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "009-Help-A-v2.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_rotateTexture, ref this._m_rotateTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "003-New-A.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_surfacesTexture, ref this._m_surfacesTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "003-New-D.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_wireframeTexture, ref this._m_wireframeTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "020-Poi-A.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_modelsTexture, ref this._m_modelsTextureChecked);
            }
            using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "008-Photo-A.png"))
            {
                LoadTexturesIntoArray(stream, ref this._m_zoomTexture, ref this._m_zoomTextureChecked);
            }
            if (m_IsPortrait)
            {
                using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "MenuStripPortrait.png"))
                {
                    _menuTexture = Texture2D.FromStream(m_Graphic.GraphicsDevice, stream);
                }
            }
            else
            {
                using (System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(path + "MenuStripLandscape.png"))
                {
                    _menuTexture = Texture2D.FromStream(m_Graphic.GraphicsDevice, stream);
                }
            }

            // The models are loaded before PrepareModelsListToRender, which reads these fields;
            // calling it earlier would give null models for every object.
            this.m_RulerModel = this.Content.Load<Model>(path + "MetricRuler_B");
            m_CrosswalkModel = Content.Load<Model>(path + "Mark_B");
            m_FireHydrantModel = Content.Load<Model>(path + "Object_FireHydrant_B");
            m_ManholeModel = Content.Load<Model>(path + "Object_Manhole_B");
            m_CompassModel = Content.Load<Model>(path + "Object_Cylinder");

            this.m_MapModels = this.PrepareModelsListToRender(this.m_MapObjects);

            // In landscape the toolbar is a column at the right edge; left is the back-buffer
            // width minus one button image width.
            int left = m_Graphic.PreferredBackBufferWidth - _m_panTexture.Width;
            int buttonWidth = m_MapToolbarButtonWidth;
            int buttonHeight = m_MapToolbarButtonWidth;
            if (m_IsPortrait)
            {
                // The order of this list sets the SelectedIndex values that
                // m_UIComponent_OnComponentClicked handles: 0 pan, 1 rotate, 2 zoom, 3 reset view,
                // 4 wireframe, 5 models, 6 surfaces. Only the three drag modes pass true as the
                // fourth value. In portrait the buttons run left to right along the top.
                var allTextureComponenets = new List<UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>>();
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_panTexture, new Rectangle(0, 0, buttonWidth, buttonHeight), "", true, _m_panTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_rotateTexture, new Rectangle(_m_panTexture.Width, 0, buttonWidth, buttonHeight), "", true, _m_rotateTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_zoomTexture, new Rectangle(_m_panTexture.Width * 2, 0, buttonWidth, buttonHeight), "", true, _m_zoomTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_resetViewTexture, new Rectangle(_m_panTexture.Width * 3, 0, buttonWidth, buttonHeight), "", false, _m_resetViewTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_wireframeTexture, new Rectangle(_m_panTexture.Width * 4, 0, buttonWidth, buttonHeight), "", false, _m_wireframeTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_modelsTexture, new Rectangle(_m_panTexture.Width * 5, 0, buttonWidth, buttonHeight), "", false, _m_modelsTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_surfacesTexture, new Rectangle(_m_panTexture.Width * 6, 0, buttonWidth, buttonHeight), "", false, _m_surfacesTextureChecked));

                m_UIComponent = new UIDesignerComponent(this._appLogger, this, "", null, allTextureComponenets, new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_menuTexture, new Rectangle(0, 0, this._menuTexture.Width, this._menuTexture.Height), "", false, null), this.m_ResolutionRenderer, false, true);
            }
            else
            {
                // The same order as in portrait, stacked from top to bottom, one button height
                // apart.
                var allTextureComponenets = new List<UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>>();
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_panTexture, new Rectangle(left, 0, buttonWidth, buttonHeight), "", true, _m_panTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_rotateTexture, new Rectangle(left, _m_panTexture.Height, buttonWidth, buttonHeight), "", true, _m_rotateTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_zoomTexture, new Rectangle(left, _m_panTexture.Height * 2, buttonWidth, buttonHeight), "", true, _m_zoomTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_resetViewTexture, new Rectangle(left, _m_panTexture.Height * 3, buttonWidth, buttonHeight), "", false, _m_resetViewTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_wireframeTexture, new Rectangle(left, _m_panTexture.Height * 4, buttonWidth, buttonHeight), "", false, _m_wireframeTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_modelsTexture, new Rectangle(left, _m_panTexture.Height * 5, buttonWidth, buttonHeight), "", false, _m_modelsTextureChecked));
                allTextureComponenets.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_m_surfacesTexture, new Rectangle(left, _m_panTexture.Height * 6, buttonWidth, buttonHeight), "", false, _m_surfacesTextureChecked));

                m_UIComponent = new UIDesignerComponent(this._appLogger, this, "", null, allTextureComponenets, new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(_menuTexture, new Rectangle(left, 0, this._menuTexture.Width, this._menuTexture.Height), "", false, null), this.m_ResolutionRenderer, false, true);
            }
            this.m_UIComponent.FontScale = 0.5f;
            this.m_UIComponent.UseRedTintOnSelectedTexture = true;

            // The toolbar is added to Components so the game updates it, while Draw renders it
            // explicitly through DrawOnRequest.
            this.m_UIComponent.OnComponentClicked += new EventHandler(m_UIComponent_OnComponentClicked);
            this.Components.Add(this.m_UIComponent);

            var fnt = new System.Drawing.Font("Arial", 11f, System.Drawing.FontStyle.Bold);

            // Measured surface buttons use the texts of the bitmaps
            LoadTextureAsTexture2D(SCS900Bitmaps.View3DSurfaceSelectionChecked, fnt, System.Drawing.Color.White, ref _m_surface1CheckedTexture);
            LoadTextureAsTexture2D(SCS900Bitmaps.View3DSurfaceSelectionChecked, fnt, System.Drawing.Color.Gold, ref _m_surface1CheckedTexturChecked);
            LoadTextureAsTexture2D(SCS900Bitmaps.View3DSurfaceSelectionUnchecked, fnt, System.Drawing.Color.White, ref _m_surface1UncheckedTexture);
            LoadTextureAsTexture2D(SCS900Bitmaps.View3DSurfaceSelectionUnchecked, fnt, System.Drawing.Color.Gold, ref _m_surface1UncheckedTexturChecked);
            LoadTextureAsTexture2D(SCS900Bitmaps.View3DSurfaceSelectionGrayout, fnt, System.Drawing.Color.White, ref _m_surface1DisabledTexture);

            // Primary design surface buttons
            var surfaceButtonBitmap = SCS900Bitmaps.View3DSurfaceSelectionChecked;
            // The primary buttons reuse the first string slot's rectangle, alignment and font size
            // from the checked bitmap but replace its text. Only the greyed variants below also
            // carry that slot's text colour.
            var buttonStringInfo = surfaceButtonBitmap.Strings[0];
            var surfaceStringInfo = new NLSmartBitmapStringInfo(SCS900Strings.Item_DesignSurface, buttonStringInfo.Rectangle, buttonStringInfo.AlignmentType, buttonStringInfo.LineAlignmentType, buttonStringInfo.FontSize);
            var surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(surfaceButtonBitmap.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface2CheckedTexture);
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.Gold, ref _m_surface2CheckedTexturChecked);
            }
            surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(SCS900Bitmaps.View3DSurfaceSelectionUnchecked.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface2UncheckedTexture);
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.Gold, ref _m_surface2UncheckedTexturChecked);
            }

            surfaceButtonBitmap = SCS900Bitmaps.View3DSurfaceSelectionGrayout;
            buttonStringInfo = surfaceButtonBitmap.Strings[0];
            surfaceStringInfo = new NLSmartBitmapStringInfo(SCS900Strings.Item_DesignSurface, buttonStringInfo.Rectangle, buttonStringInfo.AlignmentType, buttonStringInfo.LineAlignmentType, buttonStringInfo.FontSize, buttonStringInfo.TextColor);
            surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(SCS900Bitmaps.View3DSurfaceSelectionGrayout.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface2DisabledTexture);
            }

            // Secondary design surface buttons
            surfaceButtonBitmap = SCS900Bitmaps.View3DSurfaceSelectionChecked;
            buttonStringInfo = surfaceButtonBitmap.Strings[0];
            surfaceStringInfo = new NLSmartBitmapStringInfo(SCS900Strings.Menu_SecondSurface, buttonStringInfo.Rectangle, buttonStringInfo.AlignmentType, buttonStringInfo.LineAlignmentType, buttonStringInfo.FontSize);
            surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(surfaceButtonBitmap.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface3CheckedTexture);
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.Gold, ref _m_surface3CheckedTexturChecked);
            }
            surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(SCS900Bitmaps.View3DSurfaceSelectionUnchecked.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface3UncheckedTexture);
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.Gold, ref _m_surface3UncheckedTexturChecked);
            }

            surfaceButtonBitmap = SCS900Bitmaps.View3DSurfaceSelectionGrayout;
            buttonStringInfo = surfaceButtonBitmap.Strings[0];
            surfaceStringInfo = new NLSmartBitmapStringInfo(SCS900Strings.Menu_SecondSurface, buttonStringInfo.Rectangle, buttonStringInfo.AlignmentType, buttonStringInfo.LineAlignmentType, buttonStringInfo.FontSize, buttonStringInfo.TextColor);
            surfaceStrings = new NLSmartBitmapStringInfo[1];
            surfaceStrings[0] = surfaceStringInfo;
            using (var bitmap = new NLSmartBitmap(SCS900Bitmaps.View3DSurfaceSelectionGrayout.InternalImage, "", surfaceStrings))
            {
                LoadTextureAsTexture2D(bitmap, fnt, System.Drawing.Color.White, ref _m_surface3DisabledTexture);
            }

            // The font is disposed only after every surface button texture has been generated from
            // it.
            fnt.Dispose();

            // Surface data is built only for surfaces that exist. Missing ones keep null data,
            // which __CalculateInitialLookFrom treats as an empty view.
            if (this.m_MesuredSurface != null)
                m_MesuredSurfaceData = __GetSurfaceData(this.m_MesuredSurface);
            if (this.m_PrimarySurface != null)
                m_PrimarySurfaceData = __GetSurfaceData(this.m_PrimarySurface);
            if (this.m_SecondarySurface != null)
                m_SecondarySurfaceData = __GetSurfaceData(this.m_SecondarySurface);
            // Showing the initial surface builds the camera and effects, so Update and Draw have a
            // camera from the first frame.
            this.__ShowSurface(this.m_SurfaceIndex);
        }

        /// <summary>
        /// Pulls triangles, extents and the elevation range from a surface and caches them with
        /// freshly built GPU buffers. The buffers are created in the shared buffer fields and
        /// copied into the returned SurfaceData, which owns them from then on. When either
        /// triangles or indices are null, the data has null buffers and an average elevation of 0.
        /// </summary>
        private SurfaceData __GetSurfaceData(IDesignSurface surface)
        {
            Dictionary<uint, NLLocation> vertexDict = null;
            List<ushort> indices = null;

            double minElevTemp, maxElevTemp;
            NLExtents extentsTemp = null;
            surface.GetTriangles(out vertexDict, out indices, out extentsTemp);
            surface.GetMinMaxElev(out minElevTemp, out maxElevTemp);

            var surfaceData = new SurfaceData();
            surfaceData.Extents = extentsTemp;
            surfaceData.VertexDict = vertexDict;
            surfaceData.Indices = indices;
            surfaceData.MinElev = minElevTemp;
            surfaceData.MaxElev = maxElevTemp;
            if (vertexDict != null && indices != null)
            {
                // The vertex colour ramp reads m_MinElev and m_MaxElev, so they must hold this
                // surface's range before the buffers are generated.
                m_MinElev = minElevTemp;
                m_MaxElev = maxElevTemp;
                double avgElevTemp;
                this.__GenerateVertexBuffers(vertexDict, out avgElevTemp);
                this.__GenerateIndexBuffers(indices);
                surfaceData.VerticesBuffer = m_VerticesBuffer;
                surfaceData.IndicesBuffer = m_IndicesBuffer;
                surfaceData.WireframeVerticesBuffer = m_WireframeVerticesBuffer;
                surfaceData.WireframeIndicesBuffer = m_WireframeIndicesBuffer;
                surfaceData.AvgElv = avgElevTemp;
                return surfaceData;
            }

            surfaceData.VerticesBuffer = null;
            surfaceData.IndicesBuffer = null;
            surfaceData.WireframeVerticesBuffer = null;
            surfaceData.WireframeIndicesBuffer = null;
            surfaceData.AvgElv = 0d;
            return surfaceData;
        }

        /// <summary>
        /// Switches the shared buffer fields to the current SurfaceData and builds a new camera
        /// framing it. Without a surface or data the camera looks at the origin from a height of
        /// 100 with a far distance of 100. The two effects are created once and then only get fresh
        /// matrices from the new camera.
        /// </summary>
        private void __CalculateInitialLookFrom()
        {
            m_VertexCount = 0;
            m_IndexCount = 0;
            float lookAtX = 0f;
            float lookAtY = 0f;
            float lookFromZ = 100f;
            float nearPlane = 1f;
            float celingDistance = 100f;
            NLExtents extents = null;
            Dictionary<uint, NLLocation> vertexDict = null;
            List<ushort> indices = null;

            if (m_DesignSurface != null && m_CurrentSurfaceData != null)
            {
                extents = m_CurrentSurfaceData.Extents;
                vertexDict = m_CurrentSurfaceData.VertexDict;
                indices = m_CurrentSurfaceData.Indices;
                m_MinElev = m_CurrentSurfaceData.MinElev;
                m_MaxElev = m_CurrentSurfaceData.MaxElev;
                if (extents != null)
                {
                    lookAtX = (float)(extents.Left + extents.Right) / 2f;
                    lookAtY = (float)(extents.Top + extents.Bottom) / 2f;
                    if (m_MinElev != NoHeight && m_MaxElev != NoHeight)
                    {
                        // The camera distance fits the larger half-extent within a 22.5-degree
                        // half-angle, with 20 percent margin. For example, 200 by 100 extents give
                        // 100 / tan(22.5°) = 241.4, times 1.2 = 289.7, so the camera sits 289.7
                        // above the maximum elevation.
                        var minDist = ((extents.Height) > (extents.Width) ? extents.Height / 2d : extents.Width / 2d) /
                                      Math.Tan(MathHelper.ToRadians(22.5f));
                        minDist *= 1.2;
                        lookFromZ = (float)(m_MaxElev + minDist);
                        // The far distance covers the whole elevation range plus the viewing
                        // distance, so the lowest points stay inside the view volume.
                        celingDistance = (float)((m_MaxElev - m_MinElev) + minDist);
                    }
                    else
                    {
                        // Without a valid elevation range, the height and far distance both fall
                        // back to 100 plus the extents width.
                        lookFromZ = (float)(100d + extents.Width);
                        celingDistance = lookFromZ;
                    }
                }
            }

            // The buffer fields are taken from the cached data, replacing whatever scratch buffers
            // __GetSurfaceData left there. The SurfaceData keeps ownership, so these fields must
            // not be disposed directly.
            if (vertexDict != null && indices != null)
            {
                double avgElevation = m_CurrentSurfaceData.AvgElv;
                m_VerticesBuffer = m_CurrentSurfaceData.VerticesBuffer;
                m_IndicesBuffer = m_CurrentSurfaceData.IndicesBuffer;
                m_WireframeVerticesBuffer = m_CurrentSurfaceData.WireframeVerticesBuffer;
                m_WireframeIndicesBuffer = m_CurrentSurfaceData.WireframeIndicesBuffer;
                m_VertexCount = vertexDict.Count;
                m_IndexCount = indices.Count;
                m_LookAt = new Vector3(lookAtX, lookAtY, (float)avgElevation);
            }
            else
            {
                m_VerticesBuffer = null;
                m_IndicesBuffer = null;
                m_WireframeVerticesBuffer = null;
                m_WireframeIndicesBuffer = null;
                m_VertexCount = 0;
                m_IndexCount = 0;
                m_LookAt = new Vector3(lookAtX, lookAtY, 0f);
            }

            m_UpperBound = new Vector3(lookAtX, lookAtY, (float)m_MaxElev);
            m_LowerBound = new Vector3(lookAtX, lookAtY, (float)m_MinElev);

            Vector3 up;
            // The Southing grid orientation flips the camera's up vector, so the view turns upside
            // down relative to Northing.
            if (gridCoordinate == GridCoordinate.Southing)
                up = -Vector3.UnitY;
            else
                up = Vector3.UnitY;

            m_Camera = new Camera(this.GraphicsDevice, new Vector3(lookAtX, lookAtY, lookFromZ), m_LookAt, up,
                           GraphicsDevice.Viewport.AspectRatio, nearPlane, celingDistance,
                           m_UpperBound, m_LowerBound);

            if (m_TerrainEffect == null)
                m_TerrainEffect = new BasicEffect(GraphicsDevice);
            m_TerrainEffect.World = m_Camera.WorldMatrix;
            m_TerrainEffect.View = m_Camera.ViewMatrix;
            m_TerrainEffect.Projection = m_Camera.ProjectionMatrix;
            m_TerrainEffect.VertexColorEnabled = true;
            if (m_WireframeEffect == null)
                m_WireframeEffect = new BasicEffect(GraphicsDevice);
            m_WireframeEffect.World = m_Camera.WorldMatrix;
            m_WireframeEffect.View = m_Camera.ViewMatrix;
            m_WireframeEffect.Projection = m_Camera.ProjectionMatrix;
            m_WireframeEffect.VertexColorEnabled = true;
        }

        /// <summary>
        /// Clears the drag anchors, so the next drag starts from a fresh press instead of jumping
        /// from an old position.
        /// </summary>
        private void ResetDrag()
        {
            m_DragStart = null;
            m_PreviousDragPos = null;
        }

        /// <summary>
        /// Handles toolbar clicks by SelectedIndex in the order the list was built in LoadContent.
        /// The three mode buttons only reset the drag state, because GetDragMode reads the selected
        /// texture on each drag. Reset view, wireframe and models act at once. Index 6 opens the
        /// surface menu, and a second click while it is open does nothing.
        /// </summary>
        void m_UIComponent_OnComponentClicked(object sender, EventArgs e)
        {
            DesignCompEventArgs args = e as DesignCompEventArgs;
            if (args == null)
                return;

            // Pan mode
            if (args.SelectedIndex == 0)
            {
                ResetDrag();
                return;
            }
            // Rotate mode
            if (args.SelectedIndex == 1)
            {
                // Switching to rotate mode also refreshes the camera before the drag state is
                // cleared.
                if (m_Camera != null)
                    m_Camera.Refresh();
                ResetDrag();
                return;
            }
            // Zoom mode
            if (args.SelectedIndex == 2)
            {
                ResetDrag();
                return;
            }
            // Reset view
            if (args.SelectedIndex == 3)
            {
                if (m_Camera != null)
                    m_Camera.ResetView();
                return;
            }
            if (args.SelectedIndex == 4)
            {
                m_ShowWireframe = !m_ShowWireframe;
                return;
            }
            if (args.SelectedIndex == 5)
            {
                m_ShowModels = !m_ShowModels;
                return;
            }
            if (args.SelectedIndex != 6)
                return;

            // Surface selection menu
            if (m_DesignSurfacesMenuComponent != null)
                return;

            // Each surface row shows its checked images when it is the surface on display,
            // unchecked images otherwise, and the greyed image with no pressed image when the
            // surface is missing.
            Texture2D measuredTexture, measuredTextureChecked;
            if (m_MesuredSurface != null)
            {
                if (m_SurfaceIndex == 0)
                {
                    measuredTexture = _m_surface1CheckedTexture;
                    measuredTextureChecked = _m_surface1CheckedTexturChecked;
                }
                else
                {
                    measuredTexture = _m_surface1UncheckedTexture;
                    measuredTextureChecked = _m_surface1UncheckedTexturChecked;
                }
            }
            else
            {
                measuredTexture = _m_surface1DisabledTexture;
                measuredTextureChecked = null;
            }

            Texture2D primaryTexture, primaryTextureChecked;
            if (m_PrimarySurface != null)
            {
                if (m_SurfaceIndex == 1)
                {
                    primaryTexture = _m_surface2CheckedTexture;
                    primaryTextureChecked = _m_surface2CheckedTexturChecked;
                }
                else
                {
                    primaryTexture = _m_surface2UncheckedTexture;
                    primaryTextureChecked = _m_surface2UncheckedTexturChecked;
                }
            }
            else
            {
                primaryTexture = _m_surface2DisabledTexture;
                primaryTextureChecked = null;
            }

            Texture2D secondaryTexture, secondaryTextureChecked;
            if (m_SecondarySurface != null)
            {
                if (m_SurfaceIndex == 2)
                {
                    secondaryTexture = _m_surface3CheckedTexture;
                    secondaryTextureChecked = _m_surface3CheckedTexturChecked;
                }
                else
                {
                    secondaryTexture = _m_surface3UncheckedTexture;
                    secondaryTextureChecked = _m_surface3UncheckedTexturChecked;
                }
            }
            else
            {
                secondaryTexture = _m_surface3DisabledTexture;
                secondaryTextureChecked = null;
            }

            m_SurfaceMenuItemClicked = false;

            int left;
            int top;
            if (m_IsPortrait)
            {
                // In portrait the menu hangs from the right edge just below the toolbar row. Its
                // height comes from the first toolbar button's rectangle.
                left = m_Graphic.PreferredBackBufferWidth - 1 - measuredTexture.Width;
                top = m_UIComponent.Textures[0].Item2.Height;
            }
            else
            {
                // In landscape the menu sits left of the toolbar column, beside the seventh
                // button. If three rows would run past the bottom, the menu is lifted so its
                // bottom meets that button's bottom. For example, with 103-pixel buttons, 60-pixel
                // rows and a height of 720, top goes from 618 to 721 - 180 = 541.
                left = m_UIComponent.Textures[0].Item2.Left - measuredTexture.Width;
                top = _m_panTexture.Height * 6;
                if (top + measuredTexture.Height * 3 > m_Graphic.PreferredBackBufferHeight)
                    top = _m_panTexture.Height * 7 - measuredTexture.Height * 3;
            }

            var surfaceComponents = new List<UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>>();
            surfaceComponents.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(measuredTexture, new Rectangle(left, top, measuredTexture.Width, measuredTexture.Height), "", false, measuredTextureChecked));
            // The rows are stacked using the measured texture's height, so all three rows are
            // expected to share that height.
            surfaceComponents.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(primaryTexture, new Rectangle(left, top + measuredTexture.Height, primaryTexture.Width, primaryTexture.Height), "", false, primaryTextureChecked));
            surfaceComponents.Add(new UIDesignerComponent.MyTuple<Texture2D, Rectangle, string, bool, Texture2D>(secondaryTexture, new Rectangle(left, top + measuredTexture.Height * 2, secondaryTexture.Width, secondaryTexture.Height), "", false, secondaryTextureChecked));

            // The menu gets three handlers: item click, finished press and click outside. It is
            // added to Components like the toolbar.
            m_DesignSurfacesMenuComponent = new UIDesignerComponent(this._appLogger, this, "", null, surfaceComponents, null, this.m_ResolutionRenderer, true, false);
            m_DesignSurfacesMenuComponent.FontScale = 0.5f;
            m_DesignSurfacesMenuComponent.UseRedTintOnSelectedTexture = true;

            m_DesignSurfacesMenuComponent.OnComponentClicked += new EventHandler(m_DesignSurfacesMenuComponent_OnComponentClicked);
            m_DesignSurfacesMenuComponent.OnComponentPressFinishRendereing += new EventHandler(m_PressFinishOnContinedComponentMenu);
            m_DesignSurfacesMenuComponent.OnOutsideOfComponentClicked += new EventHandler(m_OutSideOfComponentContainedMenuClicked);
            this.Components.Add(m_DesignSurfacesMenuComponent);
        }

        #region To handle menu toggling functionality

        private void m_DesignSurfacesMenuComponent_OnComponentClicked(object sender, EventArgs e)
        {
            m_SurfaceMenuItemClicked = true;
        }

        /// <summary>
        /// When the press on a row finishes, the surface with that row's index is shown and the
        /// menu is closed. Choosing a row whose surface is null shows the empty default view.
        /// </summary>
        private void m_PressFinishOnContinedComponentMenu(object sender, EventArgs e)
        {
            DesignCompEventArgs args = e as DesignCompEventArgs;
            if (args == null)
                return;
            __ShowSurface(args.SelectedIndex);
            this.__ReleaseContainedComponentMenu();
        }

        /// <summary>
        /// A click outside the menu closes it without changing the surface.
        /// </summary>
        private void m_OutSideOfComponentContainedMenuClicked(object sender, EventArgs e)
        {
            this.__ReleaseContainedComponentMenu();
        }

        private void __ReleaseContainedComponentMenu()
        {
            // Releasing is a no-op when no menu is open, so both close paths can call it freely.
            if (this.m_DesignSurfacesMenuComponent == null)
                return;

            // The menu is removed from Components before it is disposed, so the game no longer
            // updates it. Nulling the field lets the surfaces button open a new menu.
            this.Components.Remove(this.m_DesignSurfacesMenuComponent);
            this.m_DesignSurfacesMenuComponent.Dispose();
            this.m_DesignSurfacesMenuComponent = null;
            this.m_SurfaceMenuItemClicked = false;
            ResetDrag();
        }
        #endregion

        /// <summary>
        /// Shows the surface with the given index: 0 measured, 1 primary, 2 secondary.
        /// </summary>
        /// <param name="surfaceIndex"></param>
        private void __ShowSurface(int surfaceIndex)
        {
            // The index is stored before the switch. An index outside 0 to 2 is therefore kept
            // while the displayed surface, buffers and camera stay unchanged.
            m_SurfaceIndex = surfaceIndex;
            switch (m_SurfaceIndex)
            {
                case 0:
                    m_DesignSurface = m_MesuredSurface;
                    m_CurrentSurfaceData = m_MesuredSurfaceData;
                    __CalculateInitialLookFrom();
                    break;
                case 1:
                    m_DesignSurface = m_PrimarySurface;
                    m_CurrentSurfaceData = m_PrimarySurfaceData;
                    __CalculateInitialLookFrom();
                    break;
                case 2:
                    m_DesignSurface = m_SecondarySurface;
                    m_CurrentSurfaceData = m_SecondarySurfaceData;
                    __CalculateInitialLookFrom();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Builds coloured terrain vertices and black wireframe vertices from the vertex dictionary
        /// and returns the average elevation. Keys are 1-based and must run from 1 to the
        /// dictionary count, because key - 1 indexes the arrays. The colour ramp splits the current
        /// elevation range into four equal bands.
        /// </summary>
        private void __GenerateVertexBuffers(Dictionary<uint, NLLocation> vertexDict, out double avgElevation)
        {
            double red = 1d;
            double green = 0d;
            double blue = 0d;
            // For example, a range of 100 to 140 gives a step of 10 and band limits of 110, 120
            // and 130.
            double step = (m_MaxElev - m_MinElev) / 4d;
            double level1 = m_MinElev + step;
            double level2 = m_MinElev + step * 2d;
            double level3 = m_MinElev + step * 3d;
            double elevationSum = 0d;
            var vertices = new VertexPositionColor[vertexDict.Count];
            var wireframeVertices = new VertexPositionColor[vertexDict.Count];

            foreach (uint key in vertexDict.Keys)
            {
                NLLocation location = vertexDict[key];
                vertices[key - 1].Position = new Vector3((float)location.x, (float)location.y, (float)location.z);
                wireframeVertices[key - 1].Position = new Vector3((float)location.x, (float)location.y, (float)location.z);
                double elevation = location.z;

                // Color ramp from red over yellow, green and cyan to blue
                if (elevation < level1)
                {
                    red = 1d;
                    green = (elevation - m_MinElev) / (level1 - m_MinElev);
                    blue = 0d;
                }
                if (elevation >= level1 && elevation < level2)
                {
                    red = 1d - (elevation - level1) / (level2 - level1);
                    green = 1d;
                    blue = 0d;
                }
                if (elevation >= level2 && elevation < level3)
                {
                    red = 0d;
                    green = 1d;
                    blue = (elevation - level2) / (level3 - level2);
                }
                if (elevation >= level3)
                {
                    red = 0d;
                    green = 1d - (elevation - level3) / (m_MaxElev - level3);
                    blue = 1d;
                }
                vertices[key - 1].Color = new Color((float)red, (float)green, (float)blue, 1f);
                wireframeVertices[key - 1].Color = Color.Black;
                elevationSum += elevation;
            }
            // The average is taken over all dictionary entries and becomes the look-at height in
            // __CalculateInitialLookFrom.
            avgElevation = elevationSum / vertexDict.Count;

            // Both buffers are write-only, so their contents cannot be read back. The cached
            // VertexDict in SurfaceData stays the CPU-side copy.
            m_VerticesBuffer = new VertexBuffer(GraphicsDevice, VertexPositionColor.VertexDeclaration, vertexDict.Count, BufferUsage.WriteOnly);
            m_VerticesBuffer.SetData<VertexPositionColor>(vertices);
            m_WireframeVerticesBuffer = new VertexBuffer(GraphicsDevice, VertexPositionColor.VertexDeclaration, vertexDict.Count, BufferUsage.WriteOnly);
            m_WireframeVerticesBuffer.SetData<VertexPositionColor>(wireframeVertices);
        }

        /// <summary>
        /// Converts the 1-based surface indices to the 0-based indices the vertex arrays use. The
        /// same converted array fills both the terrain and the wireframe index buffers. With 16-bit
        /// indices only the first 65536 vertices can be addressed, and an input index of 0 wraps to
        /// 65535.
        /// </summary>
        private void __GenerateIndexBuffers(List<ushort> indices)
        {
            ushort[] indexArray = new ushort[indices.Count];
            int i = 0;
            foreach (ushort index in indices)
            {
                indexArray[i++] = (ushort)(index - 1);
            }
            m_IndicesBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            m_IndicesBuffer.SetData<ushort>(indexArray);
            m_WireframeIndicesBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            m_WireframeIndicesBuffer.SetData<ushort>(indexArray);
        }

        protected override void UnloadContent()
        {
            // The toolbar, the open menu and all three SurfaceData instances are disposed here.
            // The data instances own every terrain buffer, including the ones the shared fields
            // point at.
            m_UIComponent.Dispose();
            if (m_DesignSurfacesMenuComponent != null)
                m_DesignSurfacesMenuComponent.Dispose();
            if (m_MesuredSurfaceData != null)
                m_MesuredSurfaceData.Dispose();
            if (m_PrimarySurfaceData != null)
                m_PrimarySurfaceData.Dispose();
            if (m_SecondarySurfaceData != null)
                m_SecondarySurfaceData.Dispose();

            // Every texture created in LoadContent is disposed individually; the content-loaded
            // models are not disposed here.
            m_CursorTexture.Dispose();
            _m_panTexture.Dispose();
            _m_panTextureChecked.Dispose();
            _m_resetViewTexture.Dispose();
            _m_resetViewTextureChecked.Dispose();
            _m_rotateTexture.Dispose();
            _m_rotateTextureChecked.Dispose();
            _m_surfacesTexture.Dispose();
            _m_surfacesTextureChecked.Dispose();
            _m_wireframeTexture.Dispose();
            _m_wireframeTextureChecked.Dispose();
            _m_modelsTexture.Dispose();
            _m_modelsTextureChecked.Dispose();
            _m_zoomTexture.Dispose();
            _m_zoomTextureChecked.Dispose();
            _menuTexture.Dispose();
            _m_surface1CheckedTexture.Dispose();
            _m_surface1UncheckedTexture.Dispose();
            _m_surface1CheckedTexturChecked.Dispose();
            _m_surface1UncheckedTexturChecked.Dispose();
            _m_surface1DisabledTexture.Dispose();
            _m_surface2CheckedTexture.Dispose();
            _m_surface2UncheckedTexture.Dispose();
            _m_surface2CheckedTexturChecked.Dispose();
            _m_surface2UncheckedTexturChecked.Dispose();
            _m_surface2DisabledTexture.Dispose();
            _m_surface3CheckedTexture.Dispose();
            _m_surface3UncheckedTexture.Dispose();
            _m_surface3CheckedTexturChecked.Dispose();
            _m_surface3UncheckedTexturChecked.Dispose();
            _m_surface3DisabledTexture.Dispose();
            m_RenderTarget.Dispose();
        }

        /// <summary>
        /// Runs once per frame. While a touch zoom gesture is active it applies at most one zoom
        /// step and returns early, skipping mouse handling and base.Update. Otherwise a press on
        /// the surface menu or the toolbar also returns early. Only then are mouse drags turned
        /// into pan, zoom or rotate calls, depending on the selected toolbar mode.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            m_InputHelper.Update(gameTime, _appLogger);

            if (m_IsTouchDevice)
            {
                try
                {
                    if (m_IsTouchPressedDown)
                    {
                        #region Zoom Functionality
                        // A zoom step is applied only when the gesture value has moved by more
                        // than m_MinZoomError since the last applied step.
                        int zoomError = Math.Abs(m_PrevZoom - m_CurrZoom);
                        if (zoomError > m_MinZoomError)
                        {
                            double prevZoomDistMag = 1d;
                            if (m_PrevZoom != 0)
                            {
                                // The ratio of the current to the previous gesture value is the
                                // zoom factor. For example, going from 200 to 250 gives 1.25,
                                // which means the fingers are spreading apart.
                                prevZoomDistMag = (double)m_CurrZoom / m_PrevZoom;
                            }
                            Point viewCenter = new Point(m_Graphic.PreferredBackBufferWidth / 2, m_Graphic.PreferredBackBufferHeight / 2);

                            Vector3? centerHit;
                            // The view centre and the gesture start point are projected onto the
                            // picking plane. A missing hit throws at Value, and the empty catch
                            // below swallows it, so that frame falls through to mouse handling.
                            GetSurfacePoint(new Vector2(viewCenter.X, viewCenter.Y), out centerHit);
                            NLLocation centerLocation = new NLLocation(centerHit.Value.X, centerHit.Value.Y, centerHit.Value.Z);

                            Vector3? touchHit;
                            GetSurfacePoint(new Vector2(m_TouchStartPoint.X, m_TouchStartPoint.Y), out touchHit);
                            NLLocation touchLocation = new NLLocation(touchHit.Value.X, touchHit.Value.Y, touchHit.Value.Z);

                            double distance, deltaX, deltaY, azimuth;
                            centerLocation.Inverse(touchLocation, out distance, out deltaX, out deltaY, out azimuth);

                            double newCenterX = centerLocation.x;
                            double newCenterY = centerLocation.y;
                            // The new centre moves half the zoom growth along the offsets that
                            // Inverse reports between the centre and the touch point. With a
                            // factor of 1.25 the shift is 0.125 of that offset. This keeps the
                            // area under the fingers roughly in place while zooming.
                            newCenterX += deltaX * (prevZoomDistMag - 1d) / 2d;
                            newCenterY += deltaY * (prevZoomDistMag - 1d) / 2d;
                            NLLocation newCenter = new NLLocation(newCenterX, newCenterY);

                            float panX = (float)(-(newCenter.x - centerLocation.x));
                            float panY = (float)(newCenter.y - centerLocation.y);
                            // The pan direction is mirrored for any grid orientation other than
                            // Northing, matching the flipped up vector.
                            if (gridCoordinate != GridCoordinate.Northing)
                            {
                                panX = -panX;
                                panY = -panY;
                            }
                            m_Camera.PanHorizontal(panX);
                            m_Camera.PanVertical(panY);

                            // The camera zooms by a fixed 5 units per step: inward for a growing
                            // factor, outward otherwise. The factor therefore sets only the
                            // direction and the re-centring, not the zoom amount.
                            if (prevZoomDistMag <= 1d)
                                m_Camera.Zoom(-5f);
                            else if (prevZoomDistMag > 1d)
                                m_Camera.Zoom(5f);

                            // Advancing the previous value makes the next step compare against
                            // this one, so each step reacts only to the newest change.
                            m_PrevZoom = m_CurrZoom;
                        }
                        #endregion

                        // Mouse drag anchors are cleared during a pinch, so a drag does not jump
                        // when the gesture ends.
                        ResetDrag();
                        if (m_Camera != null)
                            m_Camera.Refresh();
                        return;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (m_ProcessInput)
            {
                // While the surface menu or the toolbar is pressed, the frame is consumed by that
                // control and base.Update is skipped.
                if (m_DesignSurfacesMenuComponent != null && m_DesignSurfacesMenuComponent.IsTexurePressed())
                    return;
                if (m_UIComponent.IsTexurePressed())
                    return;

                // The drag anchor is set only on the frame the left button goes down.
                if (m_InputHelper.MouseState.LeftButton == ButtonState.Pressed &&
                    m_InputHelper.LastMouseState.LeftButton == ButtonState.Released)
                {
                    m_DragStart = m_InputHelper.MousePos;
                }

                if (m_InputHelper.IsMouseDragged())
                {
                    if (m_Camera != null && m_DragStart.HasValue)
                    {
                        // A drag frame with no actual movement from the anchor does nothing, but
                        // the anchor is still advanced below.
                        if (m_DragStart.Value.X != m_InputHelper.MousePos.X || m_DragStart.Value.Y != m_InputHelper.MousePos.Y)
                        {
                            switch (GetDragMode())
                            {
                                case DragMode.Pan:
                                    PanView(m_InputHelper.MousePos, m_DragStart.Value);
                                    break;
                                case DragMode.Zoom:
                                    ZoomView(m_InputHelper.MousePos, m_DragStart.Value);
                                    break;
                                case DragMode.Rotate:
                                    // Rotation is proportional to the drag distance: 200 pixels
                                    // pass 1.0 to Rotate for that axis.
                                    float rotateX = (m_InputHelper.MousePos.X - m_DragStart.Value.X) / 200f;
                                    float rotateY = (m_InputHelper.MousePos.Y - m_DragStart.Value.Y) / 200f;
                                    m_Camera.Rotate(rotateX, rotateY);
                                    break;
                            }
                        }
                    }
                    // Moving the anchor to the current position makes each pan, zoom or rotate
                    // call act on this frame's movement only.
                    m_DragStart = m_InputHelper.MousePos;
                }

                if (m_InputHelper.IsMouseMoved())
                    m_MousePos = m_InputHelper.MousePos;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Converts degrees to radians; for example, 90 gives Pi/2.
        /// </summary>
        public static float ToRadians(float degrees)
        {
            return MathHelper.Pi * degrees / 180f;
        }

        /// <summary>
        /// The mode follows the toolbar's selected texture by reference. Any selection other than
        /// pan or zoom, including reset, wireframe, models or surfaces, drags as rotate.
        /// </summary>
        private DragMode GetDragMode()
        {
            if (m_UIComponent.SelectedTexture == _m_panTexture)
                return DragMode.Pan;
            if (m_UIComponent.SelectedTexture == _m_zoomTexture)
                return DragMode.Zoom;
            return DragMode.Rotate;
        }

        /// <summary>
        /// Converts a screen drag into world pan distances by projecting screen points onto the
        /// picking plane. The horizontal distance is the world length between the current point and
        /// the point with the previous X on the same row. Its sign follows the screen direction.
        /// The vertical distance works the same way on the column, so each axis pans separately.
        /// </summary>
        private void PanView(Vector2 current, Vector2 previous)
        {
            float distanceX = 0f;
            float distanceY = 0f;
            Vector3? currentHit;
            Vector3? previousHit;

            if (current.X - previous.X != 0f)
            {
                if (GetSurfacePoint(current, out currentHit) &&
                    GetSurfacePoint(new Vector2(previous.X, current.Y), out previousHit))
                {
                    Vector3 difference = new Vector3(currentHit.Value.X - previousHit.Value.X, currentHit.Value.Y - previousHit.Value.Y, currentHit.Value.Z - previousHit.Value.Z);
                    distanceX = difference.Length();
                    if (distanceX > 0f)
                    {
                        if (current.X < previous.X)
                            distanceX = -distanceX;
                        m_Camera.PanHorizontal(distanceX);
                    }
                }
            }

            // The vertical pan is skipped when there is no vertical movement or when either
            // projection fails, which happens only without a design surface.
            if (current.Y - previous.Y == 0f)
                return;
            if (!GetSurfacePoint(current, out currentHit))
                return;
            if (!GetSurfacePoint(new Vector2(current.X, previous.Y), out previousHit))
                return;

            Vector3 differenceY = new Vector3(currentHit.Value.X - previousHit.Value.X, currentHit.Value.Y - previousHit.Value.Y, currentHit.Value.Z - previousHit.Value.Z);
            distanceY = differenceY.Length();
            if (distanceY > 0f)
            {
                if (current.Y < previous.Y)
                    distanceY = -distanceY;
                m_Camera.PanVertical(distanceY);
            }
        }

        /// <summary>
        /// The zoom amount is the vertical drag in pixels, with the sign flipped. For example,
        /// dragging up from y 300 to 280 calls Zoom(20).
        /// </summary>
        private void ZoomView(Vector2 current, Vector2 previous)
        {
            m_Camera.Zoom(-(current.Y - previous.Y));
        }

        /// <summary>
        /// Projects a screen point onto the plane through m_LookAt that faces the camera's view
        /// direction, not onto the terrain triangles. It fails only when no design surface is
        /// shown. When the pick ray misses the plane, a point along the ray, scaled by the ray's
        /// height above the look-at point, is returned instead.
        /// </summary>
        private bool GetSurfacePoint(Vector2 screenPoint, out Vector3? surfacePoint)
        {
            if (m_DesignSurface == null)
            {
                surfacePoint = null;
                return false;
            }

            Ray ray = m_Camera.GetPickRay(screenPoint);
            // With d set to the negative dot product of the normal and m_LookAt, the plane
            // equation gives zero at m_LookAt, so the plane passes through it.
            float planeDistance = -Vector3.Dot(m_Camera.ViewDirection, m_LookAt);
            Plane plane = new Plane(m_Camera.ViewDirection, planeDistance);
            float? intersection = ray.Intersects(plane);
            Vector3 point;
            if (intersection.HasValue)
                point = ray.Position + ray.Direction * intersection.Value;
            else
                point = ray.Position + ray.Direction * (ray.Position.Z - m_LookAt.Z);

            surfacePoint = point;
            return true;
        }

        /// <summary>
        /// Draws one frame. The orientation indicator goes into its own target first, then the back
        /// buffer is cleared to white and receives the terrain, the wireframe, the map models, the
        /// toolbar, the surface menu, the indicator slice and the cursor, in that order. Later
        /// items draw over earlier ones.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            // Orientation indicator rendered into its own target
            GraphicsDevice.SetRenderTarget(m_RenderTarget);
            GraphicsDevice.Clear(Color.Transparent);
            foreach (ModelMesh mesh in m_CompassModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting();
                    float scale = m_IsPortrait ? 8e-05f : 0.0001f;
                    if (gridCoordinate == GridCoordinate.Northing)
                    {
                        // The compass is placed 2 units along the view direction and viewed from
                        // the origin with the camera's own up vector. It therefore shows only the
                        // camera's orientation, never its position. Outside the Northing
                        // orientation it is turned half a turn about Y first.
                        effect.World = Matrix.CreateScale(scale) * Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(Vector3.Normalize(m_Camera.ViewDirection) * 2f);
                    }
                    else
                    {
                        effect.World = Matrix.CreateScale(scale) * Matrix.CreateRotationY(MathHelper.Pi) * Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(Vector3.Normalize(m_Camera.ViewDirection) * 2f);
                    }
                    effect.View = Matrix.CreateLookAt(Vector3.Zero, Vector3.Normalize(m_Camera.ViewDirection), Vector3.Normalize(m_Camera.UpVector));
                    effect.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, GraphicsDevice.Viewport.AspectRatio, 1f, 10f);
                }
                mesh.Draw();
            }

            // Switching back to the back buffer must happen before the white clear, or the clear
            // would wipe the indicator target.
            GraphicsDevice.SetRenderTarget(null);
            GraphicsDevice.Clear(Color.White);

            // Terrain
            if (m_VerticesBuffer != null && m_IndicesBuffer != null)
            {
                GraphicsDevice.SetVertexBuffer(m_VerticesBuffer);
                GraphicsDevice.Indices = m_IndicesBuffer;
                // Buffers left over from an earlier surface are bound but not drawn when the
                // counts are zero. The triangle count is a third of the index count, so indices
                // must come in complete triples.
                if (m_VertexCount > 0 && m_IndexCount > 0)
                {
                    m_TerrainEffect.View = m_Camera.ViewMatrix;
                    m_TerrainEffect.Projection = m_Camera.ProjectionMatrix;
                    foreach (EffectPass pass in m_TerrainEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, m_VertexCount, 0, m_IndexCount / 3);
                    }
                }
            }

            // Wireframe
            if (m_ShowWireframe && m_WireframeVerticesBuffer != null && m_WireframeIndicesBuffer != null)
            {
                GraphicsDevice.SetVertexBuffer(m_WireframeVerticesBuffer);
                GraphicsDevice.Indices = m_WireframeIndicesBuffer;
                RasterizerState previousState = GraphicsDevice.RasterizerState;
                RasterizerState wireframeState = new RasterizerState();
                wireframeState.FillMode = FillMode.WireFrame;
                wireframeState.MultiSampleAntiAlias = false;
                GraphicsDevice.RasterizerState = wireframeState;
                // The depth buffer is cleared before the wireframe, so its lines draw over the
                // filled terrain instead of fighting it at equal depth.
                GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Transparent, GraphicsDevice.Viewport.MaxDepth, 0);
                if (m_VertexCount > 0 && m_IndexCount > 0)
                {
                    m_WireframeEffect.View = m_Camera.ViewMatrix;
                    m_WireframeEffect.Projection = m_Camera.ProjectionMatrix;
                    foreach (EffectPass pass in m_WireframeEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, m_VertexCount, 0, m_IndexCount / 3);
                    }
                }
                // The previous rasterizer state is restored, and the temporary wireframe state is
                // disposed each frame.
                GraphicsDevice.RasterizerState = previousState;
                wireframeState.Dispose();
            }

            // Models on map
            if (m_ShowModels && m_Camera != null && m_MapModels != null)
            {
                foreach (MapModel mapModel in m_MapModels)
                {
                    foreach (ModelMesh mesh in mapModel.Model.Meshes)
                    {
                        foreach (BasicEffect effect in mesh.Effects)
                        {
                            // Each effect of a map model gets that model's world matrix and the
                            // current camera matrices before its mesh is drawn.
                            effect.EnableDefaultLighting();
                            effect.World = mapModel.World;
                            effect.View = m_Camera.ViewMatrix;
                            effect.Projection = m_Camera.ProjectionMatrix;
                        }
                        mesh.Draw();
                    }
                }
            }

            // The toolbar and the open menu are drawn explicitly here, after the 3D scene, so they
            // appear on top of it.
            m_UIComponent.DrawOnRequest(gameTime);
            if (m_DesignSurfacesMenuComponent != null)
                m_DesignSurfacesMenuComponent.DrawOnRequest(gameTime);

            m_SpriteBatch.Begin();
            // Portrait copies the whole indicator target at a quarter of its width from the left.
            // Landscape copies the middle half from 2/6 to 5/6 of its width at the left edge. Both
            // sit on the bottom edge. For a 400 by 225 target, landscape copies x 133 to 333.
            Rectangle sourceRectangle = new Rectangle(m_IsPortrait ? 0 : m_RenderTarget.Width * 2 / 6,
                                                      0,
                                                      m_IsPortrait ? m_RenderTarget.Width : m_RenderTarget.Width * 3 / 6,
                                                      m_RenderTarget.Height);
            m_SpriteBatch.Draw(m_RenderTarget,
                               new Vector2(m_IsPortrait ? m_RenderTarget.Width / 4 : 0, m_Graphic.PreferredBackBufferHeight - m_RenderTarget.Height),
                               sourceRectangle,
                               Color.White);
            if (m_CursorTexture != null)
            {
                // The cursor texture is centred on the last mouse position recorded by Update.
                m_SpriteBatch.Draw(m_CursorTexture, position: new Vector2(m_MousePos.X - m_CursorTexture.Width / 2, m_MousePos.Y - m_CursorTexture.Height / 2));
            }
            m_SpriteBatch.End();

            base.Draw(gameTime);
        }

        #region Structs

        /// <summary>
        /// Per-surface cache built by __GetSurfaceData. It keeps the triangles and elevations for
        /// reframing the camera and owns the four GPU buffers drawn for that surface.
        /// </summary>
        public class SurfaceData : IDisposable
        {
            public NLExtents Extents;
            public Dictionary<uint, NLLocation> VertexDict;
            public List<ushort> Indices;
            public double MinElev;
            public double MaxElev;
            public double AvgElv;
            public VertexBuffer VerticesBuffer;
            public IndexBuffer IndicesBuffer;
            public VertexBuffer WireframeVerticesBuffer;
            public IndexBuffer WireframeIndicesBuffer;

            /// <summary>
            /// Each buffer is disposed and set to null, so a second Dispose call does nothing. The
            /// triangle lists and extents are left untouched.
            /// </summary>
            public void Dispose()
            {
                if (VerticesBuffer != null)
                {
                    VerticesBuffer.Dispose();
                    VerticesBuffer = null;
                }
                if (IndicesBuffer != null)
                {
                    IndicesBuffer.Dispose();
                    IndicesBuffer = null;
                }
                if (WireframeVerticesBuffer != null)
                {
                    WireframeVerticesBuffer.Dispose();
                    WireframeVerticesBuffer = null;
                }
                if (WireframeIndicesBuffer != null)
                {
                    WireframeIndicesBuffer.Dispose();
                    WireframeIndicesBuffer = null;
                }
            }
        }

        #endregion
    }
}
