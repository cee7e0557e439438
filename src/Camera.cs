using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Brimeto.SCS900.Monogame3D
{
    /// <summary>
    /// Perspective camera looking at a surface. Panning moves eye and look-at point together, zooming moves
    /// the eye along the view direction, rotating orbits the eye about the look-at point.
    /// </summary>
    public class Camera
    {
        #region Private Fields

        private const float FieldOfView = MathHelper.PiOver4;

        private GraphicsDevice m_Device;

        private Vector3 m_Eye;
        private Vector3 m_LookAt;
        private Vector3 m_Up;

        private Vector3 m_InitialEye;
        private Vector3 m_InitialLookAt;
        private Vector3 m_InitialUp;

        private float m_AspectRatio;
        private float m_NearPlane;

        /// <summary>The lowest ground: the eye stays above it.</summary>
        private Vector3 m_LowerBound;

        #endregion

        public Camera(GraphicsDevice device, Vector3 eye, Vector3 lookAt, Vector3 up,
                      float aspectRatio, float nearPlane, float farPlane,
                      Vector3 upperBound, Vector3 lowerBound)
        {
            m_Device = device;
            m_Eye = eye;
            m_LookAt = lookAt;
            // Up at right angles to the view direction
            Vector3 right = Vector3.Normalize(Vector3.Cross(lookAt - eye, up));
            m_Up = Vector3.Normalize(Vector3.Cross(right, lookAt - eye));
            m_InitialEye = m_Eye;
            m_InitialLookAt = m_LookAt;
            m_InitialUp = m_Up;
            m_AspectRatio = aspectRatio;
            m_NearPlane = nearPlane;
            m_LowerBound = lowerBound;

            WorldMatrix = Matrix.Identity;
            ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(FieldOfView, aspectRatio, nearPlane, farPlane);
            Refresh();
        }

        public Matrix WorldMatrix { get; private set; }
        public Matrix ViewMatrix { get; private set; }
        public Matrix ProjectionMatrix { get; private set; }

        public Vector3 ViewDirection
        {
            get { return Vector3.Normalize(m_LookAt - m_Eye); }
        }

        public Vector3 UpVector
        {
            get { return m_Up; }
        }

        private Vector3 RightVector
        {
            get { return Vector3.Normalize(Vector3.Cross(ViewDirection, m_Up)); }
        }

        /// <summary>Moves the view by -distance along its right axis.</summary>
        public void PanHorizontal(float distance)
        {
            Move(RightVector * -distance);
        }

        /// <summary>Moves the view by distance along its up axis.</summary>
        public void PanVertical(float distance)
        {
            Move(m_Up * distance);
        }

        private void Move(Vector3 offset)
        {
            m_Eye += offset;
            m_LookAt += offset;
            Refresh();
        }

        /// <summary>Moves the eye closer to the look-at point by distance (away when negative), never past the near plane.</summary>
        public void Zoom(float distance)
        {
            float remaining = Math.Max((m_LookAt - m_Eye).Length() - distance, m_NearPlane);
            Vector3 eye = m_LookAt - ViewDirection * remaining;
            if (eye.Z <= m_LowerBound.Z)
                return;
            m_Eye = eye;
            Refresh();
        }

        /// <summary>Orbits the eye about the look-at point: x radians about the vertical, y about the view's right axis.</summary>
        public void Rotate(float x, float y)
        {
            Matrix rotation = Matrix.CreateFromAxisAngle(RightVector, y) * Matrix.CreateRotationZ(x);
            Vector3 eye = m_LookAt + Vector3.Transform(m_Eye - m_LookAt, rotation);
            if (eye.Z <= m_LowerBound.Z)
                return;
            m_Eye = eye;
            m_Up = Vector3.Transform(m_Up, rotation);
            Refresh();
        }

        public void Refresh()
        {
            ViewMatrix = Matrix.CreateLookAt(m_Eye, m_LookAt, m_Up);
        }

        public void ResetView()
        {
            m_Eye = m_InitialEye;
            m_LookAt = m_InitialLookAt;
            m_Up = m_InitialUp;
            Refresh();
        }

        /// <summary>The ray from the eye through the given pixel of the device's viewport.</summary>
        public Ray GetPickRay(Vector2 screenPoint)
        {
            Viewport viewport = m_Device.Viewport;
            float tanHalfFieldOfView = (float)Math.Tan(FieldOfView / 2f);
            float x = (2f * screenPoint.X / viewport.Width - 1f) * tanHalfFieldOfView * m_AspectRatio;
            float y = (1f - 2f * screenPoint.Y / viewport.Height) * tanHalfFieldOfView;
            return new Ray(m_Eye, Vector3.Normalize(ViewDirection + RightVector * x + m_Up * y));
        }
    }
}
