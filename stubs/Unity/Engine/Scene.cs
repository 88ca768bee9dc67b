// Stand-in for the Unity engine: scenes (built in code by the game stand-in) and cameras (no rendering).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal string m_name;
        public string name => m_name;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
                if (go.transform.parent == null && go.scene.m_name == m_name) roots.Add(go);
            return roots.ToArray();
        }

    }

    public static class SceneManager
    {
        static string s_active = "";

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // The game stand-in builds each scene's objects in code: it sets this to a method taking the scene name.
        public static Action<string> sceneBuilder;

        static Scene GetActiveScene() => new Scene { m_name = s_active };

        internal static Scene SceneOf(GameObject go) => new Scene { m_name = go.transform.root.gameObject.m_dontDestroy ? "DontDestroyOnLoad" : s_active };

        // Single: every root object not kept by DontDestroyOnLoad goes, then the builder makes the new scene.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                Scene old = GetActiveScene();
                foreach (GameObject go in old.GetRootGameObjects()) Object.DestroyImmediate(go);
                s_active = sceneName;
            }
            sceneBuilder?.Invoke(sceneName);
            sceneLoaded?.Invoke(new Scene { m_name = sceneName }, mode);
        }
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public bool allowHDR = true;
        public bool allowMSAA = true;

        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && (first = first ?? c).gameObject.tag == "MainCamera") return c;
                return first;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        float? m_aspect;
        public float aspect { get => m_aspect ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); set => m_aspect = value; }

        // Nothing is drawn: a render leaves the target texture as it is.
        public void Render() { }

        float Scale(float z) => orthographic ? orthographicSize : z * MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float s = Scale(p.z);
            if (s == 0) s = 1e-6f;
            return new Vector3(pixelWidth / 2f + p.x / s * pixelHeight / 2f, pixelHeight / 2f + p.y / s * pixelHeight / 2f, p.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, orthographic ? 0f : 1f));
            return orthographic ? new Ray(near, transform.forward) : new Ray(transform.position, near - transform.position);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float s = Scale(position.z);
            Vector3 p = new Vector3((position.x - pixelWidth / 2f) / (pixelHeight / 2f) * s, (position.y - pixelHeight / 2f) / (pixelHeight / 2f) * s, position.z);
            return transform.position + transform.rotation * p;
        }
    }
}
