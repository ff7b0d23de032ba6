// Stand-in for UnityEngine.Camera (Unity engine host): view settings, a real perspective projection (or a set one) for the world/viewport/screen conversions, and the render callbacks; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private static readonly List<Camera> cameras = new List<Camera>();
        private Matrix4x4? customProjection;

        public Camera()
        {
            cameras.Add(this);
        }

        // The first enabled, active camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(camera => !camera);
                foreach (Camera camera in cameras)
                    if (camera.enabled && camera.gameObject.activeInHierarchy && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private int TargetWidth => targetTexture ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture ? targetTexture.height : Screen.height;
        public int pixelWidth => Mathf.RoundToInt(TargetWidth * rect.width);
        public int pixelHeight => Mathf.RoundToInt(TargetHeight * rect.height);

        // OpenGL-style perspective from fieldOfView, the pixel aspect and the clip planes, unless one was set.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue) return customProjection.Value;
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                float depth = farClipPlane - nearClipPlane;
                return new Matrix4x4
                {
                    m00 = f * pixelHeight / pixelWidth,
                    m11 = f,
                    m22 = -(farClipPlane + nearClipPlane) / depth,
                    m23 = -2f * farClipPlane * nearClipPlane / depth,
                    m32 = -1f,
                };
            }
            set => customProjection = value;
        }

        public void ResetProjectionMatrix() => customProjection = null;

        // Copies the view settings, the pose and the layer of another camera.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            cameraType = other.cameraType;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            useOcclusionCulling = other.useOcclusionCulling;
            depthTextureMode = other.depthTextureMode;
            targetTexture = other.targetTexture;
            rect = other.rect;
            customProjection = other.customProjection;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // x and y run 0..1 across the camera's rect; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Matrix4x4 p = projectionMatrix;
            // Camera space looks down -z.
            float x = p.m00 * local.x + p.m01 * local.y - p.m02 * local.z + p.m03;
            float y = p.m10 * local.x + p.m11 * local.y - p.m12 * local.z + p.m13;
            float w = p.m30 * local.x + p.m31 * local.y - p.m32 * local.z + p.m33;
            return new Vector3((x / w + 1f) * 0.5f, (y / w + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(TargetWidth * rect.x + viewport.x * pixelWidth,
                TargetHeight * rect.y + viewport.y * pixelHeight, viewport.z);
        }

        // Solves the projection for the camera-space point one unit ahead that lands on the viewport point.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Matrix4x4 p = projectionMatrix;
            float nx = pos.x * 2f - 1f, ny = pos.y * 2f - 1f;
            float a = p.m00 - nx * p.m30, b = p.m01 - nx * p.m31, e = nx * (p.m33 - p.m32) - (p.m03 - p.m02);
            float c = p.m10 - ny * p.m30, d = p.m11 - ny * p.m31, f = ny * (p.m33 - p.m32) - (p.m13 - p.m12);
            float determinant = a * d - b * c;
            var local = new Vector3((e * d - b * f) / determinant, (a * f - e * c) / determinant, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction.normalized);
        }

        public void Render()
        {
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        // Called by the frame loop (EngineLoop.RunFrame) after LateUpdate: renders each enabled camera on an active object.
        internal static void RenderAll()
        {
            cameras.RemoveAll(camera => !camera);
            foreach (Camera camera in cameras.ToArray())
                if (camera && camera.enabled && camera.gameObject.activeInHierarchy) camera.Render();
        }
    }
}
